/*
 * Runs a dialog that logs in to a PBX gateway over HTTP, reads its extensions and trunks with
 * their per-line recording settings, lets the user edit them, and writes them back before
 * registering the device. Login sends a query for config id 48, and every reply comes back through
 * the ReceiveDone or ReceiveError callbacks into OnLoginDone or OnLoginError on the UI thread.
 * OnLoginDone drives the chain that follows: the id 48 reply picks the OM or MX request set, each
 * list reply fills a Device list and then asks for that list's per-line status, and multi-item
 * replies update fields on the matching lines. Saving validates the inputs, sends gw.config.set
 * requests for the detected variant, may offer a reboot, and passes the Device to
 * DeviceManage.NewDevice. The methods share state through the server Device, the cached address
 * and escaped password, and the isOM, isShouldReboot and notifyReboot flags.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Threading;
using pbxstart.Utils;
using pbxcommon;
namespace pbxstart
{
    public partial class ConfigDeviceDlg : Window
    {
        /// <summary>
        /// Set from the value of config id 1102 in multi-item replies: true only when that value is
        /// "on".
        /// </summary>
        bool isp2p = true;
        /// <summary>
        /// Selects the request set. It is true for the OM path by default and becomes false once
        /// the id 48 reply reports "MX"; list replies and the save path branch on it.
        /// </summary>
        bool isOM = true;
        /// <summary>
        /// One connection helper carries every request; its ReceiveDone and ReceiveError callbacks,
        /// wired in the constructor, are how replies reach OnLoginDone and OnLoginError.
        /// </summary>
        HttpWebSocket httpWebSocket;
        string serverAddress;
        /// <summary>
        /// Either "https", when IsHostAddr reports type 3, or "http".
        /// </summary>
        string serverProtocol;
        /// <summary>
        /// Port resolved by CheckserverIp; the address string already embeds it when it is not 80.
        /// </summary>
        int serverPort;
        /// <summary>
        /// Holds the password after EscapeParam was applied at login, so every query inserts it as
        /// is without escaping again.
        /// </summary>
        string serverPassword;
        /// <summary>
        /// Device being configured: bound to the text boxes and list views, filled in place by
        /// replies, and handed to DeviceManage.NewDevice on save.
        /// </summary>
        Device server;
        /// <summary>
        /// Wires the UI to the supplied Device and sets up reply handling; no request is sent here,
        /// because login starts from Window_Loaded or the login button.
        /// </summary>
        public ConfigDeviceDlg(Device serv)
        {
            InitializeComponent();
            // Centres the dialog on the application's main window.
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The recording address is this machine's IP and port from App.Config and cannot be
            // edited; btnSave later requires it to contain a colon, which this format supplies.
            txtRecordAddress.Text = App.Config.LocalIP + ":" + App.Config.LOCAL_PORT;
            txtRecordAddress.IsEnabled = false;

            // Initial hint in the status line; OnLoginDone and the error paths overwrite it.
            txtInfo.Text = Application.Current.FindResource("strRemd10").ToString();
            httpWebSocket = new HttpWebSocket();
            // Dispatcher.Invoke runs the handler on the window's thread whatever thread raises the
            // callback, because both handlers touch controls; Invoke also blocks the caller until
            // the handler returns.
            httpWebSocket.ReceiveError = (Action<string>)((string str) =>
            {
                this.Dispatcher.Invoke((Action<string>)OnLoginError, str);
            });
            // Every reply body, for get and set requests alike, is parsed by OnLoginDone.
            httpWebSocket.ReceiveDone = (Action<string>)((string str) =>
            {
                this.Dispatcher.Invoke((Action<string>)OnLoginDone, str);
            });
            server = serv;

            // The list views show the Device's own collections, so the Clear and Add calls made
            // while parsing replies act on the objects these views display.
            lstAnlogEx.ItemsSource = server.AnlogExList;
            lstIPEx.ItemsSource = server.IPExList;
            lstAnlogTrunk.ItemsSource = server.AnlogTrunkList;
            lstSIPTrunk.ItemsSource = server.SIPTrunkList;

            // Text fields bind straight to Device properties, so edits land on the Device without
            // a separate copy step on save.
            txtSavePath.SetBinding(TextBox.TextProperty, new Binding("SavePath") { Source = server });
            txtAddress.SetBinding(TextBox.TextProperty, new Binding("ServerAddress") { Source = server });
            txtServerName.SetBinding(TextBox.TextProperty, new Binding("ServerName") { Source = server });

            txtEmailServer.SetBinding(TextBox.TextProperty, new Binding("EmailServer") { Source = server });
            txtEmailUser.SetBinding(TextBox.TextProperty, new Binding("EmailUser") { Source = server });
            txtEmailPwd.SetBinding(TextBox.TextProperty, new Binding("EmailPwd") { Source = server });

            txtNamepwd.SetBinding(TextBox.TextProperty, new Binding("Namepwd") { Source = server });

            // A stored password pre-fills the box, and Window_Loaded then logs in automatically
            // when it is not empty.
            txtPassword.Password = server.ServerPassword;
        }
        /// <summary>
        /// Closing from the title-bar button reports a cancelled dialog, the same as btnCancel.
        /// </summary>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        /// <summary>
        /// Lets the custom top area drag the window while the left button is held.
        /// </summary>
        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
        /// <summary>
        /// OM request set: clears all four lists, then sends six gw.config.get queries with a 50 ms
        /// pause after each. Replies to the single-id queries 4000, 4001, 4020 and 4021 are
        /// dispatched by id in OnLoginDone and fill the lists; the first and last queries ask for
        /// several ids, so their replies take the multi-item branch, which stores domain, e-mail,
        /// MAC and switch values.
        /// </summary>
        private void GetPhoneAndTrunk()
        {
            // Clearing first means a repeated login rebuilds the lists from the new replies
            // instead of adding to the old entries.
            server.AnlogExList.Clear();
            server.AnlogTrunkList.Clear();
            server.IPExList.Clear();
            server.SIPTrunkList.Clear();
            

            string address = string.Format("{0}/", serverAddress);
            // The first query reads ids 570, 617, 618 and 619 together; the multi-item branch
            // stores them as the domain and the three e-mail settings.
            string query = string.Format("xml?method=gw.config.get&id=570&id=617&id=618&id=619&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            // Pauses the calling thread briefly to space this request from the next one.
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=4000&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=4001&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=4020&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=4021&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            // Batch read whose items the multi-item branch maps to cbxOpenFSP (398), the FTP
            // password box (638), isp2p (1102) and the MAC (7).
            query = string.Format("xml?method=gw.config.get&id=398&id=1168&id=638&id=1102&id=1103&id=7&id=56&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);
        }
        /// <summary>
        /// MX request set: clears the lists and asks for ids 1, 4000, 4001 and 7 one at a time. It
        /// has no IP extension or SIP trunk query, which matches the tabs hidden for MX; ids 1 and
        /// 7 come back through the single-item branch as domain and MAC.
        /// </summary>
        private void MXGetPhoneAndTrunk()
        {
            server.AnlogExList.Clear();
            server.AnlogTrunkList.Clear();
            server.IPExList.Clear();
            server.SIPTrunkList.Clear();


            string address = string.Format("{0}/", serverAddress);
            string query = string.Format("xml?method=gw.config.get&id=1&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=4000&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=4001&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);

            query = string.Format("xml?method=gw.config.get&id=7&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
            Thread.Sleep(50);
        }
        private void GetAnlogExStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.get");
            foreach (Extension o in server.AnlogExList)
            {
                builder.AppendFormat("&line_id={0}&id=594&id=431&id=587&id=600", o.line_id);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            // Address and query go separately to the two-argument overload; the reply comes back
            // through ReceiveDone.
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(10);
        }
        /// <summary>
        /// MX variant: requests only id 860 per line, which the multi-item branch maps to
        /// FullRecord on analog extensions or trunks.
        /// </summary>
        private void MXGetAnlogExStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.get");
            foreach (Extension o in server.AnlogExList)
            {
                builder.AppendFormat("&line_id={0}&id=860", o.line_id);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(10);
        }

        /// <summary>
        /// Uses the same per-line ids as the analog extension query, but over the IP extension
        /// list; it is called once a 4020 reply arrives with no child entries.
        /// </summary>
        private void GetIPExStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.get");
            foreach (Extension o in server.IPExList)
            {
                builder.AppendFormat("&line_id={0}&id=594&id=431&id=587&id=600", o.line_id);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(10);
        }
        /// <summary>
        /// Requests only FullRecord (id 594) per line; trunks carry no name, e-mail or forwarding
        /// fields in this dialog.
        /// </summary>
        private void GetAnlogTrunkStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.get");
            foreach (Trunk o in server.AnlogTrunkList)
            {
                builder.AppendFormat("&line_id={0}&id=594", o.line_id);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(10);
        }
        /// <summary>
        /// MX trunk status uses id 860, as for MX extensions.
        /// </summary>
        private void MXGetAnlogTrunkStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.get");
            foreach (Trunk o in server.AnlogTrunkList)
            {
                builder.AppendFormat("&line_id={0}&id=860", o.line_id);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(10);
        }

        /// <summary>
        /// Reads id 594 for each SIP trunk; called when a 4021 reply arrives with no child entries.
        /// </summary>
        private void GetIPTrunkStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.get");
            foreach (Trunk o in server.SIPTrunkList)
            {
                builder.AppendFormat("&line_id={0}&id=594", o.line_id);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(10);
        }

        /// <summary>
        /// Percent-encodes a value for a query string, with null turned into an empty string first;
        /// e.g. "a b&amp;c" becomes "a%20b%26c".
        /// </summary>
        private static string EscapeParam(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// OM save, part one: writes the recording mode, recording address and e-mail settings in
        /// one gw.config.set, then sends a second set with fixed values for ids 1257 and 2703. Each
        /// request is followed by a 40 ms pause.
        /// </summary>
        private void SetRecordAddress()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.set");
            // The placeholders are numbered out of order: {5} is the password and {4} the e-mail
            // password, so pass sits before id619 in the query. User text is escaped here, while
            // the password was escaped at login. id398 is 1 when cbxOpenFSP is checked, otherwise
            // 0.
            builder.AppendFormat("&id398={0}&id603={1}&id617={2}&id618={3}&id1168=1&pass={5}&id619={4}", this.cbxOpenFSP.IsChecked.Value ? 1 : 0, EscapeParam(txtRecordAddress.Text), EscapeParam(server.EmailServer), EscapeParam(server.EmailUser), EscapeParam(server.EmailPwd), serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(40);

            address = string.Format("{0}/xml?", serverAddress);
            builder = new StringBuilder("xml?method=gw.config.set");
            builder.AppendFormat("&id1257=30&id2703=1,/tmp/Recorder/&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(40);
        }

        private void MXSetRecordAddress()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.set");
            // A single request writes fixed values for ids 861 and 862 and the escaped recording
            // address as id597.
            builder.AppendFormat("&id861=0&id862=1&id597={0}&pass={1}", EscapeParam(txtRecordAddress.Text), serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);
        }
        /// <summary>
        /// OM save, part two: sends one gw.config.set per list, each batching every line of that
        /// list. Extensions send FullRecord as on/off plus escaped DisplayName and Email and the
        /// Callforwarding number; trunks send only on/off. A 20 ms pause follows each request, and
        /// all four requests go out even when a list is empty.
        /// </summary>
        private void SetRecordStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.set");
            foreach (Extension o in server.AnlogExList)
            {
                builder.AppendFormat("&line_id={0}&id594={1}&id431={2}&id587={3}&id600={4}",
                    o.line_id, o.FullRecord ? "on" : "off", EscapeParam(o.DisplayName), EscapeParam(o.Email), o.Callforwarding);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);

            // The builder is restarted for each list so that every request carries exactly one
            // pass parameter.
            builder = new StringBuilder("xml?method=gw.config.set");
            foreach (Extension o in server.IPExList)
            {
                builder.AppendFormat("&line_id={0}&id594={1}&id431={2}&id587={3}&id600={4}",
                    o.line_id, o.FullRecord ? "on" : "off", EscapeParam(o.DisplayName), EscapeParam(o.Email), o.Callforwarding);
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);

            builder = new StringBuilder("xml?method=gw.config.set");
            foreach (Trunk o in server.AnlogTrunkList)
            {
                builder.AppendFormat("&line_id={0}&id594={1}", o.line_id, o.FullRecord ? "on" : "off");
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);

            builder = new StringBuilder("xml?method=gw.config.set");
            foreach (Trunk o in server.SIPTrunkList)
            {
                builder.AppendFormat("&line_id={0}&id594={1}", o.line_id, o.FullRecord ? "on" : "off");
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);
        }

        /// <summary>
        /// MX save: sends id 860 on/off for analog extensions and then for analog trunks, two
        /// requests in all, since MX has no IP lists here.
        /// </summary>
        private void MXSetRecordStatus()
        {
            string address = string.Format("{0}/xml?", serverAddress);
            StringBuilder builder = new StringBuilder("xml?method=gw.config.set");
            foreach (Extension o in server.AnlogExList)
            {
                builder.AppendFormat("&line_id={0}&id860={1}", o.line_id, o.FullRecord ? "on" : "off");
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);

  
            builder = new StringBuilder("xml?method=gw.config.set");
            foreach (Trunk o in server.AnlogTrunkList)
            {
                builder.AppendFormat("&line_id={0}&id860={1}", o.line_id, o.FullRecord ? "on" : "off");
            }
            builder.AppendFormat("&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address, builder.ToString());
            Thread.Sleep(20);
        }
        /// <summary>
        /// Asks the device to reboot. It is called only after the user confirms the strRemd46
        /// prompt, and no pause or follow-up request comes after it.
        /// </summary>
        private void SetRestartOM()
        {
            string address = string.Format("{0}/", serverAddress);
            string query = string.Format("xml?method=gw.system.reboot&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
        }

        /// <summary>
        /// Any transport error is reported as a login timeout whatever its text, and focus returns
        /// to the address box so the user can correct it.
        /// </summary>
        private void OnLoginError(string str)
        {
            App.log.Debug("LoginError:" + str);
            txtInfo.Text = Application.Current.FindResource("strLoginFailed").ToString() + Application.Current.FindResource("strLogTimeOut").ToString();
            txtAddress.Focus();
        }
        /// <summary>
        /// Handles the reply to every request this dialog sends, on the UI thread. It parses the
        /// XML, reads the rsp stat attribute and branches: "ok" replies are dispatched by shape,
        /// "fail" shows a message for the error code, and "reboot" or "restart" set isShouldReboot.
        /// Several branches send follow-up requests, so one login fans out into a chain of replies
        /// that all return here.
        /// </summary>
        private void OnLoginDone(string xml)
        {
            // Only the reply length is logged, not the body.
            App.log.Debug("LoginDone: " + (xml == null ? 0 : xml.Length) + " chars");
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                // A reply without an rsp root leaves rspNode null, and the next line then throws;
                // the catch below logs it and the reboot check after it still runs.
                XmlNode rspNode = xmlDoc.SelectSingleNode("/rsp");
                XmlAttribute statAtt = rspNode.Attributes["stat"];
                // A missing stat attribute becomes "", which matches none of the branches, so the
                // reply is ignored.
                string stat = statAtt == null ? "" : statAtt.Value;
                // Only "ok" replies carry config items to parse.
                if (stat.Equals("ok"))
                {
                    // Dispatch relies on response shape. A config holding exactly one item of the
                    // login probe or of one list query (48, 51, 7, 1, 4000, 4001, 4020, 4021) is
                    // handled here. Anything else, a batch query that returns a single item
                    // included, is handled as per-line or global values in the else branch.
                    XmlNode first = rspNode.SelectSingleNode("config/item");
                    string[] singleIds = { "48", "51", "7", "1", "4000", "4001", "4020", "4021" };
                    if (rspNode.SelectSingleNode("config").ChildNodes.Count == 1 && first != null
                        && Array.IndexOf(singleIds, XmlExtend.GetAttribute(first, "id", "").Trim()) >= 0)
                    {//登录或获取电话和中继
                        XmlNode node = first;
                        if (node != null)
                        {
                            string id = XmlExtend.GetAttribute(node, "id", "").Trim();
                            // Reply to the login probe (id 48): its value names the product, which
                            // fixes isOM and the request set for the rest of the session.
                            if (id.Equals("48"))
                            {
                                string prod = XmlExtend.GetAttribute(node, "value", "").Trim();
                                if (prod.Equals("MX"))
                                {
                                    tabItemIPEx.Visibility = Visibility.Collapsed;
                                    tabItemSIPTrunk.Visibility = Visibility.Collapsed;
                                    // Removing index 1 three times drops the three columns that
                                    // follow the first one, because each removal shifts the
                                    // remaining columns left; the full-record column is then
                                    // widened.
                                    gdwAnlogEx.Columns.RemoveAt(1);
                                    gdwAnlogEx.Columns.RemoveAt(1);
                                    gdwAnlogEx.Columns.RemoveAt(1);
                                    gvwfullrecord.Width = 380;
                                    isOM = false;
                                    // isOM is set before the requests go out because the list
                                    // replies branch on it.
                                    MXGetPhoneAndTrunk();
                                }
                                else
                                {
                                    isOM = true;
                                    GetPhoneAndTrunk();
                                }
                                // Login counts as successful at this point: the typed password is
                                // saved on the Device, the status turns green, and the login group
                                // is disabled, which btnSave checks before it allows a save.
                                server.ServerPassword = this.txtPassword.Password;
                                txtInfo.Text = Application.Current.FindResource("strRemd11").ToString();
                                txtInfo.Foreground = new SolidColorBrush(Color.FromRgb(0, 128, 0));
                                gbxLogin.IsEnabled = false;
                            }
                            else if (id.Equals("51"))
                            {
                                server.ServerPassword = this.txtPassword.Password;
                                txtInfo.Text = Application.Current.FindResource("strRemd11").ToString();
                                txtInfo.Foreground = new SolidColorBrush(Color.FromRgb(0, 128, 0));
                                gbxLogin.IsEnabled = false;
                                // A reply for id 51 is also treated as a login success, but it
                                // goes straight to the OM request set without checking the
                                // product.
                                GetPhoneAndTrunk();
                            }
                            else if (id.Equals("7"))
                            {
                                // Single-item MAC reply on the MX path: colons are removed and the
                                // text is upper-cased, so "aa:bb:cc" becomes "AABBCC".
                                server.ServerMAC = XmlExtend.GetAttribute(node, "value", "").Trim();
                                server.ServerMAC = server.ServerMAC.Replace(":", "").ToUpper();
                            }
                            else if (id.Equals("1"))
                            {
                                // Single-item domain reply, requested on the MX path.
                                server.ServerDomain = XmlExtend.GetAttribute(node, "value", "").Trim();
                            }
                            else if (id.Equals("4000"))
                            {//模拟分机
                                foreach (XmlNode nd in node.ChildNodes)
                                {
                                    Extension o = new Extension();
                                    // Example: "ex-3/12/801" splits into "ex-3", "12" and "801",
                                    // giving id "3" (the text after the first '-'), line_id "12"
                                    // and LineNum "801". An entry with fewer than three parts or
                                    // no '-' throws, and the catch then skips the rest of this
                                    // reply.
                                    string[] ss = nd.InnerText.Split('/');
                                    o.id = ss[0].Split('-')[1];
                                    o.line_id = ss[1];
                                    o.LineNum = ss[2];
                                    // The last line_id is recorded even when the entry is then
                                    // skipped for an empty LineNum.
                                    server.LastAnlogExline_id = o.line_id;
                                    // Entries with an empty LineNum are not added to the list.
                                    if (!string.IsNullOrEmpty(o.LineNum))
                                    {
                                        server.AnlogExList.Add(o);
                                    }
                                }
                                // With the list built, per-line status is requested for it; that
                                // reply goes to the multi-item branch.
                                if (isOM)
                                {
                                    GetAnlogExStatus();
                                }
                                else
                                {
                                    MXGetAnlogExStatus();
                                }
                            }
                            else if (id.Equals("4001"))
                            {//模拟中继
                                foreach (XmlNode nd in node.ChildNodes)
                                {
                                    Trunk o = new Trunk();
                                    string[] ss = nd.InnerText.Split('/');
                                    o.id = ss[0].Split('-')[1];
                                    o.line_id = ss[1];
                                    o.LineNum = ss[2];
                                    // Same parsing as for analog extensions; LastAnlogTrunkline_id
                                    // tracks the final entry seen.
                                    server.LastAnlogTrunkline_id = o.line_id;
                                    if (!string.IsNullOrEmpty(o.LineNum))
                                    {
                                        server.AnlogTrunkList.Add(o);
                                    }
                                }
                                if (isOM)
                                {
                                    GetAnlogTrunkStatus();
                                }
                                else
                                {
                                    MXGetAnlogTrunkStatus();
                                }
                            }
                            else if (id.Equals("4020"))
                            {//IP分机
                                // IP extensions are read in pages. While a reply has child
                                // entries, they are added and id 4020 is requested again from the
                                // last line_id seen; a reply with no children ends the paging.
                                if (node.HasChildNodes)
                                {
                                    foreach (XmlNode nd in node.ChildNodes)
                                    {
                                        Extension o = new Extension();
                                        string[] ss = nd.InnerText.Split('/');
                                        o.id = ss[0].Split('-')[1];
                                        o.line_id = ss[1];
                                        o.LineNum = ss[2];
                                        server.LastIPExline_id = o.line_id;
                                        if (!string.IsNullOrEmpty(o.LineNum))
                                        {
                                            server.IPExList.Add(o);
                                        }
                                    }

                                    {
                                        string address = string.Format("{0}/", serverAddress);
                                        // Example: if the last entry had line_id 40, the next
                                        // query is ...id=4020&line_id=40&pass=..., and its reply
                                        // re-enters this branch.
                                        string query = string.Format("xml?method=gw.config.get&id=4020&line_id={1}&pass={0}", serverPassword, server.LastIPExline_id);
                                        httpWebSocket.GetHtmlUseSocket(address + query);
                                        Thread.Sleep(50);
                                    }
                                }
                                else
                                {
                                    // A 4020 reply without children ends the paging; status is
                                    // then requested for every IP extension collected.
                                    GetIPExStatus();
                                }
                            }
                            else if (id.Equals("4021"))
                            {//IP中继
                                // SIP trunks use the same paging scheme, keyed by
                                // LastSIPTrunkline_id and ending with GetIPTrunkStatus.
                                if (node.HasChildNodes)
                                {
                                    foreach (XmlNode nd in node.ChildNodes)
                                    {
                                        Trunk o = new Trunk();
                                        string[] ss = nd.InnerText.Split('/');
                                        o.id = ss[0].Split('-')[1];
                                        o.line_id = ss[1];
                                        o.LineNum = ss[2];
                                        server.LastSIPTrunkline_id = o.line_id;
                                        if (!string.IsNullOrEmpty(o.LineNum))
                                        {
                                            server.SIPTrunkList.Add(o);
                                        }
                                    }

                                     {
                                        string address = string.Format("{0}/", serverAddress);
                                        string query = string.Format("xml?method=gw.config.get&id=4021&line_id={1}&pass={0}", serverPassword, server.LastSIPTrunkline_id);
                                        httpWebSocket.GetHtmlUseSocket(address + query);
                                        Thread.Sleep(50);
                                    }
                                }
                                else
                                {
                                    GetIPTrunkStatus();
                                }
                            }
                        }
                    }
                    else
                    {//获取电话状态和中继状态,录音地址
                        // Each item's id picks the field to set, and its line_id, when one is
                        // present, picks the line.
                        XmlNodeList nodeList = rspNode.SelectSingleNode("config").ChildNodes;
                        if (nodeList != null)
                        {
                            foreach (XmlNode node in nodeList)
                            {
                                // Missing attributes read as empty strings, so a global item
                                // carries line_id "".
                                string id = XmlExtend.GetAttribute(node, "id", "").Trim();
                                string line_id = XmlExtend.GetAttribute(node, "line_id", "").Trim();
                                string value = XmlExtend.GetAttribute(node, "value", "").Trim();
                                // FullRecord for any kind of line. The lists are searched in the
                                // order analog extensions, IP extensions, analog trunks, SIP
                                // trunks, and the first line with a matching line_id wins, so a
                                // line_id found in two lists updates only the earlier one.
                                if (id.Equals("594"))
                                {
                                    bool finder = true;
                                    if (finder)
                                    {
                                        foreach (Extension o in server.AnlogExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                // Analog lines accept "on" or "yes" as enabled,
                                                // while the IP lists below accept only "on".
                                                o.FullRecord = value.Equals("on") || value.Equals("yes");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Extension o in server.IPExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.FullRecord = value.Equals("on");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    // Trunks are searched only if no extension matched.
                                    if (finder)
                                    {
                                        foreach (Trunk o in server.AnlogTrunkList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.FullRecord = value.Equals("on") || value.Equals("yes");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Trunk o in server.SIPTrunkList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.FullRecord = value.Equals("on");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (id.Equals("359"))
                                {
                                    // InstantRecord is searched for in the two extension lists
                                    // only.
                                    bool finder = true;
                                    if (finder)
                                    {
                                        foreach (Extension o in server.AnlogExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.InstantRecord = value.Equals("on");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Extension o in server.IPExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.InstantRecord = value.Equals("on");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (id.Equals("431"))
                                {
                                    // DisplayName is stored as received, after the trim applied
                                    // above.
                                    bool finder = true;
                                    if (finder)
                                    {
                                        foreach (Extension o in server.AnlogExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.DisplayName = value;
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Extension o in server.IPExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.DisplayName = value;
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (id.Equals("587"))
                                {
                                    // Email, matched in the analog extensions first and then the
                                    // IP extensions.
                                    bool finder = true;
                                    if (finder)
                                    {
                                        foreach (Extension o in server.AnlogExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.Email = value;
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Extension o in server.IPExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.Email = value;
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (id.Equals("600"))
                                {
                                    // Call forwarding mode: values below 3 are kept and anything
                                    // higher becomes 0, so "2" stays 2 and "5" becomes 0. A
                                    // non-numeric value makes int.Parse throw, which ends
                                    // processing of this reply in the catch.
                                    bool finder = true;
                                    if (finder)
                                    {
                                        foreach (Extension o in server.AnlogExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                int val = int.Parse(value);
                                                if (val < 3)
                                                {
                                                    o.Callforwarding = val;
                                                }
                                                else
                                                {
                                                    o.Callforwarding = 0;
                                                }
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Extension o in server.IPExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                int val = int.Parse(value);
                                                if (val < 3)
                                                {
                                                    o.Callforwarding = val;
                                                }
                                                else
                                                {
                                                    o.Callforwarding = 0;
                                                }
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (id.Equals("860"))
                                {
                                    // MX recording flag; only "on" counts as enabled, and analog
                                    // extensions are searched before analog trunks.
                                    bool finder = true;
                                    if (finder)
                                    {
                                        foreach (Extension o in server.AnlogExList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.FullRecord = value.Equals("on");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (finder)
                                    {
                                        foreach (Trunk o in server.AnlogTrunkList)
                                        {
                                            if (line_id.Equals(o.line_id))
                                            {
                                                o.FullRecord = value.Equals("on");
                                                finder = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (id.Equals("582") || id.Equals("597"))
                                {//FTP开启
                                    // Any non-empty value checks cbxOpenFTP, and an empty one
                                    // clears it.
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        cbxOpenFTP.IsChecked = false;
                                    }
                                    else
                                    {
                                        cbxOpenFTP.IsChecked = true;
                                    }
                                }
                                else if (id.Equals("637") || id.Equals("599"))
                                {
                                    // The FTP user comes from either id 637 or id 599.
                                    txtFTPUser.Text = value;
                                }
                                else if (id.Equals("638") || id.Equals("600"))
                                {
                                    txtFTPPassword.Text = value;
                                }
                                else if (id.Equals("570"))
                                {
                                    // Domain from the OM settings batch.
                                    server.ServerDomain = value;
                                }
                                else if (id.Equals("617"))
                                {
                                    server.EmailServer = value;
                                }
                                else if (id.Equals("618"))
                                {
                                    server.EmailUser = value;
                                }
                                else if (id.Equals("619"))
                                {

                                    server.EmailPwd = value;
                                    txtEmailPwd.Password = value;
                                }
                                else if (id.Equals("7"))
                                {
                                    // Colons are removed but the case is kept, unlike the
                                    // single-item MAC branch. The MAC then fills the server name
                                    // and save path when they are blank, so btnSave's non-empty
                                    // check can pass without typing.
                                    server.ServerMAC = value.Replace(":", "");
                                    if (string.IsNullOrWhiteSpace(txtServerName.Text))
                                    {
                                        txtServerName.Text = server.ServerMAC;
                                    }
                                    if (string.IsNullOrWhiteSpace(txtSavePath.Text))
                                    {
                                        txtSavePath.Text = server.ServerMAC;
                                    }
                                }
                                else if (id.Equals("398"))
                                {//p2p开关：1-p2p，0-邮箱录音模式
                                    // Only "1" checks the box; its state later decides id398 and
                                    // dectype on save.
                                    cbxOpenFSP.IsChecked = value.Equals("1");

                                }
                                else if (id.Equals("1168"))
                                {
                                }
                                else if (id.Equals("1102"))
                                {
                                    // isp2p is true only for "on".
                                    isp2p = value.Equals("on");
                                }
                                else if (id.Equals("1103"))
                                {

                                }
                            }
                        }
                    }
                }
                else if (stat.Equals("fail"))
                {
                    // The error code comes from the code attribute of the Error child of rsp.
                    string fail_cause = XmlExtend.GetAttribute(rspNode.SelectSingleNode("Error"), "code", "").Trim();
                    // Code 3 is shown as a wrong password and moves focus to the password box,
                    // code 4 shows strRemd51, and any other code leaves the status text as it was.
                    if (fail_cause.Equals("3"))
                    {
                        txtInfo.Text = Application.Current.FindResource("strLoginFailed").ToString() + Application.Current.FindResource("strErrPasswd").ToString();
                        txtPassword.Focus();
                    }
                    else if (fail_cause.Equals("4"))
                    {
                        txtInfo.Text = Application.Current.FindResource("strRemd51").ToString();
                    }
                }
                else if (stat.Equals("reboot"))
                {
                    // Both reboot and restart only set the flag; whether to prompt is decided
                    // after the try block.
                    isShouldReboot = true;
                }
                else if (stat.Equals("restart"))
                {
                    isShouldReboot = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and nothing is shown to the user; the reboot check below
                // still runs.
                App.log.Error("OnLoginDone fail {0}", ex);
            }
            // Replies during login never prompt, because notifyReboot starts false and only
            // btnSave sets it. The first flagged reply after a save clears notifyReboot before
            // asking, so later replies with the same stat do not ask again.
            if (notifyReboot && isShouldReboot)
            {
                notifyReboot = false;
                var dlg = new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.YesNo);
                dlg.Message = Application.Current.FindResource("strRemd46").ToString();
                // A Yes answer sends the reboot request; No leaves the device running.
                if (dlg.ShowDialog() == true)
                {
                    SetRestartOM();
                }
            }
        }

        /// <summary>
        /// Validates txtAddress and turns it into serverAddress. It returns false, after showing a
        /// message and focusing the box, when the text is empty or IsHostAddr gives a type that is
        /// not positive. The port starts at 80 and is passed by ref so that IsHostAddr can override
        /// it.
        /// </summary>
        private bool CheckserverIp()
        {
            int protType = -1;
            int port = 80;
            string s;
            string realAddress = txtAddress.Text;
            if (string.IsNullOrEmpty(realAddress))
            {
                txtInfo.Text = Application.Current.FindResource("strLoginFailed").ToString() + Application.Current.FindResource("strErrEnterAddr").ToString();
                txtAddress.Focus();
                return false;
            }
            // IsHostAddr returns the protocol type, may update port, and outputs the host part in
            // s.
            protType = StringUtils.IsHostAddr(realAddress, ref port, out s);
            if (!(protType > 0))
            {
                txtInfo.Text = Application.Current.FindResource("strLoginFailed").ToString() + Application.Current.FindResource("strErrConfigAddr").ToString();
                txtAddress.Focus();
                return false;
            }
            // Type 3 selects https; every other positive type uses http.
            if (protType == 3)
            {
                serverProtocol = "https";
            }
            else
            {
                serverProtocol = "http";
            }
            serverAddress = string.Format("{0}://{1}{2}", serverProtocol, s, port == 80 ? "" : ":" + port.ToString());
            serverPort = port;
            // The resolved address and host are also stored on the Device.
            server.ServerAddress = serverAddress;
            server.IP = s;
            return true;
        }
        /// <summary>
        /// Starts login: validates the address and password, escapes the password once into
        /// serverPassword, and sends the id 48 probe; the outcome arrives in OnLoginDone or
        /// OnLoginError.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent when the address fails validation, and its message is already on
            // screen.
            if (!CheckserverIp())
            {
                return;
            }
            if (string.IsNullOrEmpty(txtPassword.Password))
            {//OM登录认证服务器验证使用，不为空即可
                txtInfo.Text = Application.Current.FindResource("strLoginFailed").ToString() + Application.Current.FindResource("strErrEnterPasswd").ToString();
                txtPassword.Focus();
                return;
            }
            // Escaped here once; every later query reuses this value.
            serverPassword = EscapeParam(txtPassword.Password);
            string address = string.Format("{0}/", serverAddress);
            string query = string.Format("xml?method=gw.config.get&id=48&pass={0}", serverPassword);
            httpWebSocket.GetHtmlUseSocket(address + query);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Checks, in order, that login succeeded (login group disabled), that the record address
        /// has a colon, that the server name and save path are set, and that the save path is a
        /// valid file name; the first check that fails shows its message and stops the save. It
        /// then writes settings for the detected variant, sets dectype, may offer a reboot,
        /// registers the Device and closes with DialogResult true.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Reset so that only reboot requests raised by this save's replies count.
            isShouldReboot = false;
            if (gbxLogin.IsEnabled)
            {
                var dlg = new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK);
                dlg.Message = Application.Current.FindResource("strRemd39").ToString();
                dlg.Owner = this;
                dlg.ShowDialog();
                return;
            }
            // The record address is filled from App.Config in the constructor and disabled, so
            // this rejects a configured value that has no port separator.
            if (txtRecordAddress.Text.IndexOf(':') < 0)
            {
                var dlg = new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK);
                dlg.Message = Application.Current.FindResource("strRemd48").ToString();
                dlg.Owner = this;
                dlg.ShowDialog();
                return;
            }
            if (string.IsNullOrWhiteSpace(txtServerName.Text.Trim())|| string.IsNullOrWhiteSpace(txtSavePath.Text.Trim()))
            {
                var dlg = new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK);
                dlg.Message = Application.Current.FindResource("strRemd76").ToString();
                dlg.Owner = this;
                dlg.ShowDialog();
                return;
            }
            // StringUtils.IsFileName decides whether the save path is usable; only a path that
            // passes is copied to the Device.
            if (StringUtils.IsFileName(txtSavePath.Text))
            {
                server.SavePath = txtSavePath.Text.ToString() ;
            }
            else
            {
                var dlg = new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK);
                dlg.Message = Application.Current.FindResource("strRemd77").ToString();
                dlg.Owner = this;
                dlg.ShowDialog();
                return;
            }
            // dectype stays 1 unless the device is OM and cbxOpenFSP is checked, which makes it 3.
            server.dectype = 1;
            // Arms the one-time reboot prompt in OnLoginDone for replies to the requests sent
            // below.
            notifyReboot = true;
            if (isOM)
            {
                SetRecordAddress();
                SetRecordStatus();
                // cbxOpenFSP is read after the requests, so dectype matches the id398 value just
                // sent.
                if (cbxOpenFSP.IsChecked.Value)
                    server.dectype = 3;
            }
            else
            {
                MXSetRecordAddress();
                MXSetRecordStatus();
            }
            server.ServerName = txtServerName.Text;
            // Asks here when a reply has already flagged a reboot by the time the send calls
            // return.
            if (isShouldReboot)
            {
                var dlg = new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.YesNo);
                dlg.Message = Application.Current.FindResource("strRemd46").ToString();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    SetRestartOM();
                }
            }
            // The Device is registered whether or not a reboot was chosen.
            DeviceManage.NewDevice(server);
            this.DialogResult = true;
            this.Close();
        }
        /// <summary>
        /// Set by "reboot" or "restart" replies and reset at the start of each save.
        /// </summary>
        bool isShouldReboot;
        /// <summary>
        /// True from the start of a save until OnLoginDone shows its first reboot prompt.
        /// </summary>
        bool notifyReboot;

        /// <summary>
        /// Header check box that sets FullRecord on every analog extension at once; the numbered
        /// variants below do the same for IP extensions, analog trunks and SIP trunks.
        /// </summary>
        private void cbxFullRecord_Click(object sender, RoutedEventArgs e)
        {
            var b = cbxFullRecord.IsChecked.Value;
            foreach (var o in server.AnlogExList)
                o.FullRecord = b;
        }

        private void cbxInstantRecord_Click(object sender, RoutedEventArgs e)
        {
        }


        private void cbxFullRecord2_Click(object sender, RoutedEventArgs e)
        {
            var b = cbxFullRecord2.IsChecked.Value;
            foreach (var o in server.IPExList)
                o.FullRecord = b;
        }

        private void cbxInstantRecord2_Click(object sender, RoutedEventArgs e)
        {
        }

        private void cbxFullRecord3_Click(object sender, RoutedEventArgs e)
        {
            var b = cbxFullRecord3.IsChecked.Value;
            foreach (var o in server.AnlogTrunkList)
                o.FullRecord = b;
        }

        private void cbxFullRecord4_Click(object sender, RoutedEventArgs e)
        {
            var b = cbxFullRecord4.IsChecked.Value;
            foreach (var o in server.SIPTrunkList)
                o.FullRecord = b;
        }

        private void cbxOpenFTP_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Unchecking hides the FTP settings grid.
        /// </summary>
        private void cbxOpenFTP_Unchecked(object sender, RoutedEventArgs e)
        {
            gridftp.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Logs in automatically when a saved password was pre-filled; the handler is called with
        /// null arguments, which it does not read.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.txtPassword.Password) && (!string.IsNullOrEmpty(this.txtPassword.Password)))
            {
                btnLogin_Click(null, null);
            }
        }

        /// <summary>
        /// Copies the e-mail password into the Device on every change, so SetRecordAddress sends
        /// the current entry.
        /// </summary>
        private void txtEmailPwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            server.EmailPwd = this.txtEmailPwd.Password;
        }
    }
}
