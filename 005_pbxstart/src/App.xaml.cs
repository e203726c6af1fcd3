/*
 * Starts the WPF application: on startup it hooks global exception handlers, fixes the date
 * format, picks a string resource dictionary by UI culture, and announces itself over UDP to the
 * local service port. It then either polls a local HTTP endpoint for licence data until a reply
 * parses and opens the login window, or, in RMS mode, opens the main window directly.
 * Configuration, the UDP service, device collections and the parsed licence fields are static, so
 * other code reads them through App. Helpers kill named sibling processes, format exception
 * reports, show message dialogs, deep-copy objects by binary serialization, and serve shared
 * window buttons by walking up the visual tree to the owning window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string VERSION = "2.3.27";
        public const string vDate = "(2021-04-01)";
        public const string DBVER = "1.0.9";
        public static Log4netLog log = new Log4netLog("pbxstart");
        internal static bool IsMainWindowOpen = false;
        internal static string closeMode = "";
        internal static PbxConfig Config = new PbxConfig();
        internal static LocalIP ips = new LocalIP();
        internal static UDPService udpServ = new UDPService("pbxstart");
        internal static EventWarning warn = new EventWarning();
        internal static bool IsManCheckVer = false;
        internal static bool IsCheckVerAuto = false;
        internal static ObservableCollection<string> ViewDevices = new ObservableCollection<string>();
        /// <summary>
        /// Refers to the same collection object as DeviceManage.allDevices, so a change made
        /// through either name is seen through both.
        /// </summary>
        internal static ObservableCollection<Device> allDevices = DeviceManage.allDevices;
        internal static ObservableCollection<Device> realDevices = new ObservableCollection<Device>();
        internal static ObservableCollection<string> ClassOrganization = new ObservableCollection<string>();
        internal static bool loadDeviceSuccess = false;
        internal static int maintab = 1;
        public static LoginWindow LoginWindow;
        public static bool checkLicense = false;
        /// <summary>
        /// This and the three fields below are filled by getLicense from the fields of the licence
        /// reply.
        /// </summary>
        public static string applicationCode;
        public static string expireTime;
        public static DateTime nowTime;
        public static  string max_conn;
        /// <summary>
        /// Switches RMS mode on startup: the app name resource becomes "RMS", the autorun check
        /// uses the RMS entry, the licence poll and login window are skipped, and a crash shows no
        /// warning dialog.
        /// </summary>
        internal static bool RMS = false;
        internal static int pbxServicePort = 1310;
        /// <summary>
        /// Overwritten in App_Startup with the port from Config.LOCAL_PORT.
        /// </summary>
        internal static string pbxMgrURL = "http://127.0.0.1:1311";

        public static MainWindow window;


        public App()
        {
            // Subscribing here means App_Startup runs once the application raises Startup.
            this.Startup += new StartupEventHandler(App_Startup);
        }

        void App_Startup(object sender, StartupEventArgs e)
        {
            // Registered before anything else, so failures later in startup are logged.
            Current.DispatcherUnhandledException += (Current_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            log.Fatal(string.Format("version {0} {1}", VERSION, vDate));

            // Cloning gives a writable culture; changing the date pattern on a read-only culture
            // throws.
            Thread.CurrentThread.CurrentCulture = (CultureInfo) Thread.CurrentThread.CurrentCulture.Clone();
            // Applies only to the startup thread's culture; other threads keep their own.
            Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern = "yyyy/MM/dd";

            string cur_lang = CultureInfo.CurrentUICulture.Name;
            log.Debug(cur_lang);
            List<ResourceDictionary> dictList = new List<ResourceDictionary>();

            // Copied into a list because the merged collection itself is modified further down.
            foreach (ResourceDictionary d in Current.Resources.MergedDictionaries){
                dictList.Add(d);
            }

            ResourceDictionary resourceDict = null;

            // zh-CN selects the Chinese strings; en-US and every other culture, for example fr-FR,
            // fall back to the English strings.
            switch (cur_lang)
            {
                case "zh-CN":
                    // Dictionaries are matched by their exact Source string.
                    resourceDict = dictList.FirstOrDefault(d => d.Source.OriginalString.Equals("StringResource_ZH.xaml"));
                    break;
                case "en-US":
                    resourceDict = dictList.FirstOrDefault(d => d.Source.OriginalString.Equals("StringResource_EN.xaml"));
                    break;
                default:
                    resourceDict = dictList.FirstOrDefault(d => d.Source.OriginalString.Equals("StringResource_EN.xaml"));
                    break;
            }
            // If no dictionary matches, the merged dictionaries stay as they are.
            if (resourceDict != null)
            {
                if (RMS)
                {
                    // Remove first because Add throws when the key already exists.
                    resourceDict.Remove("strAppName");
                    resourceDict.Add("strAppName", "RMS");
                }
                // Moving the dictionary to the end of MergedDictionaries makes its keys win, since
                // later merged dictionaries take precedence on lookup.
                Current.Resources.MergedDictionaries.Remove(resourceDict);
                Current.Resources.MergedDictionaries.Add(resourceDict);
            }

            pbxMgrURL = string.Format("http://127.0.0.1:{0}", Config.LOCAL_PORT);
            HttpRequest.SetWarn(new LogDebug(log.DebugFormat));
            // RecordRequest shares the same local base URL.
            RecordRequest.pbxMgrURL = pbxMgrURL;

            udpServ.SetDebug(new LogDebug(log.DebugFormat));
            udpServ.SetWarn(new LogDebug(log.DebugFormat));
            udpServ.SetHandle(new UDPMessageHandler(warn.UDPMessageHandle));
            udpServ.StartService(true);
            // Blocks startup, checking every 100 ms, until the UDP service reports running, so the
            // message below is sent only after it can be.
            while (!udpServ.Running())
            {
                Thread.Sleep(100);
            }
            // Sent to port 1310 to announce that this program has started.
            udpServ.SendUDPMessage(pbxServicePort, "startRun");

            ips.GetAllIPs();

            log.DebugFormat("{2} IP:{0}, MAC:{1}", Config.LocalIP, Config.LocalMAC, RMS ? "RMS" : "pbxstart");
            // AutoRun is stored as "yes" or as an empty string.
            if (RMS)
                Config.AutoRun = AutoRun.IsAutoRun("RMS", System.Windows.Forms.Application.ExecutablePath) ? "yes" : "";
            else
                Config.AutoRun = AutoRun.IsAutoRun("pbxstart", System.Windows.Forms.Application.ExecutablePath) ? "yes" : "";

            // Uses the localized app name, which in RMS mode is already the overridden value.
            Utils.SingleProcess.Singling(new string[] { Current.FindResource("strAppName").ToString() });

            if (!RMS)
            {
                try
                {
                    // Retries every 500 ms on the UI thread until a reply is non-empty and has at
                    // least four fields.
                    while (!getLicense())
                    {
                        Thread.Sleep(500);
                        log.Debug(" Try to get a license checked result ......");
                    }

                    if (checkLicense)
                    {
                        LoginWindow = new LoginWindow(applicationCode);
                        LoginWindow.Show();
                    }
                    else
                    {
                        LoginWindow = new LoginWindow(applicationCode);
                        LoginWindow.Show();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("LoginWindow show error:{0}", ex.Message);
                }
            }
            else
            {
                window = new MainWindow();
                window.Show();
            }

            
        }

        // 2019/5/28 getLicense
        public static bool getLicense() {
            // A reply is expected as four '&'-separated fields; for example "1&ABC&X&10" sets
            // checkLicense true, applicationCode "ABC", expireTime "X" and max_conn "10". Extra
            // fields are ignored.
            string resp = HttpRequest.Get(string.Format("{0}/pbxmgr/licence", pbxMgrURL));
            log.Debug("from pbxmgr get license resp :{0}", resp);
            if (string.IsNullOrEmpty(resp))
            {
                log.Error("from pbxmgr get license Null");
                return false;
            }
            try
            {
                // With fewer than four fields the indexing throws, the catch returns false, and
                // fields assigned before the throw keep their new values.
                string[] result = resp.Split('&');
                if (result[0] == "1")
                {
                    checkLicense = true;
                }
                else
                {
                    checkLicense = false;
                }
                applicationCode = result[1];
                expireTime = result[2];
                max_conn = result[3];


                // Records the local time at which the reply was parsed.
                nowTime = DateTime.Now.AddDays(0);

                return true;
            }
            catch(Exception ex)
            {
                log.Error("from pbxmgr get license fail :{0}", ex.Message);
                return false;
            }
        }

        public static void close_fspd()
        {
            // Process.ToString yields "System.Diagnostics.Process (name)", so this matches the
            // exact, case-sensitive process name and kills every matching instance.
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ToString() == "System.Diagnostics.Process (fspd)")
                {
                    p.Kill();
                }
            }
        }

        public static void close_pbxstart()
        {
            foreach (Process p in Process.GetProcesses())
            {
                    // Matches any process named pbxstart, including this one when it runs under
                    // that name.
                    if (p.ToString() == "System.Diagnostics.Process (pbxstart)")
                {
                    p.Kill();
                }
            }
        }


        //bug628
        public static void close_pbxmgrAndpbxrecord()
        {
            foreach (Process p in Process.GetProcesses())
            {

                // 2018/6/14
                // 2019/05/24 PbxService
                string pn = p.ToString();
                // Kills every instance of any of the three named processes.
                if (pn == "System.Diagnostics.Process (pbxrecord)" 
                    || pn == "System.Diagnostics.Process (pbxmgr)"
                    || pn == "System.Diagnostics.Process (PbxService)")
                {
                    p.Kill();
                }
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; then the cast gives null and the report
            // falls back to the event args' text.
            string str = GetExceptionMsg(e.ExceptionObject as Exception, e.ToString());
            log.Error(str);
            if (!RMS)
            {
                // The exception may come from any thread; the warning is shown on the UI thread.
                Dispatcher.Invoke(new Action(() => ShowWarning(Application.Current.FindResource("strErr5").ToString())));
            }

            // Restart launches a new instance; killing the current process then ends this one
            // without waiting for normal shutdown.
            System.Windows.Forms.Application.Restart();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Handles exceptions raised on the UI dispatcher: shows an error box, logs the report, and
        /// marks it handled so the application keeps running.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
          MessageBox.Show(Application.Current.FindResource("strErr4").ToString()+"\n", Application.Current.FindResource("strErr1").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            string str = GetExceptionMsg(e.Exception, e.ToString());
            log.Error(str);

            e.Handled = true;
        }

        /// <summary>
        /// Builds a report with a timestamp line, then either the exception's type, message and
        /// stack trace, or the fallback text when ex is null.
        /// </summary>
        private static string GetExceptionMsg(Exception ex, string backStr)
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("【出现时间】：" + DateTime.Now.ToString());
            if (ex != null)
            {
                str.AppendLine("【异常类型】：" + ex.GetType().Name);
                str.AppendLine("【异常信息】：" + ex.Message);
                str.AppendLine("【堆栈调用】：" + ex.StackTrace);
            }
            else
            {
                str.AppendLine("【未处理异常】：" + backStr);
            }
            return str.ToString();
        }

        #region Message & DIalogs
        /// <summary>
        /// Shows a modal warning titled with the strError resource; the caller waits until it is
        /// closed.
        /// </summary>
        public static void ShowWarning(string msg)
        {
            MessageDlg dlg = new MessageDlg(MessageBoxImage.Warning, MessageBoxButton.OK);
            dlg.Message = msg;
            dlg.Title = Application.Current.FindResource("strError").ToString();
            dlg.ShowDialog();
        }
        /// <summary>
        /// Same as ShowWarning with an information icon and no title set.
        /// </summary>
        public static void ShowMessage(string msg)
        {
            MessageDlg dlg = new MessageDlg(MessageBoxImage.Information, MessageBoxButton.OK);
            dlg.Message = msg;
            dlg.ShowDialog();
        }
        #endregion Messages & DIalogs

        #region functions

        /// <summary>
        /// 制作对象的深层副本
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="RealObject"></param>
        /// <returns></returns>
        public static T Copy<T>(T RealObject)
        {
            // Every object reachable from RealObject must be serializable or Serialize throws; the
            // stream is rewound so Deserialize reads from its start.
            using (Stream objectStream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(objectStream, RealObject);
                objectStream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(objectStream);
            }
        }
        #endregion functions



        /// <summary>
        /// Walks visual parents upward until it reaches a Window and returns it.
        /// </summary>
        private Window FindWindow(DependencyObject ctl)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(ctl);
            while (!(parent is Window))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as Window;
        }
        /// <summary>
        /// Resolves the window from the sender, so one handler serves any window whose visual tree
        /// holds the button.
        /// </summary>
        private void btnMinDlg_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            Window wind = FindWindow(btn);
            wind.WindowState = WindowState.Minimized;


        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            Window wind = FindWindow(btn);
            wind.Close();
        }

        private void LayoutRoot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove is called only while the left button is down, which DragMove requires.
                FindWindow((DependencyObject)sender).DragMove();
            }
        }

        private void btnClosePopup_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
