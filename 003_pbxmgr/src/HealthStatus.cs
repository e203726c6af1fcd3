/*
 * Runs pbxmgr's side of the UDP links and its periodic jobs. keepAlive holds the ports learned
 * from PbxService, and SendToPbxRecord and SendToPbxStart drop messages while the port is 0.
 * ShouldUpload lets StartUploadStat run once a day, and StartUploadStat counts today's records per
 * device into historycount, sending the counts by FSP when RemoteIP is set. CheckDiskAndIP runs
 * from a timer and reports disk and IP state to pbxstart.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using pbxcommon;
using pbxmgr.Utils;

namespace pbxmgr
{
    /// <summary>
    /// Keepalive with PbxService, the messages to pbxrecord and pbxstart, and the daily and
    /// five-minute checks.
    /// </summary>
    public class HealthStatus
    {
        /// <summary>
        /// PbxService's port is fixed; the other ports are learned.
        /// </summary>
        public const int PbxServicePort = 1310;
        public PbxKeepAlive keepAlive = new PbxKeepAlive();
        private DateTime lastUploadDay = DateTime.MinValue;

        /// <summary>
        /// Sends "keepalive:pbxmgr"; PbxService's reply, with the ports of the others, reaches
        /// App.UDPMessageHandle.
        /// </summary>
        public void HeartBeatToPbxService()
        {
            App.udpServ.SendUDPMessage(PbxServicePort, "");
        }

        public void SendToPbxRecord(string msg)
        {
            // Messages sent before a keepalive reply names pbxrecord's port are lost, not queued.
            if (keepAlive.RecordPort > 0)
            {
                App.udpServ.SendUDPMessage(keepAlive.RecordPort, msg);
            }
        }

        public void SendToPbxStart(string msg)
        {
            if (keepAlive.StartPort > 0)
            {
                App.udpServ.SendUDPMessage(keepAlive.StartPort, msg);
            }
        }

        public void ConfigChange()
        {
            // Only the exact value "1" turns conversion on.
            Device.IsConvertMP3 = App.Config.CONVERT2MP3.Equals("1");
            SendToPbxRecord("pbxrecord&readConifg");
        }

        /// <summary>
        /// True on the first call of each day.
        /// </summary>
        public bool ShouldUpload()
        {
            // State is kept per instance: the first call is true, and calls at 09:00 and 15:00 on
            // one day give true, then false.
            if (lastUploadDay == DateTime.Today)
            {
                return false;
            }
            lastUploadDay = DateTime.Today;
            return true;
        }

        /// <summary>
        /// Writes today's record count of each device into historycount and, with RemoteIP set,
        /// puts them there as a file.
        /// </summary>
        public void StartUploadStat(bool force = false)
        {
            string date = DateTime.Now.ToString("yyyy/MM/dd");
            try
            {
                DataTable counts;
                lock (App.dblock)
                {
                    // The LIKE prefix matches only when retime begins with today's date in
                    // "yyyy/MM/dd" form.
                    counts = DbHelperSQLite.Query("select device, count(*) from records where retime like @day group by device;",
                        new SQLiteParameter("@day", date + "%")).Tables[0];
                    // Deleting before inserting makes a second run on the same day replace that
                    // day's rows rather than add to them; dblock is held across all the
                    // statements.
                    DbHelperSQLite.ExecuteSql("delete from historycount where date=@date;", new SQLiteParameter("@date", date));
                    foreach (DataRow row in counts.Rows)
                    {
                        DbHelperSQLite.ExecuteSql("insert into historycount (date,device,count) values (@date,@device,@count);",
                            new SQLiteParameter("@date", date), new SQLiteParameter("@device", row[0]), new SQLiteParameter("@count", row[1]));
                    }
                }
                // force is only logged; it changes nothing else.
                App.log.Debug("upload stat {0} devices {1} force {2}", date, counts.Rows.Count, force);
                if (string.IsNullOrEmpty(App.Config.RemoteIP))
                {
                    return;
                }
                string name = string.Format("{0}_Stat_{1}.log", App.appID, DateTime.Now.ToString("yyyyMMdd"));
                string file = Path.Combine(Path.Combine(App.Config.CUSTOM_PATH, "log"), name);
                // Writes one "date,device,count" line per device; if CUSTOM_PATH/log does not
                // exist the write throws and the catch logs it.
                File.WriteAllLines(file, counts.Rows.Cast<DataRow>().Select(r => string.Format("{0},{1},{2}", date, r[0], r[1])).ToArray());
                // The file is put to RemoteIP on port 9531 under the same name.
                FSPDown.fspput(App.Config.RemoteIP + ":9531", file, name);
            }
            catch (Exception e)
            {
                App.log.Warn("upload stat fail {0}", e.Message);
            }
        }

        /// <summary>
        /// toServer "ip:port" (RemoteIP:9531 when null), date "yyyy/MM/dd" (today when null).
        /// </summary>
        public void StartUploadLog(string toServer, string date)
        {
            if (string.IsNullOrEmpty(toServer))
            {
                if (string.IsNullOrEmpty(App.Config.RemoteIP))
                {
                    App.log.Debug("upload log: no server");
                    return;
                }
                toServer = App.Config.RemoteIP + ":9531";
            }
            DateTime day = DateTime.Today;
            // The date is parsed with DateTime.TryParse; text that does not parse stops the upload
            // with a warning.
            if (!string.IsNullOrEmpty(date) && !DateTime.TryParse(date, out day))
            {
                App.log.Warn("upload log: bad date {0}", date);
                return;
            }
            Program.appOne.toUMS.UploadLog(toServer, day);
        }

        /// <summary>
        /// Tells pbxstart whether the disk of CUSTOM_PATH is nearly full (under 1 GB free) and
        /// whether Config.LocalIP has left this machine.
        /// </summary>
        public void CheckDiskAndIP(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                string path = Path.GetFullPath(App.Config.CUSTOM_PATH);
                // Picks the drive with the longest root that prefixes the path: on Unix both "/"
                // and "/data" prefix "/data/rec", and "/data" wins.
                DriveInfo drive = DriveInfo.GetDrives().Where(d => path.StartsWith(d.RootDirectory.FullName))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault();
                if (drive != null)
                {
                    // The limit is 1024^3 = 1073741824 bytes; either set or clean is sent on every
                    // tick.
                    SendToPbxStart(drive.AvailableFreeSpace < 1024L * 1024 * 1024 ? "event:diskfull:set" : "event:diskfull:clean");
                }
                string ip = App.Config.LocalIP;
                // An empty LocalIP skips the check; while the configured address is missing, the
                // event is sent on every tick.
                if (!string.IsNullOrEmpty(ip) && !new LocalIP().GetAllIPs().Any(i => i.IP == ip))
                {
                    SendToPbxStart("event:ipchange:" + ip);
                }
            }
            catch (Exception ex)
            {
                // Failures such as a drive that is not ready are logged, and the next tick tries
                // again.
                App.log.Warn("CheckDiskAndIP fail {0}", ex.Message);
            }
        }
    }
}
