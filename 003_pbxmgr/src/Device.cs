/*
 * Downloads a device's recordings. StartDownRecorder runs one background thread per device, which
 * lists the device's date folders through FSPDown and fetches each new one with DownFolder. After
 * each folder it stores progress in p2pdevices and sends the device's XML to pbxstart. App.p2plock
 * guards the thread field, the App.p2pdown count and App.DownQueue, and a finished run starts the
 * next queued device. NewRecordFileHandle turns one downloaded file into a records row, converting
 * WAV to MP3 first when IsConvertMP3 is set.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using pbxcommon;
using pbxmgr.Utils;

namespace pbxmgr
{
    public enum DeviceType
    {
        /// <summary>
        /// These values are compared with dectype.
        /// </summary>
        DLINK_DWS1008 = 2,
        FINGER = 3
    }

    public class IPChangeInfo
    {
        public string oldIP;
        public string newIP;

        public IPChangeInfo(string oldIP, string newIP)
        {
            this.oldIP = oldIP;
            this.newIP = newIP;
        }
    }

    /// <summary>
    /// One device of the devices or p2pdevices table. The serialized members carry the names of
    /// pbxstart's Device, so a List&lt;Device&gt; written here is read there.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Set from CONVERT2MP3 by HealthStatus.ConfigChange and shared by all devices.
        /// </summary>
        public static bool IsConvertMP3 = false;

        public int ServerID { get; set; }
        public string ServerName { get; set; }
        public string IP { get; set; }
        public string Deviceid { get; set; }
        public string Invitecode { get; set; }
        public string Fsppassword { get; set; }
        public int Timespan { get; set; }
        public string Updbdate { get; set; }
        public string Downdate { get; set; }
        public string ServerAddress { get; set; }
        public string ServerDomain { get; set; }
        public string ServerPassword { get; set; }
        public string ServerMAC { get; set; }
        public string Namepwd { get; set; }
        public int dectype { get; set; }
        public string SavePath { get; set; }
        /// <summary>
        /// Only "p2pdevices" makes SaveDownDate write progress back.
        /// </summary>
        public string TableName;
        public string DeviceName;
        public bool RefreshLoad;
        public int Num { get; set; }
        public int Downpercent { get; set; }
        public DateTime watchUpdate;

        private string status = "";
        public string Status
        {
            get { return status; }
            set { status = value ?? ""; }
        }

        private Thread downThread;
        private FSPDown downer;
        /// <summary>
        /// Stays MinValue until seeded from Updbdate or set at the end of a run.
        /// </summary>
        private DateTime lastDownload = DateTime.MinValue;

        /// <summary>
        /// Returns 1 when a row was inserted and 0 when the file was skipped.
        /// </summary>
        public static int NewRecordFileHandle(string deviceName, string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            // The extension test ignores case; the duplicate check uses the original name and
            // extension, before any conversion.
            if ((ext != ".wav" && ext != ".mp3") || RecordInfo.IsRecordInDB(Path.GetFileName(path), ext, false))
            {
                return 0;
            }
            if (IsConvertMP3 && ext == ".wav")
            {
                string mp3 = Path.ChangeExtension(path, ".mp3");
                RTPConv.soxcmd(string.Format("\"{0}\" \"{1}\"", path, mp3));
                // When sox leaves no MP3, the WAV is kept and recorded as it is.
                if (File.Exists(mp3))
                {
                    File.Delete(path);
                    path = mp3;
                }
            }
            RecordInfo rec = new RecordInfo(deviceName, path, false);
            if (!rec.valid)
            {
                return 0;
            }
            return rec.InsertDB() ? 1 : 0;
        }

        /// <summary>
        /// Due when Timespan hours have passed since the last download and none runs.
        /// </summary>
        public bool ShouldDownloadNow()
        {
            // A Timespan of 0 or less turns scheduled downloads off.
            if (Timespan <= 0 || downThread != null)
            {
                return false;
            }
            if (lastDownload == DateTime.MinValue)
            {
                // Seeded only once; if Updbdate does not parse, TryParse leaves MinValue and the
                // download is due at once.
                DateTime.TryParse(Updbdate, out lastDownload);
            }
            // With Timespan 24, a last download 25 hours ago is due and one 23 hours ago is not.
            return DateTime.Now.Subtract(lastDownload).TotalHours >= Timespan;
        }

        string FspTarget()
        {
            // FINGER devices are reached by IP on port 9531; all others by device id.
            if (dectype == (int)DeviceType.FINGER)
            {
                return string.Format("-ip {0}:9531 -pwd {1}", IP, Fsppassword);
            }
            return string.Format("-id {0} -pwd {1}", Deviceid, Fsppassword);
        }

        public void StartDownRecorder()
        {
            // Checking and setting under the lock keeps two callers from starting two threads for
            // one device.
            lock (App.p2plock)
            {
                if (downThread != null)
                {
                    return;
                }
                App.p2pdown++;
                downThread = new Thread(DownRecorder);
            }
            // The thread starts outside the lock and is a background thread, so it does not keep
            // the process alive.
            downThread.IsBackground = true;
            downThread.Start();
        }

        public void DownBackupRecord()
        {
            StartDownRecorder();
        }

        public void StopDownRecorder()
        {
            // A local copy keeps DownRecorder from clearing downer between the check and the call;
            // only the folder download in progress is stopped.
            FSPDown current = downer;
            if (current != null)
            {
                current.Stop();
            }
        }

        void DownRecorder()
        {
            try
            {
                FSPDown lister = new FSPDown(string.Format("{0} -port {1} -ls /", FspTarget(), FSPDown.NextP2PLocalPort()));
                lister.Run();
                foreach (string dir in lister.dirs)
                {
                    DateTime day;
                    // Only names in yyyyMMdd form pass, and for those ordinal order is date order;
                    // a folder equal to Downdate is fetched again, and a null Downdate lets all of
                    // them through.
                    if (!DateTime.TryParseExact(dir, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out day)
                        || string.CompareOrdinal(dir, Downdate ?? "") < 0)
                    {
                        continue;
                    }
                    // Success moves Downdate forward; a failure keeps it and adds a failrecord row
                    // with the MAC, folder and SavePath.
                    if (DownFolder(dir))
                    {
                        Downdate = dir;
                    }
                    else
                    {
                        lock (App.dblock)
                        {
                            DbHelperSQLite.ExecuteSql("INSERT INTO failrecord (device,date,filename,downcount) VALUES(@device,@date,@path,1);",
                                new SQLiteParameter("@device", ServerMAC), new SQLiteParameter("@date", dir), new SQLiteParameter("@path", SavePath));
                        }
                    }
                    // Saving after every folder keeps the progress if a later folder or the run
                    // fails.
                    SaveDownDate();
                    SendRefresh();
                }
            }
            catch (Exception e)
            {
                App.log.Warn("device {0} download fail {1}", ServerName, e.Message);
            }
            // This runs after success or failure alike, so the next run waits Timespan hours
            // either way.
            lastDownload = DateTime.Now;
            Updbdate = lastDownload.ToString("yyyy-MM-dd HH:mm:ss");
            SaveDownDate();
            Device next = null;
            lock (App.p2plock)
            {
                downThread = null;
                downer = null;
                Status = string.IsNullOrEmpty(Downdate) ? "" : "strRemd82";
                App.p2pdown--;
                // The next queued device is started after the lock is released, on this thread,
                // which then ends.
                if (App.DownQueue.Count > 0)
                {
                    next = App.DownQueue.Dequeue();
                }
            }
            SendRefresh();
            if (next != null)
            {
                next.StartDownRecorder();
            }
        }

        /// <summary>
        /// Downloads one date folder of the device into CUSTOM_PATH/pbxrecord/SAVEPATH/DATE and
        /// adds its recordings to the records table.
        /// </summary>
        public bool DownFolder(string date)
        {
            // The folder is CUSTOM_PATH/pbxrecord/SavePath/date; a null SavePath puts it directly
            // under pbxrecord.
            string local = Path.Combine(Path.Combine(Path.Combine(App.Config.CUSTOM_PATH, "pbxrecord"), SavePath ?? ""), date);
            Directory.CreateDirectory(local);
            downer = new FSPDown(string.Format("{0} -port {1} -g /{2} -o \"{3}\"", FspTarget(), FSPDown.NextP2PLocalPort(), date, local));
            // Kept in the field so that StopDownRecorder can reach it.
            downer.device = this;
            downer.Run();
            if (downer.downError)
            {
                // A failed folder is not scanned.
                return false;
            }
            MiniScan.ScanRecordNow(ServerName, local);
            return true;
        }

        void SaveDownDate()
        {
            // Rows of the devices table keep their dates only in memory.
            if (TableName != "p2pdevices")
            {
                return;
            }
            lock (App.dblock)
            {
                DbHelperSQLite.ExecuteSql("UPDATE p2pdevices SET downdate=@downdate, updbdate=@updbdate WHERE id=@id;",
                    new SQLiteParameter("@downdate", Downdate), new SQLiteParameter("@updbdate", Updbdate), new SQLiteParameter("@id", ServerID));
            }
        }

        void SendRefresh()
        {
            // The message is dropped while pbxstart's port is unknown.
            App.healthStatus.SendToPbxStart("refresh:device:xml:" + GetDeviceInfo().GetXMLString());
        }

        public DeviceInfo GetDeviceInfo()
        {
            // IsDowning is true while a run's thread is set.
            return new DeviceInfo { Num = Num, ID = ServerID, DeviceMAC = ServerMAC, DeviceName = ServerName, DeviceDomain = ServerDomain,
                DeviceID = Deviceid, InviteCode = Invitecode, DeviceAddress = ServerAddress, DeviceIP = IP, FSPPassword = Fsppassword,
                DevicePassword = ServerPassword, DownDate = Downdate, UpDBDate = Updbdate, TimeSpan = Timespan, NamePwd = Namepwd,
                DeviceType = dectype, SavePath = SavePath, Status = Status, IsDowning = downThread != null, DownPercent = Downpercent };
        }

        public void ShowStatus()
        {
            App.log.Debug("device {0} {1} {2} type {3} ip {4} id {5} downdate {6} timespan {7} status {8} {9}%",
                Num, ServerName, ServerMAC, dectype, IP, Deviceid, Downdate, Timespan, Status, Downpercent);
        }
    }
}
