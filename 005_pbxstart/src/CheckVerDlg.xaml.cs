/*
 * A window that shows update notes read from Update\version.txt under the application's startup
 * folder and offers three choices. Updating now launches Update.exe, kills every process named
 * pbxrecord and shuts down the whole application. Updating later stores today's date in
 * App.Config.NewDate. The close button only closes this window.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Effects;
using pbxcommon;

namespace pbxstart
{
    public partial class CheckVerDlg : Window
    {
        public CheckVerDlg()
        {
            this.InitializeComponent();
            // If the file is missing, the text box keeps whatever content the XAML gives it. The
            // file is decoded as GB2312, not as the default encoding.
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\Update\\version.txt"))
            {               
                FileStream fs = new FileStream(System.Windows.Forms.Application.StartupPath + "\\Update\\version.txt", FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs, Encoding.GetEncoding("gb2312"));
                textBox1.Text = sr.ReadToEnd();
                sr.Close();
                fs.Close();
            }
        }
        
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnUpdataNow_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\Update.exe");
            // Update.exe is started first. Then every running process named pbxrecord is ended,
            // and the whole application is shut down, not just this window.
            System.Diagnostics.Process[] myLocalProcessById = System.Diagnostics.Process.GetProcessesByName("pbxrecord");
            foreach (System.Diagnostics.Process myLocalProcess in myLocalProcessById)
            {
                myLocalProcess.Kill();
            }  
            System.Windows.Application.Current.Shutdown();
            this.Close();
        }
        private void btnUpdataLater_Click(object sender, RoutedEventArgs e)
        {
            App.Config.NewDate = DateTime.Now.ToString("yyyy-MM-dd");
            this.Close();
        }
    }
}
