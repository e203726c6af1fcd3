/*
 * Holds the bindable device model. Trunk and Extension describe single lines with recording flags.
 * Device carries server connection settings, download progress, email settings and four line
 * collections. Each notifying setter raises PropertyChanged with its own property name, so bound
 * views refresh one field at a time. GetDeviceInfo and FillInfo convert between Device and the
 * pbxcommon DeviceInfo transfer object. DeviceManage uses FillInfo(Device) and the RefreshLoad
 * flag to merge a freshly downloaded list into existing objects.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// A trunk line. Only FullRecord raises change notifications; id, line_id and LineNum are plain
    /// auto-properties, so changing them does not refresh a bound view.
    /// </summary>
    public class Trunk : INotifyPropertyChanged
    {
        public string id { get; set; }
        public string line_id { get; set; }
        public string LineNum { get; set; }

        private bool fullRecord;
        //true false
        public bool FullRecord
        {
            get
            {
                return this.fullRecord;
            }
            set
            {
                this.fullRecord = value;
                // The event is null while nothing is subscribed, so calling it without this check
                // would throw NullReferenceException.
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("FullRecord"));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

    }

    /// <summary>
    /// An extension line. Besides the full-record flag, it has an instant-record flag, a display
    /// name, an email and an integer Callforwarding value, each raising PropertyChanged when set.
    /// </summary>
    public class Extension : INotifyPropertyChanged
    {
        public string id { get; set; }
        public string line_id { get; set; }
        public string LineNum { get; set; }

        private bool fullRecord;
        //true false
        public bool FullRecord 
        {
            get
            {
                return this.fullRecord;
            }
            set
            {
                this.fullRecord = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("FullRecord"));
                }
            }
        }

        private bool instantRecord;
        public bool InstantRecord
        {
            get
            {
                return this.instantRecord;
            }
            set
            {
                this.instantRecord = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("InstantRecord"));
                }
            }
        }

        private string displayName;
        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("DisplayName"));
                }
            }
        }

        private string email;
        public string Email
        {
            get
            {
                return this.email;
            }
            set
            {
                this.email = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Email"));
                }
            }
        }

        /// <summary>
        /// Kept as a raw integer and passed through unchanged; nothing here checks its range.
        /// </summary>
        private int callforwarding;
        public int Callforwarding
        {
            get
            {
                return this.callforwarding;
            }
            set
            {
                this.callforwarding = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Callforwarding"));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
    
    /// <summary>
    /// 需要显示到界面的设备项已经设备属性
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        /// <summary>
        /// The analog and IP extension collections are ObservableCollection, so adding or removing
        /// items notifies bound lists without a manual refresh.
        /// </summary>
        public ObservableCollection<Extension> AnlogExList = new ObservableCollection<Extension>();
        public ObservableCollection<Extension> IPExList = new ObservableCollection<Extension>();

        /// <summary>
        /// Analog and SIP trunk lists, kept apart from the extension lists.
        /// </summary>
        public ObservableCollection<Trunk> AnlogTrunkList = new ObservableCollection<Trunk>();
        public ObservableCollection<Trunk> SIPTrunkList = new ObservableCollection<Trunk>();

        /// <summary>
        /// Merge mark for DeviceManage.LoadDevices. It is set true on every device matched or added
        /// from the server response. Devices still false after the merge are removed, and survivors
        /// are reset to false for the next load.
        /// </summary>
        public bool RefreshLoad;

        public string TableName;
        public string DeviceName;

        /// <summary>
        /// Backing fields for the notifying properties below. Assign through the properties rather
        /// than these fields, or bound views will not update.
        /// </summary>
        private int num;
        private int serverID;
        private string serverName;
        private string serverAddress;
        private string serverPassword;
        private string serverDomain;
        private string namepwd;

        private string iP;
        private string deviceid;
        private string downdate;
        private int timespan;
        private string updbdate;
        private string status;
        private bool isdowning;
        private int downpercent;
        private string emailServer;
        private string emailUser;
        private string emailPwd;

        public DateTime watchUpdate;

        /// <summary>
        /// Falls back to ServerMAC when the name is null, empty or whitespace. For example, a name
        /// of "  " displays the MAC instead.
        /// </summary>
        public override string ToString()
        {
            if(!string.IsNullOrWhiteSpace(ServerName))
                return ServerName;

            return ServerMAC;
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so a view bound to them keeps the old
        /// value after they change.
        /// </summary>
        public int dectype { get; set; }
        public string ServerMAC { get; set; }
        public string SavePath { get; set; }
        public string Invitecode{ get; set; }
        public string Fsppassword { get; set; }

        /// <summary>
        /// Position number. LoadDevices renumbers surviving devices 1, 2, 3… in collection order,
        /// and downloadRecordDlg subtracts 1 from such a number to index a device list.
        /// </summary>
        public int Num
        {
            get
            {
                return this.num;
            }
            set
            {
                this.num = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Num"));
                }
            }
        }

        public int ServerID
        {
            get
            {
                return this.serverID;
            }
            set
            {
                this.serverID = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ServerID"));
                }
            }
        }

      
        public string ServerName
        {
            get
            {
                return this.serverName;
            }
            set
            {
                this.serverName = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ServerName"));
                }
            }
        }

        public string ServerAddress
        {
            get
            {
                return this.serverAddress;
            }
            set
            {
                this.serverAddress = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ServerAddress"));
                }
            }
        }

        public string ServerPassword
        {
            get
            {
                return this.serverPassword;
            }
            set
            {
                this.serverPassword = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ServerPassword"));
                }
            }
        }

        public string ServerDomain
        {
            get
            {
                return this.serverDomain;
            }
            set
            {
                this.serverDomain = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ServerDomain"));
                }
            }
        }

        public string Namepwd
        {
            get
            {
                return this.namepwd;
            }
            set
            {
                this.namepwd = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Namepwd"));
                }
            }
        }

        public string IP
        {
            get
            {
                return this.iP;
            }
            set
            {
                this.iP = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IP"));
                }
            }
        }

        public string Deviceid
        {
            get
            {
                return this.deviceid;
            }
            set
            {
                this.deviceid = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Deviceid"));
                }
            }
        }

        public string Downdate
        {
            get
            {
                return this.downdate;
            }
            set
            {
                this.downdate = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Downdate"));
                }
            }
        }

        public int Timespan
        {
            get
            {
                return this.timespan;
            }
            set
            {
                this.timespan = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Timespan"));
                }
            }
        }

        public string Updbdate
        {
            get
            {
                return this.updbdate;
            }
            set
            {
                this.updbdate = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Updbdate"));
                }
            }
        }

        public string Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Status"));
                }
            }
        }

        public bool Isdowning
        {
            get
            {
                return this.isdowning;
            }
            set
            {
                this.isdowning = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Isdowning"));
                }
            }
        }

        public int Downpercent
        {
            get
            {
                return this.downpercent;
            }
            set
            {
                this.downpercent = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Downpercent"));
                }
            }
        }

        /// <summary>
        /// Computed value: the IP when it is not blank, otherwise Deviceid. For example, IP "" and
        /// Deviceid "X1" give "X1". The setter discards its value, and changing IP or Deviceid
        /// raises no ShowIP notification.
        /// </summary>
        public string ShowIP
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(iP))
                    return iP;
                return deviceid;
            }
            set { }
        }

        /// <summary>
        ///用于发送服务器的邮件
        /// </summary>
        public string EmailServer
        {
            get
            {
                return this.emailServer;
            }
            set
            {
                this.emailServer = value;

                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("EmailServer"));
                }
            }
        }

        public string EmailUser
        {
            get
            {
                return this.emailUser;
            }
            set
            {
                this.emailUser = value;

                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("EmailUser"));
                }
            }
        }

        /// <summary>
        /// 用于发送服务器的邮件 密码
        /// </summary>
        public string EmailPwd
        {
            get
            {
                return this.emailPwd;
            }
            set
            {
                this.emailPwd = value;

                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("EmailPwd"));
                }
            }
        }

        public string LastAnlogExline_id { get; set; }

        public string LastIPExline_id { get; set; }

        public string LastAnlogTrunkline_id{ get; set; }

        public string LastSIPTrunkline_id{ get; set; }


        /// <summary>
        /// Copies the identity, connection, timing and progress values into a new DeviceInfo for
        /// sending to the server. The email settings, line collections, TableName, DeviceName and
        /// RefreshLoad are not included.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            return new DeviceInfo { Num = this.Num, ID = this.ServerID, DeviceMAC = this.ServerMAC, DeviceName = this.ServerName, DeviceDomain = this.serverDomain,
                DeviceID = this.Deviceid, InviteCode = this.Invitecode, DeviceAddress = this.ServerAddress, DeviceIP = this.IP, FSPPassword = this.Fsppassword,
                DevicePassword = this.ServerPassword, DownDate = this.Downdate, UpDBDate = this.Updbdate, TimeSpan = this.Timespan,
                NamePwd = this.Namepwd, DeviceType = this.dectype, SavePath = this.SavePath, ShowIP = this.ShowIP, Status = this.Status, IsDowning = this.Isdowning,
                DownPercent = this.Downpercent };
        }

        /// <summary>
        /// Copies every value through the property setters, so each change raises its own
        /// notification. The Status value from info must not be null, because StartsWith on null
        /// throws.
        /// </summary>
        public void FillInfo(DeviceInfo info)
        {
            this.Num = info.Num;
            this.ServerID = info.ID;
            this.ServerMAC = info.DeviceMAC;
            this.ServerName = info.DeviceName;
            this.ServerDomain = info.DeviceDomain;
            this.Deviceid = info.DeviceID;
            this.Invitecode = info.InviteCode;
            this.ServerAddress = info.DeviceAddress;
            this.IP = info.DeviceIP;
            this.Fsppassword = info.FSPPassword;
            this.ServerPassword = info.DevicePassword;
            this.Downdate = info.DownDate;
            this.Updbdate = info.UpDBDate;
            this.Timespan = info.TimeSpan;
            this.Namepwd = info.NamePwd;
            this.dectype = info.DeviceType;
            this.SavePath = info.SavePath;
            // No effect, because the ShowIP setter ignores the value.
            this.ShowIP = info.ShowIP;
            // A status beginning with "strRemd" is treated as an application resource key and
            // replaced by that resource's text. FindResource throws if the key is not defined.
            if (info.Status.StartsWith("strRemd"))
            {
                this.Status = System.Windows.Application.Current.FindResource(info.Status).ToString();
            }
            else this.Status = info.Status;
            this.Isdowning = info.IsDowning;
            this.Downpercent = info.DownPercent;
        }

        /// <summary>
        /// Copies the same set of values as the DeviceInfo overload from another Device. Status is
        /// copied verbatim with no resource lookup; LoadDevices resolves such keys afterwards.
        /// Email settings, line collections and RefreshLoad are left as they are.
        /// </summary>
        public void FillInfo(Device info)
        {
            this.Num = info.Num;
            this.ServerID = info.ServerID;
            this.ServerMAC = info.ServerMAC;
            this.ServerName = info.ServerName;
            this.ServerDomain = info.ServerDomain;
            this.Deviceid = info.Deviceid;
            this.Invitecode = info.Invitecode;
            this.ServerAddress = info.ServerAddress;
            this.IP = info.IP;
            this.Fsppassword = info.Fsppassword;
            this.ServerPassword = info.ServerPassword;
            this.Downdate = info.Downdate;
            this.Updbdate = info.Updbdate;
            this.Timespan = info.Timespan;
            this.Namepwd = info.Namepwd;
            this.dectype = info.dectype;
            this.SavePath = info.SavePath;
            this.ShowIP = info.ShowIP;
            this.Status = info.Status;
            this.Isdowning = info.Isdowning;
            this.Downpercent = info.Downpercent;
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}
