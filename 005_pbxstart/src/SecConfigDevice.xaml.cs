/*
 * Runs a two-step dialog that adds a recording device. The first panel takes the device address,
 * the password and the remote or internal mode. The second panel shows settings read back from the
 * device, and Save stores a Device through DeviceManage.NewDevice. Every request goes through one
 * HttpWebSocket, whose success and error callbacks are marshalled onto the UI thread into
 * OnLoginDone and OnLoginError. The replies to the first query, to the OM or MX follow-up query
 * and to the set commands therefore all pass through the same parser, while isOM, recFlag,
 * islogindone and the reboot flags carry state between those replies and the Save handler.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using pbxstart.Utils;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// SecConfigDevice.xaml 的交互逻辑
    /// </summary>
    public partial class SecConfigDevice : Window
    {
        /// <summary>
        /// The Device being assembled: CheckserverIp sets its address, OnLoginDone fills the MAC,
        /// passwords and codes from replies, and btnSave_Click completes it and hands it to
        /// DeviceManage.
        /// </summary>
        private Device server;
        /// <summary>
        /// One connection object is shared by every query and set request, and all of its replies
        /// come back through the two callbacks wired in the constructor.
        /// </summary>
        private HttpWebSocket httpWebSocket;
        private bool isp2p = true;
        /// <summary>
        /// Starts true and becomes false only when id 48 reports "MX". It picks which follow-up
        /// query and set routine run, and whether id 698 or id 861 supplies recFlag.
        /// </summary>
        private bool isOM = true;
        /// <summary>
        /// Set when a reply carries stat "reboot" or "restart", and cleared at the start of each
        /// save so that older replies do not count.
        /// </summary>
        private Boolean isShouldReboot;
        /// <summary>
        /// Armed by a remote save so that OnLoginDone offers a reboot once a reboot or restart
        /// reply arrives. It is cleared before the prompt so the question is asked only once.
        /// </summary>
        private Boolean notifyReboot;
        //是否已经读取了om/mx的设置
        private Boolean islogindone;
        /// <summary>
        /// Flag read from id 698 (OM) or id 861 (MX). The value -1 means nothing was read or the
        /// value did not parse, and the set routines send the flag back only when it is above zero.
        /// </summary>
        private int recFlag=-1;

        public SecConfigDevice()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            //创建httpWebSocket
            httpWebSocket = new HttpWebSocket();
            //得到数据后回调接口
            httpWebSocket.ReceiveError = (str) =>
            {
                // Dispatcher.Invoke runs the handler on the window's UI thread, because the
                // controls the handlers change may only be touched there.
                this.Dispatcher.Invoke(new Action<string>(OnLoginError), str);
            };
            httpWebSocket.ReceiveDone = (str) =>
            {
                this.Dispatcher.Invoke(new Action<string>(OnLoginDone), str);
            };

          
            txtRecServer.Text = App.Config.LocalIP+":"+App.Config.LOCAL_PORT;
            txtRecServer.IsEnabled = false;
           
            server = new Device();
            
        }

        //处理错误消息
        private void OnLoginError(string str)
        {
            App.log.Debug("LoginError:"+str);
            // In remote mode a failed request is reported as a timeout and focus returns to the
            // address. In internal mode the dialog moves on to the manual device-id form instead,
            // with the same layout changeDeviceConfigView shows.
            if (rbnSelRemote.IsChecked.Value)
            {
                txtInfo.Text = Application.Current.FindResource("strLogTimeOut").ToString();
                txtAddress.Focus();
            }
            else
            {
                SelDeviceType.Visibility = System.Windows.Visibility.Hidden;
                DeviceConfig.Visibility = System.Windows.Visibility.Visible;
                gridDeviceid.Visibility = System.Windows.Visibility.Visible;
                gridServerMAC.Visibility = System.Windows.Visibility.Hidden;
                gridRecServer.Visibility = System.Windows.Visibility.Hidden;
                gridFsp.Visibility = System.Windows.Visibility.Visible;
            }
        }
        //处理正确消息
        private void OnLoginDone(string xml)
        {
            App.log.Debug("LoginDone, length:" + (xml == null ? 0 : xml.Length));
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // A null, empty or malformed reply throws here and ends in the catch below, which
                // only logs it.
                xmlDoc.LoadXml(xml);
                XmlNode rspNode = xmlDoc.SelectSingleNode("/rsp");
                XmlAttribute attribute = rspNode.Attributes["stat"];
                string stat = (attribute == null) ? "" : attribute.Value;

                // For an ok reply each config child's id and value is applied. The first reply
                // carries ids 48 and 7. The id 48 branch then sends the OM or MX follow-up query,
                // and that reply returns here to fill the remaining ids.
                if (stat.Equals("ok"))
                {
                    // A reply without a config element throws at this point, so it lands in the
                    // catch and islogindone stays false.
                    XmlNodeList nodeList = rspNode.SelectSingleNode("config").ChildNodes;
                    if (nodeList != null)
                    {
                        foreach (XmlNode node1 in nodeList)
                        {
                            string id = XmlExtend.GetAttribute(node1, "id", "").Trim();
                            string value = XmlExtend.GetAttribute(node1, "value", "").Trim();
                            if (id.Equals("48"))
                            {
                                if (value.Equals("MX"))//内置录像机时的设置
                                {
                                    isOM = false;
                                    // The MX query's reply arrives through the same callback after
                                    // isOM is already false, so its id 861 is matched further
                                    // down.
                                    GetMXRecord();

                                    gridDeviceid.Visibility = System.Windows.Visibility.Hidden;
                                    gridServerMAC.Visibility = System.Windows.Visibility.Visible;
                                    gridRecServer.Visibility = System.Windows.Visibility.Visible;
                                    gridFsp.Visibility = System.Windows.Visibility.Visible;
                                }
                                else//独立录像机
                                {
                                    isOM = true;
                                    GetOMRecord();
                                    // In remote mode the recording-server row is shown. In direct
                                    // mode that row is hidden and the FSP password box is locked,
                                    // because its value comes from the device.
                                    if (rbnSelRemote.IsChecked.Value)//远程or直连所读设备不同，设置不同
                                    {
                                        gridDeviceid.Visibility = System.Windows.Visibility.Hidden;
                                        gridServerMAC.Visibility = System.Windows.Visibility.Visible;
                                        gridRecServer.Visibility = System.Windows.Visibility.Visible;
                                        gridFsp.Visibility = System.Windows.Visibility.Visible;
                                    }
                                    else
                                    {
                                        gridDeviceid.Visibility = System.Windows.Visibility.Hidden;
                                        gridServerMAC.Visibility = System.Windows.Visibility.Visible;
                                        gridRecServer.Visibility = System.Windows.Visibility.Hidden;
                                        gridFsp.Visibility = System.Windows.Visibility.Visible;
                                        txtFsppassword.IsReadOnly = true;
                                        txtFsppassword.IsEnabled = false;
                                    }
                                }
                                SelDeviceType.Visibility = System.Windows.Visibility.Hidden;
                                DeviceConfig.Visibility = System.Windows.Visibility.Visible;
                            }
                            else if (id.Equals("7"))
                            {
                                // Colons are removed and letters uppercased, so
                                // "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF". The result also
                                // prefills the name and the save path.
                                server.ServerMAC = value.Replace(":", "").ToUpper();
                                txtServerName.Text = server.ServerMAC;
                                txtSavePath.Text = server.ServerMAC;
                                txtServerMAC.Text = server.ServerMAC;
                            }
                            else if (id.Equals("638"))
                            {
                                server.Fsppassword = value;
                                this.txtFsppassword.Text = value;
                            }
                            else if (id.Equals("570"))
                            {
                                server.ServerDomain = value;
                            }
                            else if (id.Equals("398"))
                            {
                                cbxOpenFSP.IsChecked = value.Equals("1");
                            }
                            else if (id.Equals("1102"))
                            {
                                isp2p = value.Equals("on");
                            }
                            else if (id.Equals("1103"))
                            {
                                server.Invitecode = value;
                            }
                            else if (((id.Equals("698") && isOM) || (id.Equals("861") && !isOM)))
                            {
                                // Bit 0x0080 is forced on. For example "5" gives 133, "200" stays
                                // 200 because the bit is already set, and "0" gives 128. "-1"
                                // stays -1 and so is never sent, and a non-number gives -1.
                                if (!int.TryParse(value, out recFlag))
                                {
                                    recFlag = -1;
                                }
                                else
                                {
                                    recFlag = recFlag | 0x0080;
                                }
                            }
                        }
                    }
                    // Set for any ok reply. The internal branch of btnSave_Click reads it to
                    // choose between the settings read at login and the manually typed device id.
                    islogindone = true;
                }
                else if (stat.Equals("fail"))
                {
                    // Only codes 3 and 4 show a message. Any other failure code leaves the status
                    // text as btnNext_Click last set it.
                    string code = XmlExtend.GetAttribute(rspNode.SelectSingleNode("Error"), "code", "").Trim();
                    if (code.Equals("3"))
                    {
                        txtInfo.Text = Application.Current.FindResource("strErrPasswd").ToString();
                        txtPassword.Focus();

                    }
                    else if (code.Equals("4"))
                    {
                        txtInfo.Text = Application.Current.FindResource("strRemd51").ToString();
                    }
                }
                else if (stat.Equals("reboot"))
                {
                    isShouldReboot = true;
                    App.log.DebugFormat("reboot set check if need reboot device {0}",isShouldReboot);
                }
                else if (stat.Equals("restart"))
                {
                    isShouldReboot = true;
                    App.log.DebugFormat("restart set check if need reboot device {0}", isShouldReboot);
                }

            }
            catch (System.Exception exp)
            {
                App.log.Error("OnLoginDone fail {0}", exp);
            }
            // This check runs after every reply, including one that failed to parse. A reboot or
            // restart reply after a remote save asks once, and Yes sends the reboot command.
            if (notifyReboot&&isShouldReboot)
            {
                notifyReboot = false;
                if (new MessageDlg(System.Windows.MessageBoxImage.Asterisk, MessageBoxButton.YesNo) { Message = Application.Current.FindResource("strRemd46").ToString() }.ShowDialog().GetValueOrDefault())
                {
                    SetRestartOM();
                }
            }
        }

        //检测用户输入的地址格式
        private bool CheckserverIp()
        {
            int iRetCode;

            string serveraddress = this.txtAddress.Text;
            if (string.IsNullOrEmpty(serveraddress))
            {
                if (rbnSelInternal.IsChecked.Value)
                {
                    txtInfo.Text = Application.Current.FindResource("strRemd149").ToString();
                }
                else
                {
                    txtInfo.Text = Application.Current.FindResource("strErrEnterAddr").ToString();
                }
                txtAddress.Focus();
                return false;
            }
            string scheme;
            int port = 80;
            string hostAddress;
            // IsHostAddr's return code picks the scheme: zero or less is rejected, 3 means https,
            // and any other positive value means http. The port starts at 80 and is passed by ref
            // so the parse can change it.
            iRetCode = StringUtils.IsHostAddr(serveraddress, ref port, out hostAddress);
            if (iRetCode <= 0)
            {
                txtInfo.Text = Application.Current.FindResource("strErrConfigAddr").ToString();
                txtAddress.Focus();
                return false;
            }
            else if (iRetCode == 3)
            {
                scheme = "https";
            }
            else
            {
                scheme = "http";
            }
            server.IP = hostAddress;
            server.ServerAddress = string.Format("{0}://{1}{2}", scheme, hostAddress, port == 80 ? "" : ":" + port);

            return true;
        }

        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            txtInfo.Text = "";
            // Cleared so that only an ok reply to this attempt can mark the login as done.
            islogindone = false;

            // In internal mode an invalid address still switches to the device-id form, because
            // that mode can be saved without logging in.
            if (!CheckserverIp())
            {
                changeDeviceConfigView();
                return;
            }
            if (string.IsNullOrEmpty(txtPassword.Password))
            {
                // In internal mode an empty password skips the login and opens the manual form
                // without an error. In other modes it reports the missing password.
                if (changeDeviceConfigView())
                {
                    return;
                }
                txtInfo.Text = Application.Current.FindResource("strLoginFailed").ToString() + Application.Current.FindResource("strErrEnterPasswd").ToString();
                txtPassword.Focus();
                return;
            }
            server.ServerPassword = txtPassword.Password;

            string strAddress = string.Format("{0}/", server.ServerAddress);
            // Only ids 48 and 7 are asked for first. The password is escaped with
            // Uri.EscapeDataString, and a null password is sent as empty.
            String strMethod = string.Format("xml?method=gw.config.get&id=48&id=7&pass={0}", Uri.EscapeDataString(server.ServerPassword ?? ""));
            
            txtInfo.Text = Application.Current.FindResource("strRemd148").ToString();
            httpWebSocket.GetHtmlUseSocket(strAddress + strMethod, null);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void rbnSelInternal_Checked(object sender, RoutedEventArgs e)
        {
            txtInfo.Text= Application.Current.FindResource("strRemd149").ToString();
        }

        private void rbnSelInternal_Unchecked(object sender, RoutedEventArgs e)
        {
            txtInfo.Text = "";
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            SelDeviceType.Visibility = System.Windows.Visibility.Visible;
            DeviceConfig.Visibility = System.Windows.Visibility.Hidden;
            txtInfo.Text = "";
        }

        /// <summary>
        /// When internal mode is selected, switches to the manual device-id layout and unlocks the
        /// FSP password box. It returns whether it switched so that callers can stop there.
        /// </summary>
        private Boolean changeDeviceConfigView()
        {
            if (rbnSelInternal.IsChecked.Value)
            {

                SelDeviceType.Visibility = System.Windows.Visibility.Hidden;
                DeviceConfig.Visibility = System.Windows.Visibility.Visible;
                gridDeviceid.Visibility = System.Windows.Visibility.Visible;
                gridServerMAC.Visibility = System.Windows.Visibility.Hidden;
                gridRecServer.Visibility = System.Windows.Visibility.Hidden;
                gridFsp.Visibility = System.Windows.Visibility.Visible;
                txtFsppassword.IsReadOnly = false;
                txtFsppassword.IsEnabled = true;

                return true;
            }
            return false;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            isShouldReboot = false;
            // Name and save path must both be non-blank, and the path must pass
            // StringUtils.IsFileName. Otherwise a message is shown and nothing is saved.
            if (string.IsNullOrWhiteSpace(txtServerName.Text) || string.IsNullOrWhiteSpace(txtSavePath.Text))
            {
                new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK) { Message = Application.Current.FindResource("strRemd76").ToString(), Owner = this }.ShowDialog();
                return;
            }
            if (!StringUtils.IsFileName(txtSavePath.Text))
            {
                new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK) { Message = Application.Current.FindResource("strRemd77").ToString(), Owner = this }.ShowDialog();
                return;
            }
            server.SavePath = txtSavePath.Text;
            server.ServerName = txtServerName.Text;
            if (rbnSelRemote.IsChecked.Value)
            {
                // The recording server must be in host:port form. Only the presence of a colon is
                // checked.
                if (txtRecServer.Text.IndexOf(':') < 0)
                {
                    new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK) { Message = Application.Current.FindResource("strRemd48").ToString(), Owner = this }.ShowDialog();
                    return;
                }
                // Armed before the set requests so that a reboot or restart reply to them triggers
                // the prompt in OnLoginDone.
                notifyReboot = true;
                if (isOM)
                {
                    SetOMRecord();
                    //点击保存时已经设置为开启了流媒体服务，所以设备此时 为兼容模式
                    //兼容模式下，用户名密码为设备的固定密码，属性为服务端设备流媒体端口，公网ip为0.0.0.0，内网和公网端口均为0
                    server.dectype = (cbxOpenFSP.IsChecked.Value ? 3 : 1);
                }
                else
                {
                    // A built-in MX recorder is always stored with dectype 1, while OM gets 3 or 1
                    // depending on the FSP box.
                    SetMXRecord();
                    server.dectype = 1;
                }
                // Prompts here if a reboot or restart reply has already set the flag. Replies
                // handled later go through the notifyReboot check in OnLoginDone instead.
                if (isShouldReboot)
                {
                    if (new MessageDlg(System.Windows.MessageBoxImage.Asterisk, MessageBoxButton.YesNo) { Message = Application.Current.FindResource("strRemd46").ToString(), Owner = this }.ShowDialog().GetValueOrDefault())
                    {
                        SetRestartOM();
                    }
                }
                DeviceManage.NewDevice(server);
            }
            else
            {
                int time;
                // The time span must parse as an int. Otherwise the save stops with a message and
                // the dialog stays open.
                if (int.TryParse(txtTimeSpan.Text,out time))
                {
                    server.Timespan = time;
                }
                else
                {
                    new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK) { Message = Application.Current.FindResource("strRemd134").ToString(), Owner = this }.ShowDialog();
                    return;
                }
                if (islogindone)
                {
                    // When settings were read at login the device id is left empty, and only an OM
                    // device gets id 1168 turned on through configOMRecord.
                    server.Deviceid = "";
                    if (isOM)
                    {
                        configOMRecord();
                    }
                }
                else
                {
                    //非远程模式下相当于直连模式    sn和外网端口固定为0，内网ip 端口固定为127.0.0.1：0，不需要考虑网络问题，不需要本机启动流媒体
                    server.IP = "";
                    server.Fsppassword = txtFsppassword.Text;
                    //邀请码+mac地址
                    string[] info = txtDeviceid.Text.Split('.');
                    // The manual id needs at least five dot-separated parts. For
                    // "abc.1a2b3c.x.y.z" the invite code becomes "abc" and the MAC becomes
                    // "000EA9" followed by "1A2B3C".
                    if (info.Length > 4)
                    {
                        server.Deviceid = txtDeviceid.Text;
                        server.Invitecode = info[0];
                        server.ServerMAC = "000EA9" + info[1].ToUpper();
                    }
                    else
                    {
                        new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK) { Message = Application.Current.FindResource("strRemd79").ToString(), Owner = this }.ShowDialog();
                        return;
                    }
                }
                // Every non-remote save is stored as dectype 2. SecMainDevice uses that value to
                // allow the download action and to open p2pDeviceDlg.
                server.dectype = 2;
                DeviceManage.NewDevice(server);
            }
            this.DialogResult = true;
            this.Close();
        }

        private void btnRemoteMore_Click(object sender, RoutedEventArgs e)
        {
            // Hands the partly filled server to ConfigDeviceDlg. This window closes once that
            // dialog returns, without setting a DialogResult.
            this.Hide();
            ConfigDeviceDlg configDeviceDlg = new ConfigDeviceDlg(server);
            configDeviceDlg.ShowDialog();
            this.Close();
        }


        //获取独立录像机录像设置
        private void GetOMRecord()
        {
            string strAddress = string.Format("{0}/", server.ServerAddress);
            //兼容模式下，用户名密码为设备的固定密码，属性为服务端设备流媒体端口，公网ip为0.0.0.0，内网和公网端口均为0
            //非兼容模式下，设备自动开启srs流媒体服务器，设备用户名为SN，，密码为1114对应的值，属性不可改，公网ip为0.0.0.0，内网和公网端口均为0
            String strMethod = string.Format("xml?method=gw.config.get&name_id={0}&name_id={1}&name_id={2}&name_id={3}&name_id={4}&name_id={5}&name_id={6}&pass={7}",
                                             1168, 398, 638, 1102, 1103, 603, 698, Uri.EscapeDataString(server.ServerPassword ?? ""));
            httpWebSocket.GetHtmlUseSocket(strAddress + strMethod, null);
        }
        //获取内置的录像机录像设置
        private void GetMXRecord()
        {
            string strAddress = string.Format("{0}/", server.ServerAddress);

            // Queries ids 597 and 861. Only 861 is matched in OnLoginDone, where it fills recFlag.
            String strMethod = string.Format("xml?method=gw.config.get&name_id={0}&name_id={1}&pass={2}",597,861, Uri.EscapeDataString(server.ServerPassword ?? ""));
            httpWebSocket.GetHtmlUseSocket(strAddress + strMethod, null);
        }
        //设置独立录像机的录像设置
        private void configOMRecord()
        {
            string fromUrl = string.Format("{0}/xml?", server.ServerAddress);
            StringBuilder stringBuilder = new StringBuilder("xml?method=gw.config.set");
            // Sends only id 1168 set to 1, with the escaped password, as the request's second
            // argument, and then pauses the calling thread for 40 ms.
            stringBuilder.AppendFormat("&id1168=1&pass={0}", Uri.EscapeDataString(server.ServerPassword ?? ""));

            httpWebSocket.GetHtmlUseSocket(fromUrl, stringBuilder.ToString());
            System.Threading.Thread.Sleep(40);
        }

        //设置独立录像机的录像设置
        private void SetOMRecord()
        {
            string strheart = "";
            string fromUrl = string.Format("{0}/xml?", server.ServerAddress);
            StringBuilder stringBuilder = new StringBuilder("xml?method=gw.config.set");
            // The flag is added only when it was read and parsed. The default -1 and negative
            // values leave it out.
            if (this.recFlag > 0)
            {
                strheart = string.Format("&id698={0}", recFlag);
            }
            stringBuilder.AppendFormat("&id398={0}&id603={1}&id1168=1{3}&pass={2}", cbxOpenFSP.IsChecked.Value ? 1 : 0, txtRecServer.Text, Uri.EscapeDataString(server.ServerPassword ?? ""), strheart);
            
            httpWebSocket.GetHtmlUseSocket(fromUrl, stringBuilder.ToString());
            System.Threading.Thread.Sleep(40);
            
            fromUrl = string.Format("{0}/xml?", server.ServerAddress);
            stringBuilder = new StringBuilder("xml?method=gw.config.set");
            // A second set request follows the first, with a 40 ms pause after each one, so the
            // two go out in this order.
            stringBuilder.AppendFormat("&id1257=30&id2703=1,/tmp/Recorder/&pass={0}", Uri.EscapeDataString(server.ServerPassword ?? ""));
            
            httpWebSocket.GetHtmlUseSocket(fromUrl, stringBuilder.ToString());
            System.Threading.Thread.Sleep(40);
        }

        //设置内置录像机的录像设置
        private void SetMXRecord()
        {
            string strheart = "";
            string fromUrl = string.Format("{0}/xml?", server.ServerAddress);
            StringBuilder stringBuilder = new StringBuilder("xml?method=gw.config.set");
            if (this.recFlag > 0)
            {
                strheart = string.Format("&id861={0}", recFlag);
            }
            // Placeholder {2}, the id861 flag text when recFlag is above zero, is placed after the
            // recording server and before the password.
            stringBuilder.AppendFormat("&id861=0&id862=1&id597={0}{2}&pass={1}", txtRecServer.Text, Uri.EscapeDataString(server.ServerPassword ?? ""), strheart);
            httpWebSocket.GetHtmlUseSocket(fromUrl, stringBuilder.ToString());
            System.Threading.Thread.Sleep(10);
        }

        //重启录像机
        private void SetRestartOM()
        {
            string strAddress = string.Format("{0}/", server.ServerAddress);
            // Asks the device to reboot. It is called only after the user answers Yes to the
            // strRemd46 prompt.
            String strMethod = string.Format("xml?method=gw.system.reboot&pass={0}", Uri.EscapeDataString(server.ServerPassword ?? ""));

            httpWebSocket.GetHtmlUseSocket(strAddress + strMethod, null);
        }

    }
}
