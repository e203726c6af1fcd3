/*
 * WPF views for a PBX management front end: a statistics panel that lists REC_COUNT.GetStat rows
 * for a date range, an account list loaded from the pbxmgr HTTP service, and a chain of modal
 * windows for picking extensions per group, plus a dialog that adds or renames groups. Server
 * replies are plain text, split on '&' or '=' into records and on ',' into fields, which become
 * row objects added straight to list views. Chosen extensions travel back as one ';'-joined
 * string, through ChangeExtAccountManageEvent to the MyDelegate callback that the group window
 * passes along. Static fields carry state between windows: the checked extensions and loaded
 * people on YsConfigExtAccountPerson, and the group name that switches YsConfigOrganization into
 * rename mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Management;
using ICSharpCode.SharpZipLib.Zip;
using pbxcommon;
using System.ServiceProcess;
using System.Windows.Media.TextFormatting;

namespace pbxstart
{
    /// <summary>
    /// StatusDlg.xaml 的交互逻辑
    /// </summary>
    public partial class StatusDlg : UserControl
    {
        /// <summary>
        /// Record given to the constructor; on load it becomes the DataContext of grid, separate
        /// from the rows listed in lstRecords.
        /// </summary>
        REC_COUNT rec_count;
        public StatusDlg(REC_COUNT rec)
        {
            InitializeComponent();
            rec_count = rec;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DateSelStart.SelectedDate = DateTime.Now.AddDays(-3);
            DateSelEnd.SelectedDate = DateTime.Now;
            
            grid.DataContext = rec_count;
            SelectionChanged();
        }

        /// <summary>
        /// Turns both picker dates into seconds since the local-time Unix epoch and lists what
        /// GetStat returns for that span; the upper bound is the end date plus 86400 seconds, one
        /// full day later, so records on the end day fall inside the range.
        /// </summary>
        private void SelectionChanged()
        {
            var records = new ObservableCollection<REC_COUNT>();
            // SelectedDate.Value throws InvalidOperationException when a picker is empty, so every
            // caller checks or sets both dates first.
            var fromTime = ConvertDateTimeInt(DateSelStart.SelectedDate.Value);
            var toTime = ConvertDateTimeInt(DateSelEnd.SelectedDate.Value) + 86400;
            foreach (REC_COUNT rec in REC_COUNT.GetStat(fromTime, toTime))
            {
                records.Add(rec);
            }

            // A fresh collection replaces ItemsSource on each refresh rather than editing the
            // previous one.
            lstRecords.ItemsSource = records;
        }

        /// <summary>
        /// 选择了开始时间之后，刷新记录列表
        /// </summary>
        private void DateSelStart_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            DateSelEnd.DisplayDateStart = DateSelStart.SelectedDate;
            // ToString on a nullable DateTime without a value returns an empty string, so these
            // nested tests pass only when both pickers hold a date.
            if (!string.IsNullOrEmpty(DateSelStart.SelectedDate.ToString()))
            {
                if (!string.IsNullOrEmpty(DateSelEnd.SelectedDate.ToString()))
                {
                    SelectionChanged();
                }
            }
        }

        /// <summary>
        /// 选择了结束时间之后，刷新记录列表
        /// </summary>
        private void DateSelEnd_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            DateSelStart.DisplayDateEnd = DateSelEnd.SelectedDate;
            if (!string.IsNullOrEmpty(DateSelStart.SelectedDate.ToString()))
            {
                if (!string.IsNullOrEmpty(DateSelEnd.SelectedDate.ToString()))
                {
                    SelectionChanged();
                }
            }
        }

        /// <summary>
        /// Inverse of ConvertDateTimeInt: adds timeStamp seconds, as 100-nanosecond ticks (seconds
        /// times 10,000,000), to the epoch shifted into local time; the cast to long comes before
        /// the multiply because 86400 times 10,000,000 is already beyond int range.
        /// </summary>
        private DateTime GetTime(int timeStamp)
        {
            System.DateTime time = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            long lTime = ((long)timeStamp * 10000000);
            System.TimeSpan toNow = new System.TimeSpan(lTime);
            return time.Add(toNow);
        }

        /// <summary>
        /// Subtracts the epoch shifted into local time and truncates the seconds toward zero; a
        /// time exactly one day after that shifted epoch gives 86400.
        /// </summary>
        internal static int ConvertDateTimeInt(System.DateTime time)
        {
            System.DateTime startTime = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        /// <summary>
        /// Re-runs the query with the dates already chosen, and only when both pickers have one.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(DateSelStart.SelectedDate.ToString()))
            {
                if (!string.IsNullOrEmpty(DateSelEnd.SelectedDate.ToString()))
                {
                    SelectionChanged();
                }
            }
        }
    }

    /// <summary>
    /// ysAccountManageMain.xaml 的交互逻辑
    /// </summary>
    public partial class YsAccountManageMain : UserControl
    {
        /// <summary>
        /// Editor currently shown inside mainClass; each add or settings click builds a new one and
        /// replaces the content.
        /// </summary>
        YsMainAccount accountInfoMain = null;
        /// <summary>
        /// Copy of the loaded users that btnSettings_Click searches by name; init clears and
        /// refills it together with the list view.
        /// </summary>
        List<User> userList = new List<User>();

        public YsAccountManageMain()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            init();
        }
        /// <summary>
        /// Reloads from GET /pbxmgr/user: records are split on '&amp;' and each record on ',' into
        /// name, password and extension fields, and a reply without '&amp;' is read as one record.
        /// Example: "a,p1,x&amp;b,p2,y" gives users a and b. An empty reply leaves both lists
        /// empty.
        /// </summary>
        private void init()
        {
            userList.Clear();
            lstViewSever.Items.Clear();
            string resp = HttpRequest.Get(String.Format("{0}/pbxmgr/user", App.pbxMgrURL));
            App.log.Debug("YsAccountManageMain resp :{0}", resp);
            if (!string.IsNullOrEmpty(resp))
            {
                if (resp.Contains("&"))
                {
                    foreach (var element in resp.Split('&'))
                    {
                        string[] dataList = element.Split(',');
                        string username = dataList[0];
                        string userpassword = dataList[1];
                        string extaccountmanage = dataList[2];
                        User userinfo = new User(username, userpassword, extaccountmanage);

                        userList.Add(userinfo);
                        lstViewSever.Items.Add(userinfo);
                    }
                }
                else
                {
                    string[] dataList = resp.Split(',');
                    string username = dataList[0];
                    string userpassword = dataList[1];
                    string extaccountmanage = dataList[2];
                    User userinfo = new User(username, userpassword, extaccountmanage);

                    userList.Add(userinfo);
                    lstViewSever.Items.Add(userinfo);
                }
            }
        }

        /// <summary>
        /// A null argument makes the editor start with no account, for adding a new one.
        /// </summary>
        private void btnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            accountInfoMain = new YsMainAccount(null);
            this.mainClass.Content = accountInfoMain;
        }
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Looks up the clicked row by the name in CommandParameter, takes the first match, and
            // rebuilds "name,password,extensions", the same layout as one server record, to hand
            // to the editor; with no match nothing opens.
            string username = Convert.ToString((sender as Button).CommandParameter);
            string extaccountmanage = "";
            foreach (User user in userList)
            {
                if (user.UserName.Equals(username))
                {
                    extaccountmanage = user.UserName + "," + user.UserPassword + "," +
                        user.ExtAccountManage;
                    break;
                }
            }
            if (string.IsNullOrEmpty(extaccountmanage))
            {
                return;
            }
            accountInfoMain = new YsMainAccount(extaccountmanage);
            this.mainClass.Content = accountInfoMain;
        }
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            string username = Convert.ToString((sender as Button).CommandParameter);
            // The account named admin is never sent for deletion.
            if (username == "admin")
            {
                return;
            }
            string url = string.Format("{0}/pbxmgr/user?action=delete", App.pbxMgrURL);
            // The name is URL-escaped as a form field; the list reloads only when the reply is
            // exactly "ok", so any other reply leaves the screen unchanged.
            string parameter = string.Format("userName={0}", Uri.EscapeDataString(username));
            string resp = HttpRequest.Post(url, parameter);
            if (resp == "ok")
            {
                init();
            }
        }

        /// <summary>
        /// One account row, holding the three comma fields of a server record in order.
        /// </summary>
        public class User
        {
            public User(string name, string ps, string ext)
            {
                UserName = name;
                UserPassword = ps;
                ExtAccountManage = ext;
            }
            public string UserName
            {
                set;
                get;
            }
            public string UserPassword
            {
                set;
                get;
            }
            public string ExtAccountManage
            {
                set;
                get;
            }
        }
    }

    /// <summary>
    /// YsConfigExtAccountClass.xaml 的交互逻辑
    /// </summary>
    public partial class YsConfigExtAccountClass : Window
    {
        YsConfigExtAccountPerson ysConfigExtAccountPerson = null;
        /// <summary>
        /// Receives the final ';'-joined extension string; stays null when no callback is passed.
        /// </summary>
        MyDelegate extAccountCallback;
        /// <summary>
        /// Extension string carried through the group and person windows; stays null when the
        /// constructor gets null or an empty string.
        /// </summary>
        string ExtStr;
        public YsConfigExtAccountClass(string extstr, MyDelegate callback = null)
        {
            if (callback != null)
            {
                extAccountCallback = callback;
            }
            if (!string.IsNullOrEmpty(extstr))
            {
                ExtStr = extstr;
            }
            InitializeComponent();
            // Owned by the main window and centred on it.
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the company name from App.Config in the header before loading the groups.
            WinData winData = new WinData();
            winData.OrganizationName = App.Config.CompanyName;
            OrganizationName.DataContext = winData;
            lstViewSever.Items.Clear();
            initList();
        }
        /// <summary>
        /// GET /pbxmgr/organization answers with two comma lists joined by '=', group names then
        /// member counts, paired by position: "A,B=3,5" gives A with 3 and B with 5. When the two
        /// lists differ in length no rows are added; an empty reply adds nothing.
        /// </summary>
        private void initList()
        {
            string resp = HttpRequest.Get(String.Format("{0}/pbxmgr/organization", App.pbxMgrURL));
            if (string.IsNullOrEmpty(resp))
            {
                return;
            }

            var orgList = resp.Split('=');
            string[] classInfos = orgList[0].Split(',');
            string[] classNums = orgList[1].Split(',');
            if (classInfos.Length == classNums.Length)
            {
                for (int i = 0; i < classInfos.Length; i++)
                {
                    var organizationInfo = new OrganizationInfo(classInfos[i], classNums[i]);
                    lstViewSever.Items.Add(organizationInfo);
                }
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void btnEnter_Click(object sender, RoutedEventArgs e)
        {
            // Group named by the clicked button's CommandParameter.
            string className = Convert.ToString((sender as Button).CommandParameter);
            ysConfigExtAccountPerson = new YsConfigExtAccountPerson(className,ExtStr,extAccountCallback);
            // The person window reports the joined extension string through this event, so
            // extAccountCallback receives the final selection.
            if (extAccountCallback != null)
            {
                ysConfigExtAccountPerson.ChangeExtAccountManageEvent += extAccountCallback.Invoke;
            }
            // This window closes before the person window opens modally, so only one of the two is
            // on screen.
            this.DialogResult = false;
            this.Close();
            ysConfigExtAccountPerson.ShowDialog();
        }
        private void btnAddClass_Click(object sender, RoutedEventArgs e)
        {
            // The add dialog raises ChangeClassListEvent only after the server accepts the save,
            // which reloads the groups through addClassWindowClosed.
            YsConfigOrganization ysConfigOrganization = new YsConfigOrganization();
            ysConfigOrganization.ChangeClassListEvent += addClassWindowClosed;
            ysConfigOrganization.ShowDialog();
        }
        private void addClassWindowClosed()
        {
            App.log.Debug("addClassWindowClosed: 页面刷新");
            // Cleared first because initList appends rows.
            lstViewSever.Items.Clear();
            initList();
        }
        /// <summary>
        /// One group row: name and member count as text, exactly as received.
        /// </summary>
        private class OrganizationInfo
        {
            public OrganizationInfo(string name, string num)
            {
                ClassInfo = name;
                ClassSum = num;
            }
            public string ClassInfo
            {
                get;
                set;
            }
            public string ClassSum
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Header data; raising PropertyChanged on every set lets the bound header show the new
        /// name.
        /// </summary>
        private class WinData : INotifyPropertyChanged
        {
            #region 数据绑定
            private string _OrganizationName;
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary  >   
            /// 组织名称   
            /// </summary>   
            public string OrganizationName
            {
                get { return _OrganizationName; }
                set
                {
                    _OrganizationName = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("OrganizationName"));
                }
            }
            #endregion
        }
    }

    /// <summary>
    /// YsConfigExtAccountPerson.xaml 的交互逻辑
    /// </summary>
    public partial class YsConfigExtAccountPerson : Window
    {
        YsConfigExtAccountClass ysConfigExtAccountClass = null;
        /// <summary>
        /// Raised by StrikeEvent with the joined extension string; YsConfigExtAccountClass hooks
        /// its callback here.
        /// </summary>
        public event ChangeExtAccountManageHandler ChangeExtAccountManageEvent;
        MyDelegate extAccountCallback;
        string ExtStr;
        /// <summary>
        /// Static, so every instance of this window shares them: personInfos is cleared and
        /// refilled on each load, while extAccounts keeps checked extensions across windows,
        /// including after going back to the groups, until btnTrue_Click clears it.
        /// </summary>
        public static List<PersonInfo> personInfos = new List<PersonInfo>();
        public static List<string> extAccounts = new List<string>();
        public YsConfigExtAccountPerson(string className,string extstr,MyDelegate callback = null)
        {
            if (callback != null)
            {
                extAccountCallback = callback;
            }
            if (!string.IsNullOrEmpty(extstr))
            {
                ExtStr = extstr;
            }
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ClassName = className;
            WinData winData = new WinData();
            // Header reads company name, a slash, then the group.
            winData.OrganizationAndClass = string.Format("{1}/{0}", className, App.Config.CompanyName);
            this.OrganizationAndClass.DataContext = winData;
        }

        string ClassName = "";
        /// <summary>
        /// GET /pbxmgr/person with the escaped group name as action; records are split on '=' and
        /// each into five comma fields: name, extension, position, phone, remark. A reply without
        /// '=' is one record. Example: "Li,801,a,1,x=Wang,802,b,2,y" gives two rows.
        /// </summary>
        private void initList()
        {
            personInfos.Clear();
            lstViewSever.Items.Clear();
            string resp = HttpRequest.Get(String.Format("{0}/pbxmgr/person?action={1}", App.pbxMgrURL, Uri.EscapeDataString(ClassName)));
            if (string.IsNullOrEmpty(resp))
            {
                return;
            }
            PersonInfo userinfo;
            if (resp.Contains("="))
            {
                foreach (var element in resp.Split('='))
                {
                    string[] dataList = element.Split(',');
                    App.log.Debug("Remarkinfo:{0}", dataList[4]);
                    userinfo = new PersonInfo(dataList[0],
                        dataList[1], dataList[2], dataList[3], dataList[4]);
                    personInfos.Add(userinfo);
                    lstViewSever.Items.Add(userinfo);
                }
            }
            else
            {
                string[] dataList = resp.Split(',');
                App.log.Debug("Remarkinfo:{0}", dataList[4]);
                userinfo = new PersonInfo(dataList[0], dataList[1], dataList[2], dataList[3], dataList[4]);
                personInfos.Add(userinfo);
                lstViewSever.Items.Add(userinfo);
            }
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            initList();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Going back reopens the group window with the same ExtStr and extAccountCallback, so
            // the starting extensions and the callback survive the round trip.
            ysConfigExtAccountClass = new YsConfigExtAccountClass(ExtStr,extAccountCallback);
            // This window closes before the group window is shown modally again.
            this.DialogResult = false;
            this.Close();
            ysConfigExtAccountClass.ShowDialog();
        }
        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// Merges the checked extensions with the caller's ';'-separated ExtStr, drops repeats with
        /// Distinct, joins with ';' and raises the event. Example: checked 802 and 803 with ExtStr
        /// "801;802" yields 801, 802 and 803 once each.
        /// </summary>
        private void btnTrue_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in extAccounts)
            {
                App.log.Debug("extAccount:{0}", item);
            }
            if (!string.IsNullOrEmpty(ExtStr))
            {
                foreach (string extAccount in ExtStr.Split(';'))
                {
                    extAccounts.Add(extAccount);
                }
            }
            extAccounts = extAccounts.Distinct().ToList();

            StrikeEvent(string.Join(";", extAccounts.ToArray()));
            // Emptied after sending so the next selection starts with no checked extensions.
            extAccounts.Clear();
            this.DialogResult = false;
            this.Close();
        }
        /// <summary>
        /// Checking adds the extension in CommandParameter; a value checked twice appears twice
        /// until confirm removes repeats.
        /// </summary>
        private void checkExtAccount_Checked(object sender, RoutedEventArgs e)
        {
            string extAccount = Convert.ToString((sender as CheckBox).CommandParameter);
            extAccounts.Add(extAccount);
        }
        private void checkExtAccount_Unchecked(object sender, RoutedEventArgs e)
        {
            string extAccount = Convert.ToString((sender as CheckBox).CommandParameter);
            // List.Remove drops only the first matching entry and does nothing when the value is
            // absent.
            extAccounts.Remove(extAccount);
        }
        //点击确定刷新账号管理状态
        private void StrikeEvent(string extAccountManageInfo)
        {
            // With no subscriber the joined string is simply not delivered.
            if (ChangeExtAccountManageEvent != null)
            {
                ChangeExtAccountManageEvent(extAccountManageInfo);
            }
        }
        /// <summary>
        /// One member row, holding the five fields of a server record in order.
        /// </summary>
        public class PersonInfo
        {
            public PersonInfo(string name, string extaccount, string position, string phone, string remark)
            {
                personName = name;
                personExtAccount = extaccount;
                personposition = position;
                personphone = phone;
                personremark = remark;
            }
            public string personName
            {
                set;
                get;
            }
            public string personExtAccount
            {
                set;
                get;
            }
            public string personposition
            {
                set;
                get;
            }
            public string personphone
            {
                set;
                get;
            }
            public string personremark
            {
                set;
                get;
            }
        }
        /// <summary>
        /// Header data for "company/group"; raises PropertyChanged on every set.
        /// </summary>
        private class WinData : INotifyPropertyChanged
        {
            #region 数据绑定
            private string _OrganizationAndClass;
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary  >   
            /// 组织/分组   
            /// </summary>   
            public string OrganizationAndClass
            {
                get { return _OrganizationAndClass; }
                set
                {
                    _OrganizationAndClass = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("OrganizationAndClass"));
                }
            }
            #endregion
        }
    }


    public partial class YsConfigOrganization : Window
    {
        /// <summary>
        /// Static and read on load: a non-empty value opens this dialog in rename mode for that
        /// group, an empty one in add mode. Close, cancel and a successful rename reset it to
        /// empty.
        /// </summary>
        public static string classNameInfo = "";
        public YsConfigOrganization()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Raised only after the server replies "ok" to an add or rename, so the owner reloads its
        /// group list.
        /// </summary>
        public event ChangeClassListHandler ChangeClassListEvent;
     
        private void UserControl_Loaded(object sender, RoutedEventArgs e)

        {
            App.log.Debug("classNameInfo:{0}", classNameInfo);
            if (!string.IsNullOrEmpty(classNameInfo))
            {
                App.log.Debug("classNameInfo DataContext:{0}", classNameInfo);
                // In rename mode the text box binds to classNameInfoData before the old name is
                // set; PropertyChanged then pushes the name into the box.
                txtClassName.DataContext = classNameInfoData;
                classNameInfoData.ClassNameInfo = classNameInfo;
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            classNameInfo = "";
            this.DialogResult = false;
            this.Close();
        }
        private void top1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            classNameInfo = "";
            this.DialogResult = false;
            this.Close();
        }

        ClassNameInfoData classNameInfoData = new ClassNameInfoData();

        /// <summary>
        /// An empty name shows strYs27 and sends nothing. Add mode posts className to action=add;
        /// rename mode posts the old and new names, both URL-escaped, to action=update. Only an
        /// exact "ok" raises the event and closes; any other reply, empty included, shows strYs34
        /// and keeps the dialog open.
        /// </summary>
        private void btnKeep_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(classNameInfo))
            {
                string className = txtClassName.Text;
                if (string.IsNullOrEmpty(className))
                {
                    txtInfo.Text = Application.Current.FindResource("strYs27").ToString();
                    return;
                }
                string url = string.Format("{0}/pbxmgr/organization?action=add", App.pbxMgrURL);
                string parameter = string.Format("className={0}", Uri.EscapeDataString(className));
                string resp = HttpRequest.Post(url, parameter);
                App.log.Debug("add className resp:{0}",resp);
                if (resp == "ok")
                {
                    StrikeEvent();
                    this.DialogResult = false;
                    this.Close();
                    return;
                }
                txtInfo.Text = Application.Current.FindResource("strYs34").ToString();
            }
            else
            {
                string oldClassName = classNameInfo;
                string newClassName = txtClassName.Text;
                if (string.IsNullOrEmpty(newClassName))
                {
                    txtInfo.Text = Application.Current.FindResource("strYs27").ToString();
                    return;
                }
                string url = string.Format("{0}/pbxmgr/organization?action=update", App.pbxMgrURL);
                string parameter = string.Format("oldClassName={0}&newClassName={1}", Uri.EscapeDataString(oldClassName), Uri.EscapeDataString(newClassName));
                string resp = HttpRequest.Post(url, parameter);
                if (resp == "ok")
                {
                    // Cleared so the next opening starts in add mode.
                    classNameInfo = "";
                    StrikeEvent();
                    this.DialogResult = false;
                    this.Close();
                    return;
                }
                txtInfo.Text = Application.Current.FindResource("strYs34").ToString();
            }
        }
        private void StrikeEvent()
        {
            if (ChangeClassListEvent != null)
            {
                ChangeClassListEvent();
            }
        }
        /// <summary>
        /// Raises PropertyChanged only when the value really changes, so setting the same name
        /// twice notifies once.
        /// </summary>
        private class ClassNameInfoData : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            #region 数据绑定
            private string classnameinfo;
            /// <summary>
            /// 分组名称
            /// </summary>
            public string ClassNameInfo
            {
                get { return classnameinfo; }
                set
                {
                    if (classnameinfo != value)
                    {
                        classnameinfo = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("ClassNameInfo"));
                        }
                    }
                }
            }
            #endregion
        }
    }
}
