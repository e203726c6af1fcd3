/*
 * Shows the saved devices that have a server address and routes each row's buttons. Each button's
 * CommandParameter is a 1-based position in App.allDevices. Add, delete and settings refresh
 * through App.window.UpdateDevices afterwards, and the dectype stored by SecConfigDevice decides
 * which dialog a row opens.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace pbxstart
{
    /// <summary>
    /// SecMainDevice.xaml 的交互逻辑
    /// </summary>
    public partial class SecMainDevice : UserControl
    {
        public SecMainDevice()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every Loaded event, so the bound list reflects App.allDevices at that
            // moment.
            App.realDevices = realDevices();
            lstViewSever.ItemsSource = App.realDevices;
        }

        public ObservableCollection<Device> realDevices()
        {
            ObservableCollection<Device> ret = new ObservableCollection<Device>();
            foreach (var server in App.allDevices)
            {
                App.log.Info(server.ServerAddress);
                // Devices with an empty or null ServerAddress are left out of the list, and each
                // address is logged as it is checked.
                if (!string.IsNullOrEmpty(server.ServerAddress))
                {
                    ret.Add(server);
                }
            }
            return ret;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // An empty or loopback LocalIP is refused, because SecConfigDevice fills its recording
            // server from LocalIP.
            if (string.IsNullOrEmpty(App.Config.LocalIP)||App.Config.LocalIP=="127.0.0.1")
            {
                App.ShowMessage(Application.Current.FindResource("strRemd151").ToString());
                return;
            }
            SecConfigDevice configRecordServer = new SecConfigDevice();
            configRecordServer.ShowDialog();
            App.window.UpdateDevices();
        }

        private void btnp2pGet_Click(object sender, RoutedEventArgs e)
        {
            int index = Convert.ToInt32((sender as System.Windows.Controls.Button).CommandParameter);
            // The parameter is 1-based, so 1 selects the first device. A position out of range
            // yields null, and the method returns.
            var device = App.allDevices.ElementAtOrDefault(index - 1);
            // Downloading is offered only for dectype 2, the value SecConfigDevice stores for
            // non-remote devices.
            if (device == null || device.dectype!=2)
            {
                return;
            }
            downloadRecordDlg downloadRecordDlg = new downloadRecordDlg(index);
            downloadRecordDlg.ShowDialog();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!new MessageDlg(MessageBoxImage.Asterisk, MessageBoxButton.YesNo)
            {
                Message = Application.Current.FindResource("strRemd47").ToString()
            }.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            int index = Convert.ToInt32((sender as System.Windows.Controls.Button).CommandParameter);
            // The device is removed only after the user confirms, using the same 1-based lookup as
            // the other buttons.
            DeviceManage.DeleteDevice(App.allDevices.ElementAtOrDefault(index - 1));
            App.window.UpdateDevices();
        }

        private void btnServSettings_Click(object sender, RoutedEventArgs e)
        {
            int index = Convert.ToInt32((sender as System.Windows.Controls.Button).CommandParameter);
            var device = App.allDevices.ElementAtOrDefault(index - 1);
            if (device != null)
            {
                // Remote devices (dectype 1 or 3) open ConfigDeviceDlg. Any other dectype opens
                // p2pDeviceDlg.
                if (device.dectype == 1 || device.dectype == 3)
                {
                    ConfigDeviceDlg configDeviceDlg = new ConfigDeviceDlg(device);
                    configDeviceDlg.ShowDialog();
                }
                else
                {
                    p2pDeviceDlg p2pDeviceDlg = new p2pDeviceDlg(device);
                    p2pDeviceDlg.ShowDialog();
                }
                App.window.UpdateDevices();
            }
        }
    }
}
