/*
 * Shows the people of one department in a list, loads them over HTTP from the PBX manager's person
 * endpoint, and lets the user add, edit or delete them. Each load clears and refills both the
 * shared personInfos list and the list view, so the two stay in step. The edit handler looks
 * people up by name in personInfos. Add and edit open a YsConfigOrganizationInfo dialog, pass data
 * through its static fields, and reload the list when the dialog raises ChangePersonListEvent.
 * Delete posts the person's name and reloads the list on an "ok" reply.
 */
using pbxcommon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace pbxstart
{
    /// <summary>
    /// YsPersonOrganization.xaml 的交互逻辑
    /// </summary>
    public partial class YsPersonOrganization : UserControl
    {
        /// <summary>
        /// Holds one person record parsed from the server reply; the list view items carry these
        /// objects.
        /// </summary>
        public class PersonInfo
        {
            public PersonInfo(string name, string extaccount, string position, string phone, string remark)
            {
                this.personName = name;
                this.personExtAccount = extaccount;
                this.personposition = position;
                this.personphone = phone;
                this.personremark = remark;
            }

            public string personName { get; set; }
            public string personExtAccount { get; set; }
            public string personposition { get; set; }
            public string personphone { get; set; }
            public string personremark { get; set; }
        }

        /// <summary>
        /// This list is static, so every instance of this control shares it, and initList clears it
        /// before each load.
        /// </summary>
        public static List<PersonInfo> personInfos = new List<PersonInfo>();
        private YsMainOrganization YsMainOrganization;
        public string ClassName = "";
        /// <summary>
        /// This is a field initializer, so it reads the company name once, when the control is
        /// created.
        /// </summary>
        public string companyName = App.Config.CompanyName;

        public YsPersonOrganization(string className)
        {
            InitializeComponent();
            ClassName = className;
            var t = new WinData();
            // The company comes first and the department second, so company "HQ" with department
            // "Sales" gives "HQ/Sales".
            t.OrganizationAndClass = string.Format("{1}/{0}", className, companyName);
            OrganizationAndClass.DataContext = t;
        }

        private void initList()
        {
            personInfos.Clear();
            lstViewSever.Items.Clear();
            // The department name goes into the action parameter escaped, so "R&D" is sent as
            // "R%26D" and does not break the query.
            string url = string.Format("{0}/pbxmgr/person?action={1}", App.pbxMgrURL, Uri.EscapeDataString(ClassName));
            String postResult = HttpRequest.Get(url);
            // Both lists are cleared before the request, so an empty reply leaves the view empty.
            if (string.IsNullOrEmpty(postResult))
            {
                return;
            }
            // Records are separated by '=' and fields by ','. A record is shown when it holds at
            // least five fields, in the order name, extension, position, phone, remark; with no '='
            // the whole reply is one record.
            if (postResult.Contains("="))
            {
                var postResults = postResult.Split('=');
                foreach (var result in postResults)
                {
                    var fields = result.Split(',');
                    // A trailing '=' leaves an empty last piece, which splits into one field and
                    // is skipped; fields after the fifth are ignored.
                    if (fields.Length < 5)
                    {
                        continue;
                    }
                    App.log.Debug("Remarkinfo:{0}", fields[4]);
                    var personinfo = new PersonInfo(fields[0], fields[1], fields[2], fields[3], fields[4]);
                    personInfos.Add(personinfo);
                    lstViewSever.Items.Add(personinfo);
                }
            }
            else
            {
                var postResults = postResult.Split(',');
                // With only one record, a reply of fewer than five fields shows nothing.
                if (postResults.Length < 5)
                {
                    return;
                }
                App.log.Debug("Remarkinfo:{0}", postResults[4]);
                var personinfo = new PersonInfo(postResults[0], postResults[1], postResults[2], postResults[3], postResults[4]);
                personInfos.Add(personinfo);
                lstViewSever.Items.Add(personinfo);
            }
        }     
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            initList();
            App.log.Debug("YsConfigExtAccount UserControl_Loaded");
        }

        private void btnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            var window = new YsConfigOrganizationInfo();
            // className is a static field on the dialog class, and it is set before ShowDialog
            // opens the dialog.
            YsConfigOrganizationInfo.className = ClassName;//添加员工到指定的部门
            // ShowDialog blocks until the dialog closes, and the handler reloads the list whenever
            // the dialog raises the event.
            window.ChangePersonListEvent += setPersonWindowClosed;
            window.ShowDialog();
        }

        private void btnAddClass_Click(object sender, RoutedEventArgs e)
        {         
     
        }

        private void btnReturnClass_Click(object sender, RoutedEventArgs e)
        {
            YsMainOrganization = new YsMainOrganization();
            // This replaces the content of ClassPerson with a newly created department overview.
            ClassPerson.Content = YsMainOrganization;
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Convert.ToString turns a null CommandParameter into an empty string, which matches a
            // person only if that person's name is empty.
            string personName = Convert.ToString((sender as Button).CommandParameter);
            var window = new YsConfigOrganizationInfo();
            // The loop stops at the first entry with this name, so two people who share a name
            // both open the first one's data.
            foreach (PersonInfo info in personInfos)
            {
                if (info.personName == personName)
                {
                    YsConfigOrganizationInfo.extAccount = info.personExtAccount;
                    YsConfigOrganizationInfo.personName = info.personName;
                    YsConfigOrganizationInfo.personPhone = info.personphone;
                    YsConfigOrganizationInfo.personRemark = info.personremark;
                    YsConfigOrganizationInfo.personPosition = info.personposition;
                    App.log.Debug("personRemark:{0}", info.personremark);
                    break;
                }
            }
            window.ChangePersonListEvent += setPersonWindowClosed;
            window.ShowDialog();
        }

        private void setPersonWindowClosed()
        {
            App.log.Debug("setPersonWindowClosed: 页面刷新");
            initList();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
             string url = string.Format("{0}/pbxmgr/person?action=delete", App.pbxMgrURL);
             string personName = Convert.ToString((sender as Button).CommandParameter);
            string postString = string.Format("personName={0}", Uri.EscapeDataString(personName));
            String postResult = HttpRequest.Post(url, postString);

            // Only the exact reply "ok" reloads the list; any other reply leaves the list as it
            // was.
            if (postResult == "ok")
            {
                lstViewSever.Items.Clear();
                initList();
            }
        }

        /// <summary>
        /// It raises PropertyChanged on every set, even when the value is unchanged, so the bound
        /// header text refreshes.
        /// </summary>
        private class WinData : INotifyPropertyChanged
        {
            private string _OrganizationAndClass;
            public event PropertyChangedEventHandler PropertyChanged;

            public string OrganizationAndClass
            {
                get { return _OrganizationAndClass; }
                set
                {
                    _OrganizationAndClass = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OrganizationAndClass"));
                }
            }
        }
    }
}
