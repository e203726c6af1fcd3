/*
 * A dialog, centred on the application's main window and draggable with the left mouse button,
 * asks how closing should behave and records the answer in App.closeMode. OK sets it to "Min" when
 * RadioButtonMode1 is checked and to "Exit" otherwise, and calls App.close_fspd for "Exit" before
 * closing. The close button sets it to an empty string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pbxcommon;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;
using System.Windows.Threading;

namespace pbxstart
{
    public partial class CloseDlg : Window
    {
        public CloseDlg()
        {
            this.InitializeComponent();
            this.Owner = System.Windows.Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Loaded += new RoutedEventHandler(Dlg_Loaded);
            this.MouseDown +=new MouseButtonEventHandler(CloseDlg_MouseDown);
        }

        void CloseDlg_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void Dlg_Loaded(object sender, RoutedEventArgs e)
        {
            // The window style is set to None only once the window has loaded, which removes the
            // title bar, so moving the dialog relies on the MouseDown handler.
            this.WindowStyle = WindowStyle.None;
            this.DataContext = this;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            App.closeMode = "";
            this.Close();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and reading .Value throws if the radio button's state
            // is null.
            App.closeMode = RadioButtonMode1.IsChecked.Value ? "Min" : "Exit";

            if (App.closeMode == "Exit")
            {
                App.close_fspd();
            }

            this.Close();
        }
    }
}
