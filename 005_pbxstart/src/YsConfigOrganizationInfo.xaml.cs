using System;
using System.Windows;
using System.Windows.Input;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// Adds a person to the group className, or edits the person whose fields the caller set in
    /// the static members (personName not empty).
    /// </summary>
    public partial class YsConfigOrganizationInfo : Window
    {
        public static string className = "";
        public static string extAccount = "";
        public static string personName = "";
        public static string personPhone = "";
        public static string personRemark = "";
        public static string personPosition = "";

        public event ChangeClassListHandler ChangePersonListEvent;

        public YsConfigOrganizationInfo()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtPersonName.Text = personName;
            txtExtAccount.Text = extAccount;
            txtPosition.Text = personPosition;
            txtPhone.Text = personPhone;
            txtRemark.Text = personRemark;
        }

        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnKeep_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtPersonName.Text))
            {
                txtInfo.Text = Application.Current.FindResource("strYs61").ToString();
                return;
            }
            string action = string.IsNullOrEmpty(personName) ? "add" : "update";
            string parameter = string.Format("extAccount={0}&personName={1}&personPhone={2}&personRemark={3}&className={4}&personPosition={5}&oldPersonName={6}",
                Uri.EscapeDataString(txtExtAccount.Text), Uri.EscapeDataString(txtPersonName.Text), Uri.EscapeDataString(txtPhone.Text), Uri.EscapeDataString(txtRemark.Text),
                Uri.EscapeDataString(className ?? ""), Uri.EscapeDataString(txtPosition.Text), Uri.EscapeDataString(personName ?? ""));
            string resp = HttpRequest.Post(string.Format("{0}/pbxmgr/person?action={1}", App.pbxMgrURL, action), parameter);
            if (resp != "ok")
            {
                txtInfo.Text = Application.Current.FindResource("strYs34").ToString();
                return;
            }
            if (ChangePersonListEvent != null)
            {
                ChangePersonListEvent();
            }
            btnCancel_Click(sender, e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            extAccount = personName = personPhone = personRemark = personPosition = "";
            this.DialogResult = false;
            this.Close();
        }
    }
}
