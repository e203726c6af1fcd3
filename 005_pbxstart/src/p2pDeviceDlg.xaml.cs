using System.Windows;
using System.Windows.Input;
using pbxstart.Utils;

namespace pbxstart
{
    /// <summary>
    /// Settings of a P2P device (dectype 2): name, storage name, download interval and FSP
    /// password, saved through pbxmgr.
    /// </summary>
    public partial class p2pDeviceDlg : Window
    {
        private readonly Device device;

        public p2pDeviceDlg(Device device)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.device = device;
            txtDeviceid.Text = device.Deviceid;
            txtServerName.Text = device.ServerName;
            txtSavePath.Text = device.SavePath;
            txtTimeSpan.Text = device.Timespan.ToString();
            txtFsppassword.Text = device.Fsppassword;
        }

        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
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
            int time;
            if (!int.TryParse(txtTimeSpan.Text, out time))
            {
                new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.OK) { Message = Application.Current.FindResource("strRemd134").ToString(), Owner = this }.ShowDialog();
                return;
            }
            device.ServerName = txtServerName.Text;
            device.SavePath = txtSavePath.Text;
            device.Timespan = time;
            device.Fsppassword = txtFsppassword.Text;
            DeviceManage.ModifyDevice(device);
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
