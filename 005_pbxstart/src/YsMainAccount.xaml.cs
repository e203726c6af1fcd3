using System;
using System.Windows;
using System.Windows.Controls;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// Account editor shown inside the account list: a new account when the record is null, else
    /// the account of the record "name,password,ext;ext".
    /// </summary>
    public partial class YsMainAccount : UserControl
    {
        private readonly string oldUserName;

        public YsMainAccount(string record)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(record))
            {
                string[] fields = record.Split(',');
                oldUserName = fields[0];
                txtUserName.Text = fields[0];
                txtPassword.Text = fields[1];
                txtExtAccount.Text = fields[2];
            }
        }

        private void btnSelectExt_Click(object sender, RoutedEventArgs e)
        {
            new YsConfigExtAccountClass(txtExtAccount.Text, new MyDelegate(ext => txtExtAccount.Text = ext)).ShowDialog();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtUserName.Text) || string.IsNullOrEmpty(txtPassword.Text))
            {
                txtInfo.Text = Application.Current.FindResource("strYs33").ToString();
                return;
            }
            string action = oldUserName == null ? "add" : "update";
            string parameter = string.Format("userName={0}&userPassword={1}&extAccountManage={2}&oldUserName={3}",
                Uri.EscapeDataString(txtUserName.Text), Uri.EscapeDataString(txtPassword.Text), Uri.EscapeDataString(txtExtAccount.Text), Uri.EscapeDataString(oldUserName ?? ""));
            string resp = HttpRequest.Post(string.Format("{0}/pbxmgr/user?action={1}", App.pbxMgrURL, action), parameter);
            if (resp == "ok")
            {
                btnReturn_Click(sender, e);
                return;
            }
            txtInfo.Text = Application.Current.FindResource("strYs34").ToString();
        }

        private void btnReturn_Click(object sender, RoutedEventArgs e)
        {
            this.Content = new YsAccountManageMain();
        }
    }
}
