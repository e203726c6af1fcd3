/*
 * Runs the login window. Its constructor shows a license prompt when App.checkLicense is false and
 * starts two background threads: one launches fspd.exe from the custom path, and one polls every
 * five seconds for license expiry. A successful login posts the credentials to the pbxmgr login
 * endpoint, clears isExistProgram, closes this window and shows a new MainWindow. Window_Closed
 * reads isExistProgram; while it is true, closing creates a MainWindow only to call LoginStopRun
 * on it.
 */
using System;
using System.Threading;
using System.Windows;
using System.IO;
using pbxcommon;
using System.Windows.Input;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Diagnostics;
namespace pbxstart
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Static, so the value outlives this window; a successful login sets it false, and
        /// Window_Closed uses it to tell that close apart from other closes.
        /// </summary>
        private static bool isExistProgram = true;
        private IntPtr win;
        
        /// <summary>
        /// The fspd.exe process started by startFSPDThread, held in a static field rather than per
        /// window.
        /// </summary>
        private static Process process;
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();           // 获取句柄
        [DllImport("user32.dll")]
        private static extern Int32 ShowWindow(IntPtr hwnd, Int32 nCmdShow);

        public LoginWindow(string tmpExpire = null)
        {
           
            InitializeComponent();
            
            App.log.Debug("Code:{0}", tmpExpire);
            // The text box shows tmpExpire as given, including null when no argument is passed.
            txtLicense.Text = tmpExpire;
            if (!App.checkLicense)
            {
                txtLicenseInfo.Text = Application.Current.FindResource("strYs52").ToString();
                txtLicense.Visibility = Visibility.Visible;
                lableLicense.Visibility = Visibility.Visible;
            }
            try
            {
                // Both threads are background threads, so they do not keep the process running
                // once the foreground threads have ended.
                Thread thread = new Thread(startFSPDThread);
                
                thread.IsBackground = true;
                thread.Start();

                Thread thread1 = new Thread(startCheckeExpire);

                thread1.IsBackground = true;
                thread1.Start();
            }
            catch (Exception ex)
            {
                App.log.Error("FSP or License error :{0}", ex.Message);

            }
        }
        /// <summary>
        /// Returns at once for an empty or "permanent" expiry; otherwise the value must be text
        /// that Convert.ToDateTime can parse.
        /// </summary>
        private void startCheckeExpire()
        {
            if (String.IsNullOrEmpty(App.expireTime))
            {
                App.log.Debug("App.expireTime is null");
                return;
            }
            if (App.expireTime == "permanent") {
                App.log.Debug("App.expireTime is permanent");
                return;
            }
            DateTime expiredateTime = Convert.ToDateTime(App.expireTime);
            try
            {
                // If App.nowTime is already at or past the expiry, the loop never runs and nothing
                // changes. Otherwise the current clock is compared every five seconds.
                while (App.nowTime.CompareTo(expiredateTime) < 0)
                {
                    DateTime DD = DateTime.Now.AddDays(0);
                    // Once the current clock passes the expiry, the connection limit drops to "0",
                    // the license prompt appears once and the loop breaks.
                    if (DD.CompareTo(expiredateTime) > 0)
                    {
                        App.log.Error("License date Checke error :{0}", App.expireTime);
                        if (App.window == null) {
                            // Invoke blocks this thread until the UI change finishes. Before a
                            // main window exists, the prompt is shown on this login window;
                            // afterwards MainWindow.show_license handles it.
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                App.log.Debug("处于登录界面时");
                                App.Config.MAX_CONN = "0";
                                txtLicenseInfo.Text = Application.Current.FindResource("strYs52").ToString();
                                txtLicense.Visibility = Visibility.Visible;
                                lableLicense.Visibility = Visibility.Visible;
                            }));
                        } else {
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                App.log.Debug("处于登录界面时");
                                App.Config.MAX_CONN = "0";
                                App.window.show_license();
                            }));
                        }
                        break;
                    }
                    Thread.Sleep(5000);
                }
            }catch(Exception ex)
            {
                App.log.Debug("出错了:{0}", ex.Message);
            }
        }
        private void startFSPDThread()
        {
            // fspd.exe must be in App.Config.CUSTOM_PATH; it starts with no shell and no window,
            // and a missing file or failed start is only logged.
            string cmdpath = Path.Combine(App.Config.CUSTOM_PATH, "fspd.exe");
            if (File.Exists(cmdpath))
            {
                try
                {
                    process = new Process();
                    process.StartInfo.FileName = cmdpath;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                }
                catch (Exception ex)
                {
                    App.log.Error("fspd.exe start error :{0}", ex.Message);
                }
            }
            else
            {
                App.log.Error("Missing fspd.exe ");
            }
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            string username = txtAccountName.Text;
            string password = txtPassowrd.Password;
            // Empty fields and any user name other than "admin" are rejected here, before a
            // request is sent.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                txtInfo.Text = Application.Current.FindResource("strYs33").ToString();// "账户或密码为空";
                return;
            }
            if (username != "admin")
            {
                txtInfo.Text = Application.Current.FindResource("strYs51").ToString();
                return;
            }

            string url = string.Format("{0}/pbxmgr/login", App.pbxMgrURL);
            // Both values are percent-escaped, so characters such as & or = in the password cannot
            // split the form body into extra fields.
            string args = string.Format("userAccount={0}&userPassword={1}", Uri.EscapeDataString(username), Uri.EscapeDataString(password));
            string result = HttpRequest.Post(url, args);
            App.log.Debug(result);
            // Only the exact reply "ok" counts as success; any other text, including an empty
            // reply, shows the wrong-credentials message.
            if (result == "ok")
            {
                // Cleared before Close so that Window_Closed skips LoginStopRun for this close.
                isExistProgram = false;
                Close();
                App.window = new MainWindow();
                App.window.Show();
            }
            else
            {

                txtInfo.Text = Application.Current.FindResource("strYs32").ToString();// "账户或密码错误";
            }
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            App.log.Debug("Window_Closed");
            
            // True unless a login succeeded, so closing through the close button or through the
            // window frame both reach LoginStopRun.
            if(isExistProgram)
            {
                App.window = new MainWindow();
                App.window.LoginStopRun();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set again before closing because the field is static, so Window_Closed takes the
                // LoginStopRun path.
                isExistProgram = true;
                Close();
            }
            catch (Exception ee)
            {
                App.log.Debug("test btnClose_Click :{0}", ee.Message);
            }
        }

        private void btnMinDlg_Click(object sender, RoutedEventArgs e)
        {
            // When MinimizetoTray equals "true" after trimming (case-sensitive), the foreground
            // window is hidden with ShowWindow command 0 instead of being minimised.
            if (App.Config.MinimizetoTray.Trim().Equals("true"))
            {
                win = GetForegroundWindow();                       // 获取本窗口句柄
                ShowWindow(win, 0);
            }
            else
            {
                this.WindowState = WindowState.Minimized;
            }
            
        }
    }
}
