using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// The main window after login: the device, status, account and organization screens, the
    /// tray icon, the warnings from pbxmgr and pbxstart's keepalive.
    /// </summary>
    public partial class MainWindow : Window
    {
        private NotifyIconComponent notifyIcon;
        private DispatcherTimer aliveTimer;
        private bool exiting = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App.IsMainWindowOpen = true;
            // The dialogs take Application.Current.MainWindow as their owner; the login window
            // that held it is closed.
            Application.Current.MainWindow = this;
            lblVersion.Content = string.Format("{0} {1}", App.VERSION, App.vDate);
            int maxConn;
            int.TryParse(App.max_conn, out maxConn);
            // The connection bar shows the latest row of today's stat.
            int today = StatusDlg.ConvertDateTimeInt(DateTime.Today);
            REC_COUNT latest = REC_COUNT.GetStat(today, today + 86400).OrderBy(r => r.time).LastOrDefault();
            tabStatus.Content = new StatusDlg(new REC_COUNT { max_conn = maxConn, avg_conn = latest == null ? 0 : latest.avg_conn });
            UpdateDevices();
            show_license();

            notifyIcon = new NotifyIconComponent();
            notifyIcon.OnOpenMainView = (s, ev) => { Show(); WindowState = WindowState.Normal; Activate(); };
            notifyIcon.OnCloseApp = (s, ev) => ExitApp();
            notifyIcon.CheckNewVer = (s, ev) => { App.IsManCheckVer = true; StartCheckVersion(); };

            aliveTimer = new DispatcherTimer();
            aliveTimer.Interval = TimeSpan.FromSeconds(5);
            aliveTimer.Tick += (s, ev) =>
            {
                App.udpServ.SendUDPMessage(App.pbxServicePort, "");
                App.warn.RefreshShow();
            };
            aliveTimer.Start();

            App.IsCheckVerAuto = App.Config.AutoCheckNew.Equals("true");
            if (App.IsCheckVerAuto)
            {
                StartCheckVersion();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (exiting)
            {
                return;
            }
            new CloseDlg().ShowDialog();
            e.Cancel = true;
            if (App.closeMode == "Min")
            {
                Hide();
            }
            else if (App.closeMode == "Exit")
            {
                ExitApp();
            }
        }

        private void ExitApp()
        {
            exiting = true;
            if (notifyIcon != null)
            {
                notifyIcon.Dispose();
            }
            Application.Current.Shutdown();
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            new SettingDlg().ShowDialog();
        }

        /// <summary>
        /// Loads the devices from pbxmgr again and shows them.
        /// </summary>
        public void UpdateDevices()
        {
            DeviceManage.LoadDevices();
            App.realDevices = secMainDevice.realDevices();
            secMainDevice.lstViewSever.ItemsSource = App.realDevices;
        }

        /// <summary>
        /// Shows the application code to send for a licence while the licence check fails.
        /// </summary>
        public void show_license()
        {
            lblLicense.Content = App.checkLicense ? "" : string.Format("{0} {1}", FindResource("strYs52"), App.applicationCode);
        }

        /// <summary>
        /// Closing the login window without logging in stops the programs PbxService watches,
        /// then this one.
        /// </summary>
        public void LoginStopRun()
        {
            App.udpServ.SendUDPMessage(App.pbxServicePort, "stopRun");
            App.close_fspd();
            exiting = true;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Sends to pbxmgr's UDP port, learnt from PbxService's keepalive reply.
        /// </summary>
        public void SendToPbxMgr(string msg)
        {
            if (App.warn.keepAlive.MgrPort > 0)
            {
                App.udpServ.SendUDPMessage(App.warn.keepAlive.MgrPort, msg);
            }
        }

        private void StartCheckVersion()
        {
            Thread thread = new Thread(UpdateTextRight);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads the version on the first line of Update\version.txt; a newer one than this
        /// program opens CheckVerDlg, unless an automatic check was put off today.
        /// </summary>
        public void UpdateTextRight()
        {
            bool manual = App.IsManCheckVer;
            App.IsManCheckVer = false;
            string file = System.Windows.Forms.Application.StartupPath + "\\Update\\version.txt";
            Version current = new Version(App.VERSION);
            Version found = null;
            if (File.Exists(file))
            {
                Version.TryParse((File.ReadLines(file).FirstOrDefault() ?? "").Trim(), out found);
            }
            bool newer = found != null && found > current;
            bool putOff = !manual && App.Config.NewDate == DateTime.Now.ToString("yyyy-MM-dd");
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (newer && !putOff)
                {
                    new CheckVerDlg().ShowDialog();
                }
                else if (manual)
                {
                    App.ShowMessage(FindResource("strNoNewVersion").ToString());
                }
            }));
        }
    }
}
