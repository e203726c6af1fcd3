using System;
using System.Windows;
using System.Windows.Controls;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// The groups of the company with their number of persons; a group opens its person list in
    /// place.
    /// </summary>
    public partial class YsMainOrganization : UserControl
    {
        public YsMainOrganization()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lblCompany.Content = App.Config.CompanyName;
            initList();
        }

        private void initList()
        {
            lstViewSever.Items.Clear();
            // The reply is "class,class=count,count", the two lists matched by position.
            string resp = HttpRequest.Get(string.Format("{0}/pbxmgr/organization", App.pbxMgrURL));
            string[] parts = resp.Split('=');
            if (parts.Length != 2)
            {
                return;
            }
            string[] classes = parts[0].Split(',');
            string[] counts = parts[1].Split(',');
            for (int i = 0; i < classes.Length && i < counts.Length; i++)
            {
                lstViewSever.Items.Add(new { ClassInfo = classes[i], ClassSum = counts[i] });
            }
        }

        private void btnAddClass_Click(object sender, RoutedEventArgs e)
        {
            YsConfigOrganization.classNameInfo = "";
            ShowClassDialog();
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            YsConfigOrganization.classNameInfo = Convert.ToString((sender as Button).CommandParameter);
            ShowClassDialog();
        }

        private void ShowClassDialog()
        {
            YsConfigOrganization dialog = new YsConfigOrganization();
            dialog.ChangeClassListEvent += initList;
            dialog.ShowDialog();
            YsConfigOrganization.classNameInfo = "";
        }

        private void btnEnter_Click(object sender, RoutedEventArgs e)
        {
            mainOrganization.Content = new YsPersonOrganization(Convert.ToString((sender as Button).CommandParameter));
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            string className = Convert.ToString((sender as Button).CommandParameter);
            string resp = HttpRequest.Post(string.Format("{0}/pbxmgr/organization?action=delete", App.pbxMgrURL), string.Format("className={0}", Uri.EscapeDataString(className)));
            if (resp == "ok")
            {
                initList();
            }
        }
    }
}
