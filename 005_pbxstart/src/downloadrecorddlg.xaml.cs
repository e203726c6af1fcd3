/*
 * Dialog opened for one device, given by its 1-based number and centered over the main window.
 * Download looks up that device in App.allDevices. Only for type 2 does it post the device's
 * DeviceInfo XML to the download_records action, adding a date when that option is chosen. Both
 * buttons close the dialog. The two checkbox handlers hide or show the date box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// downloadRecordDlg.xaml 的交互逻辑
    /// </summary>
    public partial class downloadRecordDlg : Window
    {
        private int DeviceNum;
        public downloadRecordDlg(int num)
        {
            InitializeComponent();

            //设置父窗体
            this.Owner = Application.Current.MainWindow;
            //设置此窗体在父窗体中间显示 
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            DeviceNum = num;
            cboContinueDownload.IsChecked = true;
            
    
            App.log.DebugFormat("will download for {0} ?", DeviceNum);
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {

            // The number is 1-based; ElementAtOrDefault returns null when out of range, so 0
            // (index -1) or a number past the end sends nothing.
            Device device = App.allDevices.ElementAtOrDefault<Device>(DeviceNum - 1);
            if (device != null)
            {
                // Devices of any other type send no request, and the dialog still closes.
                if (device.dectype == 2)
                {
                    string str = "";
                    DeviceInfo deviceInfo = device.GetDeviceInfo();
                    // The date is used only when its option is checked and the box is non-empty.
                    // The text is appended to the query exactly as typed.
                    if (cboDownloadDate.IsChecked == true && txtDownloadDate.Text != "")
                    {
                        str = "&date=" + txtDownloadDate.Text;
                    }
                    string result = pbxcommon.HttpRequest.Post(string.Format("{0}/pbxmgr/device?action=download_records{1}", App.pbxMgrURL, str), deviceInfo.GetXMLString());
                    App.log.DebugFormat("request download records {0}", result);
                }
            	
            }
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CboContinueDownload_Checked(object sender, RoutedEventArgs e)
        {
            txtDownloadDate.Visibility = Visibility.Collapsed;
        }

        private void CboDownloadDate_Checked(object sender, RoutedEventArgs e)
        {
            txtDownloadDate.Visibility = Visibility.Visible;
        }
    }
}
