/*
 * A modal message box whose icon and buttons come from the MessageBoxImage and MessageBoxButton
 * passed to its constructor. The constructor stores both values and hides all three icons. The
 * Loaded handler then shows one icon and either the OK button or the yes/no panel, so both
 * properties can still be changed between construction and showing. Each button sets DialogResult
 * and closes the window: ShowDialog returns true for OK and Yes and false for No and the close
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace pbxstart
{
    public partial class MessageDlg : Window
    {
        public MessageDlg(MessageBoxImage messageBoxImage, MessageBoxButton messageBoxButton)
        {
            InitializeComponent();
            this.Title = Application.Current.FindResource("strRemd").ToString();
            // The dialog is owned by the application's main window, and the startup location below
            // centres it on that window.
            this.Owner = Application.Current.MainWindow;

            this.DataContext = this;
            imgWarning.Visibility = Visibility.Collapsed;
            imgInfo.Visibility = Visibility.Collapsed;
            imgQuestion.Visibility = Visibility.Collapsed;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Loaded += MessageDlg_Loaded;
            this.MessageBoxButton = messageBoxButton;
            this.MessageBoxImage = messageBoxImage;
            this.MouseDown += new MouseButtonEventHandler(MessageDlg_MouseDown);
        }

        /// <summary>
        /// Pressing the left button anywhere on the window drags it, because Loaded sets the window
        /// style to None.
        /// </summary>
        void MessageDlg_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
        public MessageBoxButton MessageBoxButton
        {
            get;
            set;
        }
        public MessageBoxImage MessageBoxImage
        {
            get;
            set;
        }
        void MessageDlg_Loaded(object sender, RoutedEventArgs e)
        {
            // Question and Exclamation get their own icons; any other value, including Asterisk or
            // None, shows the information icon.
            if (this.MessageBoxImage == MessageBoxImage.Question)
            {
                imgQuestion.Visibility = Visibility.Visible;
            }
            else if (this.MessageBoxImage == MessageBoxImage.Exclamation)
            {
                imgWarning.Visibility = Visibility.Visible;
            }
            else
            {
                imgInfo.Visibility = Visibility.Visible;
            }

            // Only OK shows the single button; OKCancel, YesNo and YesNoCancel all get the yes/no
            // panel.
            if (this.MessageBoxButton == MessageBoxButton.OK)
            {
                btnOK.Visibility = Visibility.Visible;
                panelYesNo.Visibility = Visibility.Collapsed;
            }
            else
            {
                panelYesNo.Visibility = Visibility.Visible;
                btnOK.Visibility = Visibility.Collapsed;
            }
            this.WindowStyle = WindowStyle.None;
            this.DataContext = this;
        }


       
        public string Message
        {
            get;
            set;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
