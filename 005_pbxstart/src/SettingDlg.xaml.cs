/*
 * A settings window that copies values from App.Config into its controls when it is built, and
 * writes them back only in its button and checkbox handlers. The general tab's OK button stores
 * the update, tray, HTTP, mail and record-retention options. Save stores the recording and network
 * options, but first checks that the local port is numeric, in range, and not held by another
 * process. When the port or local IP changes, Save posts an ipchange event and shows a restart
 * notice. Other handlers toggle auto-run, pick folders, and post record or license imports to the
 * manager at App.pbxMgrURL.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

using pbxcommon;

namespace pbxstart
{
    public partial class SettingDlg : Window
    {
       

        public SettingDlg()
        {
           
            InitializeComponent();
           
            // The owner must be set before showing so that CenterOwner can place this window over
            // the main window.
            this.Owner = App.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // Config flags use different encodings ("yes", "true", "1"); any other stored value
            // leaves the box unchecked.
            cboAutoRun.IsChecked = App.Config.AutoRun.Equals("yes");
            cboCheckNew.IsChecked = App.Config.AutoCheckNew.Equals("true");
            cboMinito.IsChecked = App.Config.MinimizetoTray.Equals("true");
            cboOpenHttp.IsChecked = App.Config.OpenHttpServer.Equals("true");
            cboKeepUdpFile.IsChecked = App.Config.KEEP_UDPFILE.Equals("1");
            cboSSLMail.IsChecked = App.Config.SSLMail.Equals("1");

            cbxDebugLevel.Text = App.Config.DEBUG_LEVEL;
            cbxVolume.Text = App.Config.VOLUME;
            cbxBackupLog.Text = App.Config.BACKUP_LOG_DAYS;
            txtLocalPort.Text = App.Config.LOCAL_PORT;
            txtCustomPath.Text = App.Config.CUSTOM_PATH;
            txtpbxrecord.Text = "Pbxrecord 2.3.27";


            // CONVERT2MP3 "1" shows MP3 whatever WAV_CHANNELS holds; otherwise WAV_CHANNELS "2"
            // shows "WAV Stereo" and anything else "WAV". btnSave_Click reverses this mapping.
            cbxSaveFileType.Text = App.Config.CONVERT2MP3.Equals("1") ? "MP3" : (App.Config.WAV_CHANNELS.Equals("2") ? "WAV Stereo" : "WAV");

            txtAddress.Text = App.Config.RemoteIP;
            txtCompany.Text = App.Config.CompanyName;
            txtOffNetInterval.Text = App.Config.OFFNET_INTERVAL;

            txtLicenseDate.Text = App.expireTime;
            txtLicenseConn.Text = App.max_conn;
            txtLicenseAppCode.Text = App.applicationCode;
          

            // Only the zh-CN UI culture moves these controls to x=150 and shows the two extra
            // labels; other cultures keep the XAML layout.
            if (System.Globalization.CultureInfo.CurrentUICulture.Name.ToString().Equals("zh-CN"))
            {
                cbxSaveFileType.Margin = new Thickness(150, 30, 0, 0);
                cbxDebugLevel.Margin = new Thickness(150, 62, 0, 0);
                cbxLocalIP.Margin = new Thickness(150, 92, 0, 0);
                txtLocalPort.Margin = new Thickness(150, 122, 0, 0);
                cbxBackupLog.Margin = new Thickness(150, 152, 0, 0);
                cbxVolume.Margin = new Thickness(150, 182, 0, 0);
                txtAddress.Margin = new Thickness(150, 272, 0, 0);
                txtCompany.Margin = new Thickness(150, 302, 0, 0);
                txtOffNetInterval.Margin = new Thickness(150, 332, 0, 0);
                lblRem3.Margin = new Thickness(220, 332, 0, 0);
                lblRem2.Margin = new Thickness(220, 120, 0, 0);
                lblRem1.Margin = new Thickness(220, 120, 0, 0);

                lblQQ.Visibility = System.Windows.Visibility.Visible;
                lbltel.Visibility = System.Windows.Visibility.Visible;
            }

            // The literal "none" means keep records permanently; any other value is read as a day
            // count.
            if (App.Config.SaveRecordDays.Equals("none"))
            {
                cboSavePermanent.IsChecked = true;
            }
            else
            {
                cboSaveTime.IsChecked = true;
                try
                {
                    // The largest unit that divides evenly is chosen. For example, 730 gives 2
                    // years (index 2), 60 gives 2 months (index 1), and 45 gives 45 days (index
                    // 0). 360 gives 12 months because it is not a multiple of 365. Non-numeric
                    // text is swallowed by the catch, which leaves the time option checked with
                    // empty fields.
                    int days = Int32.Parse(App.Config.SaveRecordDays);
                    if (days >= 365 && days % 365 == 0)
                    {
                        txtSaveDays.Text = (days / 365).ToString();
                        cbxSaveType.SelectedIndex = 2;
                    }
                    else if (days >= 30 && days % 30 == 0)
                    {
                        txtSaveDays.Text = (days / 30).ToString();
                        cbxSaveType.SelectedIndex = 1;
                    }
                    else
                    {
                        txtSaveDays.Text = days.ToString();
                        cbxSaveType.SelectedIndex = 0;
                    }
                }
                catch { }
            }
            tab_About.Visibility = System.Windows.Visibility.Visible;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, so other buttons are ignored here.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
           
            // General options are stored as "true"/"false", except SSLMail, which is "1"/"0"; this
            // matches the tests in the constructor.
            App.Config.AutoCheckNew = ((bool)cboCheckNew.IsChecked) ? "true" : "false";
            App.IsCheckVerAuto = (bool)cboCheckNew.IsChecked;
            App.Config.MinimizetoTray = ((bool)cboMinito.IsChecked) ? "true" : "false";
            App.Config.OpenHttpServer = ((bool)cboOpenHttp.IsChecked) ? "true" : "false";
            App.Config.SSLMail = ((bool)cboSSLMail.IsChecked) ? "1" : "0";

            // Converts the display back to days. For example, 2 with years gives 730 and 3 with
            // months gives 90. Unparseable text falls back to "none", which is the same as
            // choosing permanent.
            if (cboSaveTime.IsChecked == true)
            {
                try
                {
                    int recdays = Int32.Parse(txtSaveDays.Text);
                    if (cbxSaveType.SelectedIndex == 2)
                    {
                        recdays = recdays * 365;
                    }
                    else if (cbxSaveType.SelectedIndex == 1)
                    {
                        recdays = recdays * 30;
                    }
                    App.Config.SaveRecordDays = recdays.ToString();
                }
                catch
                {
                    App.Config.SaveRecordDays = "none";
                }
            }
            else
            {
                App.Config.SaveRecordDays = "none";
            }
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            bool restart = false;
            // The previous local IP is kept so the change test further down can compare it with
            // the new selection.
            string localIP = App.Config.LocalIP;
            string volume = App.Config.VOLUME;
            string DebugLevel = App.Config.DEBUG_LEVEL;
            string BackuplogDays = App.Config.BACKUP_LOG_DAYS;
            string convert2MP3 = App.Config.CONVERT2MP3;
            string wav_channels = App.Config.WAV_CHANNELS;
            // These fields are written to App.Config before the port is validated. An early return
            // below leaves them changed, while LOCAL_PORT keeps its old value.
            App.Config.KEEP_UDPFILE = cboKeepUdpFile.IsChecked.Value ? "1" : "0";
            App.Config.DEBUG_LEVEL = cbxDebugLevel.Text;
            App.Config.VOLUME = cbxVolume.Text;
            App.Config.BACKUP_LOG_DAYS = cbxBackupLog.Text;
            // "MP3" stores 1/1, "WAV" stores 0/1 and "WAV Stereo" stores 0/2 for CONVERT2MP3 and
            // WAV_CHANNELS.
            App.Config.CONVERT2MP3 = cbxSaveFileType.Text.Contains("WAV") ? "0" : "1";
            App.Config.WAV_CHANNELS = cbxSaveFileType.Text.Equals("WAV Stereo") ? "2" : "1";
            App.Config.CUSTOM_PATH = txtCustomPath.Text;
            
            App.Config.LocalIP = cbxLocalIP.Text;
            // The MAC is looked up for whichever IP text is in the combo box.
            App.Config.LocalMAC = App.ips.GetIPMac(cbxLocalIP.Text);
            App.Config.RemoteIP = txtAddress.Text;
            App.Config.CompanyName = txtCompany.Text;
            App.Config.OFFNET_INTERVAL = txtOffNetInterval.Text;
            int localPort = 0;

            // Non-numeric port text shows strRemd8, moves focus to the port box and stops the
            // save.
            try
            {
                localPort = System.Convert.ToInt32(txtLocalPort.Text);
            }
            catch
            {
                lblRem1.Visibility = System.Windows.Visibility.Visible;
                lblRem2.Visibility = System.Windows.Visibility.Hidden;
                lblRem1.Content = Application.Current.FindResource("strRemd8").ToString();
                txtLocalPort.Focus();
                return;
            }
            // Accepted ports are 1024 to 65535. For example, 80 or 70000 is rejected with the same
            // message as non-numeric text.
            if (localPort < 1024 || localPort > 65535)
            {
                lblRem1.Visibility = System.Windows.Visibility.Visible;
                lblRem2.Visibility = System.Windows.Visibility.Hidden;
                lblRem1.Content = Application.Current.FindResource("strRemd8").ToString();
                txtLocalPort.Focus();
                return;
            }
            // True means another process, not pbxrecord, holds this UDP port. This shows strRemd7
            // without moving focus.
            if (checkPort(localPort))
            {
                lblRem1.Visibility = System.Windows.Visibility.Visible;
                lblRem2.Visibility = System.Windows.Visibility.Hidden;
                lblRem1.Content = Application.Current.FindResource("strRemd7").ToString();
                return;
            }
           
                                   
            lblRem1.Visibility = System.Windows.Visibility.Hidden;
            lblRem2.Visibility = System.Windows.Visibility.Visible;

            // The new port text is compared with LOCAL_PORT before that value is overwritten
            // below; swapping the order would hide any port change.
            if (string.Compare(App.Config.LOCAL_PORT, txtLocalPort.Text) != 0)
                restart = true;
            if (string.Compare(localIP, App.Config.LocalIP) != 0)
                restart = true;
            if (restart)
                HttpRequest.Post(string.Format("{0}/pbxmgr/event?name=ipchange&origin_ip={1}&new_ip={2}", App.pbxMgrURL, localIP,App.Config.LocalIP), "");

            App.Config.LOCAL_PORT = txtLocalPort.Text;

            if (restart)
            {
                // The restart notice appears only when the port or IP changed.
                App.ShowMessage(Application.Current.FindResource("strRemd152").ToString());
            }
            // Every save that passes validation notifies the manager of the configuration change.
            App.window.SendToPbxMgr("event:configChange:pbxstart");
            this.Close();
          
        }

        private void cboAutoRun_Checked(object sender, RoutedEventArgs e)
        {
            // Sets AutoRun to "yes", the value the constructor tests. A failure to register
            // auto-run is only logged, so the config value changes anyway.
            App.Config.AutoRun = "yes";
            try
            {
                AutoRun.RunWhenStart(true, "pbxstart", System.Windows.Forms.Application.ExecutablePath);
            }
            catch (Exception ex)
            {
                App.log.Error("set autorun fail {0}", ex);
            }
        }

        private void cboAutoRun_Unchecked(object sender, RoutedEventArgs e)
        {
            // An empty AutoRun value reads as unchecked on the next open.
            App.Config.AutoRun = "";
            try
            {
                AutoRun.RunWhenStart(false, "pbxstart", System.Windows.Forms.Application.ExecutablePath);
            }
            catch (Exception ex)
            {
                App.log.Error("unset auto run fail {0}", ex);
            }
        }

        private void btnChdir_Click(object sender, RoutedEventArgs e)
        {
            // The picked folder only fills the text box; CUSTOM_PATH is stored when Save runs.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;
            string path = dialog.SelectedPath.Trim();
            txtCustomPath.Text = path;
        }

        private void btnOpendir_Click(object sender, RoutedEventArgs e)
        {
            // Opens the saved CUSTOM_PATH, not any unsaved text in the box.
            System.Diagnostics.Process.Start("explorer.exe ", App.Config.CUSTOM_PATH);
        }

        private bool checkPort(int port)
        {
            // Runs cmd with redirected input, sends "netstat -ano" and then "exit", and reads the
            // output to its end.
            var pc = new Process();
            pc.StartInfo.FileName = "cmd.exe";
            pc.StartInfo.UseShellExecute = false;
            pc.StartInfo.RedirectStandardInput = true;
            pc.StartInfo.RedirectStandardOutput = true;
            pc.StartInfo.RedirectStandardError = true;
            pc.StartInfo.CreateNoWindow = true;
            pc.Start();
            pc.StandardInput.WriteLine("netstat -ano");
            pc.StandardInput.WriteLine("exit");
            var regex = new Regex(@"\s+", RegexOptions.Compiled);
            string line = null;
            string pattern = ":" + Convert.ToString(port);
            while ((line = pc.StandardOutput.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("UDP", StringComparison.OrdinalIgnoreCase))
                {
                    line = regex.Replace(line, ",");
                    var arr = line.Split(',');
                    if (arr[1].EndsWith(pattern))
                    {
                        var pr = Process.GetProcessById(int.Parse(arr[3]));
                        // A port held only by pbxrecord counts as free. The first match owned by
                        // any other process returns true.
                        if (!pr.ProcessName.Equals("pbxrecord"))
                        {
                            App.log.Debug(string.Format("Using {0}:{1}", port, pr.ProcessName));
                            return true;
                        }

                    }
                }
            }
            return false;
        }

        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            // Kills every pbxrecord process, starts a new instance through Application.Restart,
            // then ends this process.
            foreach (var item in Process.GetProcessesByName("pbxrecord"))
            {
                item.Kill();
            }
            System.Windows.Forms.Application.Restart();
            Process.GetCurrentProcess().Kill();
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnCheckNew_Click(object sender, RoutedEventArgs e)
        {
            // Sets the manual-check flag, then runs App.window.UpdateTextRight on a background
            // thread so the window stays responsive; that thread does not keep the process alive
            // at exit.
            App.IsManCheckVer = true;
            Thread thUpdateRight = new Thread(App.window.UpdateTextRight);
            thUpdateRight.IsBackground = true;
            thUpdateRight.Start();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link's absolute URI to the system, which opens it with the default
            // handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void cboSaveTime_Checked(object sender, RoutedEventArgs e)
        {
            // The duration fields are only relevant when a limited retention period is chosen.
            txtSaveDays.Visibility = System.Windows.Visibility.Visible;
            cbxSaveType.Visibility = System.Windows.Visibility.Visible;

        }

        private void cboSavePermanent_Checked(object sender, RoutedEventArgs e)
        {
            txtSaveDays.Visibility = System.Windows.Visibility.Hidden;
            cbxSaveType.Visibility = System.Windows.Visibility.Hidden;
        }

        private void btnViewReccord_Click(object sender, RoutedEventArgs e)
        {
            // The chosen folder fills the import path used by btnImport_Click.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;
            string path = dialog.SelectedPath.Trim();
            txtimportPath.Text = path;
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // The device is checked before the path. Either one empty shows its message and keeps
            // the window open.
            if (string.IsNullOrEmpty(txtimportdevice.Text))
            {
                App.ShowMessage(Application.Current.FindResource("strRemd130").ToString());
                return;
            }
            else if (string.IsNullOrEmpty(txtimportPath.Text))
            {
                App.ShowMessage(Application.Current.FindResource("strRemd147").ToString());
                return;
            }
            // Device and path are escaped with Uri.EscapeDataString, so spaces and backslashes
            // survive in the query string.
            HttpRequest.Post(string.Format("{0}/pbxmgr/records?action=import&device={1}&path={2}", App.pbxMgrURL, Uri.EscapeDataString(txtimportdevice.Text), Uri.EscapeDataString(txtimportPath.Text)), "");
            App.ShowMessage(Application.Current.FindResource("strRemd150").ToString());
            this.Close();
        }

  

        private void TabItem_GotFocus(object sender, RoutedEventArgs e)
        {
            // Any reply other than "no" is treated as an import in progress, which disables the
            // import button and shows the status label.
            if (!HttpRequest.Get(string.Format("{0}/pbxmgr/records?action=import", App.pbxMgrURL)).Equals("no"))
            {
                lblimportstatus.Visibility = System.Windows.Visibility.Visible;
                btnImport.IsEnabled = false;
            }
            else
            {
                lblimportstatus.Visibility = System.Windows.Visibility.Hidden;
                btnImport.IsEnabled = true;
            }
        }

        private void cbxLocalIP_Loaded(object sender, RoutedEventArgs e)
        {
            // Rebuilds the list from App.ips.ipList and selects the entry equal to the saved
            // LocalIP. If no entry matches, nothing is selected.
            cbxLocalIP.Items.Clear();
            foreach (IPInfo item in App.ips.ipList)
            {
                ComboBoxItem newitem = new ComboBoxItem();
                newitem.Content = item.IP;
                cbxLocalIP.Items.Add(newitem);
                if (item.IP == App.Config.LocalIP)
                {
                    cbxLocalIP.SelectedItem = newitem;
                }
            }
        }

        private void btnLicImport_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;
            if (string.IsNullOrEmpty(dialog.FileName))
            {
                App.ShowMessage(Application.Current.FindResource("strYs59").ToString());
                return;
            }
            // Keeps the leading backslash. For example, "C:\lic\a.lic" gives "\a.lic", which is
            // then joined to StartupPath with another separator.
            string licFile = dialog.FileName.Substring(dialog.FileName.LastIndexOf("\\"));

            // Overwrites any license file of the same name in the startup folder.
            File.Copy(dialog.FileName, System.Windows.Forms.Application.StartupPath + "\\" + licFile,true);

            // After the copy, the manager is told to import the license, the license is reloaded
            // and the main window's license display is refreshed.
            HttpRequest.Post(string.Format("{0}/pbxmgr/licence?action=import", App.pbxMgrURL),"");
            App.ShowMessage(Application.Current.FindResource("strYs60").ToString());
            App.getLicense();
            App.window.show_license();
            

            this.Close();
        }

        
    }
}
