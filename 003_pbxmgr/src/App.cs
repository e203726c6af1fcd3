/*
 * Runs the recording manager service. The constructor loads configuration and opens the database.
 * Run then starts a UDP command listener, a local HTTP server over the recording folder, license
 * checking and five background threads. Those threads handle heartbeats, device download
 * scheduling, record-log import and a two-step file transfer. Timing_Upload pushes new recordings
 * and voicemails plus a comma-separated index to a remote host, and Timing_CheckUpload moves files
 * listed in index files found in fspd_dir into pbxrecord and writes Record_up_ files that
 * ScanRecordLog imports. Most state lives in static fields shared by these threads, so the
 * constructor must run before Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using pbxcommon;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using pbxmgr.Utils;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;

namespace pbxmgr
{
    /// <summary>
    /// Public static fields hold process-wide state; an instance is needed for the thread methods,
    /// the upload helper and the license callback delegate.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Filled by the constructor with the application base directory; empty until then.
        /// </summary>
        public static string basePath = "";
        public const string VERSION = "2.3.27";
        public const string vDate = "(2021-04-01)";
        /// <summary>
        /// Set near the end of Run from FingerPrint.Value, after the worker threads have already
        /// started.
        /// </summary>
        public static string appID = "";
        public static Log4netLog log = new Log4netLog("pbxmgr");
        public static Cassini.Server Httpserver;
        public static String StateMemMapName = "pbxmgrStateShare";
        /// <summary>
        /// When true, the database backend is not SQLite, the helper executable is started, license
        /// checking and the failed-download timer are skipped, and pbxrecord:conn requests get no
        /// reply.
        /// </summary>
        public static bool RMS = false;
        public static object dblock = new object();
        public static bool readConfig = false;
        public static bool Restart = false;
        /// <summary>
        /// Created by the constructor; prepareRun, the license callback and the upload loops read
        /// and write its string settings.
        /// </summary>
        public static PbxConfig Config;
        /// <summary>
        /// Default record port; prepareRun replaces it with Config.LOCAL_PORT when that parses, and
        /// Run binds the HTTP server and firewall rules to it.
        /// </summary>
        public static int localRecordPort = 1311;
        public static RecordManage recordMgr;
        public static HealthStatus healthStatus;
        public static UDPService udpServ;
        public static HttpProcess http;
        public UploadToUms toUMS;

        /// <summary>
        /// Guards DownQueue; StartOrQueue takes it around the duplicate check and the enqueue.
        /// </summary>
        public static object p2plock = new object();
        public static Queue<Device> DownQueue = new Queue<Device>();
        /// <summary>
        /// StartOrQueue compares this with RecordDownloadTask to decide whether a device may start
        /// downloading now.
        /// </summary>
        public static int p2pdown = 0;
        /// <summary>
        /// Upper bound on downloads started directly by StartOrQueue; prepareRun sets it, falling
        /// back to 5.
        /// </summary>
        public static int RecordDownloadTask = 0;
        public static bool fspFallback = false;
        public static int P2pStartPort = 30172;
        public static int P2pPortNum = 10;
        /// <summary>
        /// prepareRun sets this to P2pStartPort.
        /// </summary>
        public static int p2pPort = 0;
        /// <summary>
        /// HeartBeatRun increments this every five seconds; the debug:heartbeat command reports it.
        /// </summary>
        public static int heartBeatCount = 0;

        /// <summary>
        /// Sets basePath and Config first, then the shared service objects, then opens the
        /// database, so everything exists before Run starts threads.
        /// </summary>
        public App()
        {
            basePath = AppDomain.CurrentDomain.BaseDirectory;
            Config = new PbxConfig();
            recordMgr = new RecordManage();
            udpServ = new UDPService("pbxmgr");
            healthStatus = new HealthStatus();
            log.Debug(String.Format("version {0} {1} {2}", VERSION, vDate, (RMS ? " for rms" : "")));
            // UsingSQLite is the inverse of RMS, and DeviceManage.FromSQLite copies the same
            // choice so devices load from the matching backend.
            MyDB.UsingSQLite = RMS ? false : true;
            MyDB.ConnectDB();
            DeviceManage.FromSQLite = MyDB.UsingSQLite;
        }

        /// <summary>
        /// Starts every service in sequence and never returns. All worker threads are background
        /// threads, so the final loop is what keeps the process running.
        /// </summary>
        public void Run()
        {
            // Must come first so localRecordPort and the P2P settings hold configured values
            // before the firewall rules and HTTP server use them.
            prepareRun();

            // The logging delegates are wired before StartService so the UDP service's own
            // messages reach this log.
            Log4netLog.LDebug = log.Debug;
            Log4netLog.LWarn = log.Warn;
            udpServ.SetDebug(log.Debug);
            udpServ.SetWarn(log.Warn);
            // Every incoming datagram goes to UDPMessageHandle, which may fill a reply.
            udpServ.SetHandle(UDPMessageHandle);
            udpServ.StartService(true);

            http = new HttpProcess();

            // Only the UDP rule is tested; when it is missing, both a UDP and a TCP rule are added
            // for the same port.
            if (!NetFirewall.NetFwPortExist(localRecordPort, "UDP"))
            {
                NetFirewall.NetFwAddPorts("Record UDP Port", localRecordPort, "UDP");
                NetFirewall.NetFwAddPorts("Record TCP Port", localRecordPort, "TCP");
            }

            // The HTTP server serves the pbxrecord folder under the custom path at the root URL on
            // localRecordPort.
            string ApplicationPath = Path.Combine(Config.CUSTOM_PATH, "pbxrecord");
            
            string Host = @"/";
            Httpserver = new Cassini.Server(localRecordPort, Host, ApplicationPath);
            Httpserver.Start();

            toUMS = new UploadToUms(Path.Combine(Config.CUSTOM_PATH, "log"));

            if (RMS)
            {
                // The helper executable is launched only when no process with that name is already
                // running.
                if (Process.GetProcessesByName("JobExecutor").Length == 0)
                {
                    Process.Start(AppDomain.CurrentDomain.BaseDirectory + @"\newrock_rms\JobExecutor.exe");
                }
            }

            // Marks configuration as read before devices load and record import initialises.
            readConfig = true;
            DeviceManage.LoadDevices();
            RecordImport.InitImport();

            // Outside RMS mode the native license library receives the base and log directory
            // paths as bytes in the system default encoding, and reports through callback. If
            // loading or calling the library throws, the failure is only logged, and checkLicense
            // stays false unless callback has already run.
            if(!RMS)
            {
                String licensePath = System.AppDomain.CurrentDomain.BaseDirectory;
                String logFilePath = AppDomain.CurrentDomain.BaseDirectory + @"log\" ;
                
                byte[] bLogFilePath = Encoding.Default.GetBytes(logFilePath);
                byte[] bLicensePath = Encoding.Default.GetBytes(licensePath);

                log.Debug("logFilePath:{0},licensePath:{1}", logFilePath, licensePath);

                try
                {
                    local_license_init(bLicensePath, bLogFilePath, methodCallback);
                    local_license_check();
                    log.Debug("license.dll sucess");
                }
                catch(Exception ex)
                {
                    log.Debug("license.dll fail :{0}", ex.Message);
                }
            }

            // Created up front because Timing_CheckUpload lists files in this folder, and listing
            // a missing folder throws on every pass.
            string fspd_dir = System.IO.Path.Combine(Config.CUSTOM_PATH, "fspd_dir");

            if (!System.IO.Directory.Exists(fspd_dir))
            {
                log.Debug("create dir :{0}", fspd_dir);
                Directory.CreateDirectory(fspd_dir);
            }

            // Each thread runs an endless loop; marking them as background lets the process exit
            // without joining them.
            Thread t1 = new Thread(HeartBeatRun);
            t1.IsBackground = true;
            t1.Start();

            Thread t2 = new Thread(HealthRun);
            t2.IsBackground = true;
            t2.Start();

            Thread t3 = new Thread(ScanRecordLog);
            t3.IsBackground = true;
            t3.Start();

            Thread t4 = new Thread(delegate ()
            {
                Timing_Upload_Func();
            });
            t4.IsBackground = true;
            t4.Start();

            Thread t5 = new Thread(delegate ()
            {
                Timing_CheckUpload_Func();
            });
            t5.IsBackground = true;
            t5.Start();

            appID = pbxmgr.Utils.FingerPrint.Value();

            log.Debug("appID:{0}", appID);

            // Keeps Run from returning; there is no exit path.
            while (true)
            {
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Shape of the callback the native license library uses to deliver the application code
        /// and the license text.
        /// </summary>
        public delegate void MethodCallback(string strApplicationCode, string strLicense);

        /// <summary>
        /// checkLicense, applicationCode, expireTime and licenseConn are written only by callback;
        /// licenseConn stays null until a license within the connection cap is accepted.
        /// </summary>
        public static bool checkLicense;
        public static string applicationCode;
        public static string expireTime;
        public static string licenseConn;

        [DllImport("license.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static void local_license_init(byte[] certspath, byte[] logpath, MethodCallback dllcallback);

        [DllImport("license.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static void local_license_check();

        /// <summary>
        /// Held in an instance field so the delegate passed to native code stays referenced for as
        /// long as this App object exists.
        /// </summary>
        MethodCallback methodCallback = new MethodCallback(callback);

        /// <summary>
        /// Validates the license JSON and sets the connection limit. On every failure path it sets
        /// checkLicense to false, stores the application code and sets Config.MAX_CONN to "0". On
        /// success it records the date text, sets checkLicense to true and caps Config.MAX_CONN at
        /// 800.
        /// </summary>
        public static void callback(string strApplicationCode, string strLicense)
        {
            string concurrent = "";
            string date = "";

            log.Debug("申请码:{0},License:{1}", strApplicationCode, strLicense);

            // An empty or null license is rejected before parsing; expireTime and licenseConn keep
            // their previous values.
            if (String.IsNullOrEmpty(strLicense))
            {
                log.Error("strLicense:{0}", strLicense);
                checkLicense = false;
                applicationCode = strApplicationCode;
                Config.MAX_CONN = "0";
                return;
            }

            try
            {
                // Expects concurrent and date members. A missing member makes the indexer return
                // null and ToString throw, and the outer catch turns that into a failure.
                JObject jsonLicense = JObject.Parse(strLicense);
                concurrent = jsonLicense["concurrent"].ToString();
                date = jsonLicense["date"].ToString();

                // The literal text permanent skips the expiry test. Any other value must parse as
                // a date, and the license counts as expired once the current time is past it.
                if (date.CompareTo("permanent") != 0)
                {
                    DateTime tmpDate = Convert.ToDateTime(date);
                    DateTime curDate = DateTime.Now.AddDays(0);

                    if (curDate.CompareTo(tmpDate) > 0)
                    {
                        log.Error("License date error :{0}", "expire");
                        checkLicense = false;
                        applicationCode = strApplicationCode;
                        expireTime = date;
                        Config.MAX_CONN = "0";
                        return;
                    }
                }

                try
                {
                    // Parsing here only validates; the value is parsed again below. A non-numeric
                    // concurrent also sets licenseConn to "0".
                    int cutmp = Int32.Parse(concurrent);
                }
                catch (Exception ex)
                {
                    log.Error("License Concurrent error :{0}", ex.Message);
                    checkLicense = false;
                    applicationCode = strApplicationCode;
                    Config.MAX_CONN = "0";
                    licenseConn = "0";
                    return;
                }

                // For example, concurrent "300" sets both MAX_CONN and licenseConn to "300".
                // Concurrent "1000" sets MAX_CONN to "800", leaves licenseConn unchanged and still
                // ends as a success.
                if(Int32.Parse(concurrent) <= 800)
                {
                    Config.MAX_CONN = concurrent;
                    licenseConn = concurrent;
                }
                else
                {
                    log.Error("Concurrent max error :{0}", concurrent);
                    Config.MAX_CONN = "800";
                }

                log.Debug("JsonConcurrent:{0}", concurrent);
                log.Debug("JsonDate:{0}", date);
            }
            catch(Exception ex)
            {
                log.Error("License callback error :{0}", ex.Message);
                checkLicense = false;
                applicationCode = strApplicationCode;
                Config.MAX_CONN = "0";
                return;
            }

            // Reached only when no failure path returned.
            expireTime = date;
            checkLicense = true;
            applicationCode = strApplicationCode;
            log.Debug("License check success:{0}", strLicense);
        }

        /// <summary>
        /// Sends new files to the remote host in one batch. Record rows newer than
        /// FSPUploadRecordID come first, and voicemail rows newer than FSPUploadVoicemailID are
        /// read only if the records did not fill the batch. Each file is pushed with
        /// FSPDown.fspcmd, then a comma-separated index of the rows is written and pushed. The two
        /// cursors are saved only when the index upload succeeds, so after a failure the same rows
        /// are selected again on the next cycle.
        /// </summary>
        private void Timing_Upload()
        {
            // Without a remote address nothing is read or sent, and the cursors stay where they
            // are.
            if (string.IsNullOrEmpty(Config.RemoteIP))
            {
                return;
            }

            log.Debug("start Upload file");

            List<string> pathlist = new List<string>();
            List<string> loglist = new List<string>();

            String time = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            string recordid = Config.FSPUploadRecordID;
            string voicemailid = Config.FSPUploadVoicemailID;

            // rid and vmid start at the stored cursors and rise to the highest rowid read from
            // each table.
            int rid = Int32.Parse(recordid);
            int vmid = Int32.Parse(voicemailid);

            try
            {
                int limit_num = 0;
                // The batch size scales with the upload interval in minutes, giving 1000 rows per
                // 120 minutes with integer division. UploadTime 360 gives 3 * 1000 = 3000; 60 is
                // raised to 120 and gives 1000; 200 gives 1 * 1000 = 1000.
                int loop_time = Int32.Parse(Config.UploadTime);

                if (loop_time < 120)
                {
                    loop_time = 120;
                }

                limit_num = (loop_time / 120) * 1000;

                // Each query returns rows with rowid above the stored cursor, capped at limit_num
                // rows.
                string upload_record_id = string.Format("select rowid,device,cpn,cdpn,retime,duration,filename,fullpath from records where rowid > \"{0}\" limit {1};", recordid, limit_num);
                string upload_voicemail_id = string.Format("select rowid,device,cpn,cdpn,retime,duration,filename,fullpath from voicemail where rowid > \"{0}\" limit {1};", voicemailid, limit_num);

                SQLiteDataReader dread = DbHelperSQLite.ExecuteReader(upload_record_id);

                while (dread.Read())
                {
                    List<string> datelist = new List<string>();
                    // Each index line holds eight fields in this order: type ("0" for records, "1"
                    // for voicemail), device, cpn, cdpn, retime, duration, filename and fullpath.
                    // Timing_CheckUpload relies on the device being field 1 and the path being the
                    // last field.
                    string RecordType = "0";
                    string Device = dread["device"].ToString();
                    string Cpn = dread["cpn"].ToString();
                    string Cdpn = dread["cdpn"].ToString();
                    string Retime = dread["retime"].ToString();
                    string Duration = dread["duration"].ToString();
                    string Filename = dread["filename"].ToString();
                    string Fullpath = dread["fullpath"].ToString();
                    string rowid = dread["rowid"].ToString();

                    pathlist.Add(Fullpath);

                    if (rid < Int32.Parse(rowid))
                    {
                        rid = Int32.Parse(rowid);
                    }

                    datelist.Add(RecordType);
                    datelist.Add(Device);
                    datelist.Add(Cpn);
                    datelist.Add(Cdpn);
                    datelist.Add(Retime);
                    datelist.Add(Duration);
                    datelist.Add(Filename);
                    datelist.Add(Fullpath);

                    string tmplist = string.Join(",", datelist.ToArray());
                    loglist.Add(tmplist);

                    // Stops once the batch holds limit_num paths; reaching the limit also skips
                    // the voicemail query below.
                    if (pathlist.Count >= limit_num)
                    {
                        break;
                    }
                }

                dread.Close();

                // The voicemail query carries its own LIMIT of limit_num. With limit_num 1000 and
                // 999 records, the batch can therefore grow to 1999 paths.
                if (pathlist.Count < limit_num)
                {
                    SQLiteDataReader dread2 = DbHelperSQLite.ExecuteReader(upload_voicemail_id);

                    while (dread2.Read())
                    {
                        List<string> datelist = new List<string>();
                        string RecordType = "1";
                        string Device = dread2["device"].ToString();
                        string Cpn = dread2["cpn"].ToString();
                        string Cdpn = dread2["cdpn"].ToString();
                        string Retime = dread2["retime"].ToString();
                        string Duration = dread2["duration"].ToString();
                        string Filename = dread2["filename"].ToString();
                        string Fullpath = dread2["fullpath"].ToString();
                        string rowid = dread2["rowid"].ToString();

                        pathlist.Add(Fullpath);

                        if (vmid < Int32.Parse(rowid))
                        {
                            vmid = Int32.Parse(rowid);
                        }

                        datelist.Add(RecordType);
                        datelist.Add(Device);
                        datelist.Add(Cpn);
                        datelist.Add(Cdpn);
                        datelist.Add(Retime);
                        datelist.Add(Duration);
                        datelist.Add(Filename);
                        datelist.Add(Fullpath);

                        string tmplist = string.Join(",", datelist.ToArray());
                        loglist.Add(tmplist);
                    }

                    dread2.Close();
                }

                if (pathlist.Count == 0)
                {
                    log.Debug("no file need to be uploaded");
                    return;
                }

                log.Debug("will put {0} files to remote", pathlist.Count);

                // Each file goes to port 9531 on RemoteIP from the next local P2P port, named by
                // its bare file name. Only the index upload below decides whether the cursors
                // advance.
                foreach (string path in pathlist)
                {
                    log.Debug("need upload filePath:{0}", path);
                    string filename = Path.GetFileName(path);
                    string para2 = String.Format(@"-ip {3}:9531 -port {0} -put ""{1}"" -s {2}", FSPDown.NextP2PLocalPort(), path, filename, Config.RemoteIP);
                    log.Debug("para2:{0}", para2);
                    FSPDown.fspcmd(para2);
                }

            }
            catch (Exception ex)
            {
                // An error while selecting or sending returns before the index is written, so the
                // cursors keep their old values.
                log.Error("record upload error :{0}", ex.Message);
                return;
            }

            try
            {
                
                String filetime = System.DateTime.Now.ToString("yyyyMMdd");
                string upload_file = Path.Combine(Config.CUSTOM_PATH, "log");

                // Takes the first IPv4 address of this host for the index file name; it stays
                // empty if there is none.
                String hostip = "";
                foreach (var addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (addr.AddressFamily.ToString() == "InterNetwork")
                    {
                        hostip = addr.ToString();
                        break;
                    }
                }

                // Milliseconds since the Unix epoch in UTC keep each index file name distinct. The
                // resulting host_ms_Record_yyyyMMdd.log shape also fits the *_Record_*.log pattern
                // that Timing_CheckUpload lists.
                TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                String timestamp = Convert.ToInt64(ts.TotalMilliseconds).ToString();

                String upload_filename = string.Format("{0}_{1}_Record_{2}.log",hostip,timestamp, filetime);
                String log_fullpath = Path.Combine(upload_file, upload_filename);
                // Opened in append mode and closed before the upload, so the whole index is on
                // disk when it is sent.
                StreamWriter sw = new StreamWriter(log_fullpath, true);

                foreach (string path in loglist)
                {
                    sw.WriteLine(path);
                }

                sw.Close();
                {
                    string para = String.Format(@"-ip {3}:9531 -port {0} -put ""{1}"" -s {2}", FSPDown.NextP2PLocalPort(), log_fullpath, upload_filename, Config.RemoteIP);

                    log.Debug("para:{0}", para);

                    {
                        string str = FSPDown.fspcmd(para);
                        // An empty reply, or one containing Failed or failed, counts as a failed
                        // upload; the index file is then kept in the log folder.
                        if (str.Contains("Failed") || str.Contains("failed") || string.IsNullOrEmpty(str))
                        {
                            log.Debug("upload record fail :{0}", str);
                        }
                        else
                        {
                            log.Debug("upload record success :{0}", str);

                            // On success the local index file is removed and both cursors advance
                            // to the highest rowids read in this batch.
                            DeleteDirectory(upload_file, log_fullpath);

                            Config.FSPUploadVoicemailID = vmid.ToString();
                            Config.FSPUploadRecordID = rid.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("log file upload error : {0}", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Runs Timing_Upload once at thread start and then once every UploadTime minutes, with a
        /// floor of 120 minutes. The setting is re-read each cycle, so a change takes effect after
        /// the current sleep; 120 minutes sleeps 120 * 60 * 1000 = 7,200,000 ms.
        /// </summary>
        private void Timing_Upload_Func()
        {
            int upload_time = 0;

            while (true)
            {
                upload_time = Int32.Parse(Config.UploadTime);

                if (upload_time < 120)
                {
                    upload_time = 120;
                }

                Timing_Upload();

                Thread.Sleep(upload_time * 60 * 1000);
            }
        }

        /// <summary>
        /// Same loop for CheckTime, but only zero is replaced by 120; any other value is used as
        /// given.
        /// </summary>
        private void Timing_CheckUpload_Func()
        {
            int check_time = 0;

            while (true)
            {
                check_time = Int32.Parse(Config.CheckTime);

                if (check_time == 0)
                {
                    check_time = 120;
                }

                Timing_CheckUpload();

                Thread.Sleep(check_time * 60 * 1000);
            }
        }

        /// <summary>
        /// Processes index files named *_Record_*.log in fspd_dir. Each line's file is moved from
        /// fspd_dir into pbxrecord under its original relative folder, and the line is rewritten
        /// with the new path into a temporary file in the log folder. That file is then renamed to
        /// Record_up_&lt;timestamp&gt;&lt;count&gt;.log for ScanRecordLog, device names are
        /// recorded and the index is deleted. Lines whose file is missing, or whose path resolves
        /// outside either folder, are dropped.
        /// </summary>
        private void Timing_CheckUpload()
        {
            log.Debug("Start CheckUpload");
            try
            {
                DateTime currentTime = System.DateTime.Now;
                // One timestamp serves the whole pass, and count keeps the final names apart. With
                // timestamp 5000 and two index files, the results are Record_up_50001.log and
                // Record_up_50002.log.
                int timestamp = GetTimeStamp(currentTime);
                string path = System.IO.Path.Combine(Config.CUSTOM_PATH, "fspd_dir");
                string recordFolder = System.IO.Path.Combine(Config.CUSTOM_PATH, "pbxrecord");

                {
                    List<string> deviceName = new List<string>();
                    string[] list = System.IO.Directory.GetFiles(path, "*_Record_*.log");

                    if (list.Length == 0)
                    {
                        log.Debug("not need handle file");
                        return;
                    }
                    else
                    {
                        log.Debug("need handle file");
                    }

                    try
                    {
                        // 遍历每一个文本文件
                        int count = 0;
                        foreach (string cur_file in list)
                        {
                            count++;

                            StreamReader sr = new StreamReader(cur_file);

                            // The .tmp suffix keeps this file out of ScanRecordLog's
                            // Record_up_*.log scan until the rename below.
                            string filename = String.Format(@"Record_up_{0}.log.tmp", timestamp);
                            string destinationPath = System.IO.Path.Combine(Config.CUSTOM_PATH, "log");
                            string destinationFilePath = System.IO.Path.Combine(destinationPath, filename);

                            StreamWriter sw = new StreamWriter(destinationFilePath, true);

                            try
                            {
                                while (!sr.EndOfStream)
                                {
                                    string[] fileLinelist = sr.ReadLine().Split(',');

                                    // The device name is collected for every line, including lines
                                    // that are skipped later.
                                    string device = fileLinelist[1];
                                    deviceName.Add(device);

                                    // ..\pbxrecord\SIP_101\20150113-143357_21113044528.wav
                                    string recordImportPath = fileLinelist.Last();
                                    // Keeps what follows the last \pbxrecord\ segment; for the
                                    // path in the comment above that is SIP_101 plus the file
                                    // name. The uploaded copy is looked up in fspd_dir by file
                                    // name alone.
                                    string newPath = Regex.Split(recordImportPath, @"\\pbxrecord\\", RegexOptions.RightToLeft).Last();

                                    string fspdFile = String.Format(@"{0}\{1}", path, newPath.Substring(newPath.LastIndexOf('\\') + 1));

                                    // The two IsUnderFolder checks keep both the source and the
                                    // destination inside their folders after path resolution. A
                                    // line failing either check is neither written nor moved.
                                    if (!IsUnderFolder(path, fspdFile))
                                    {
                                        log.Warn(string.Format("file path outside folder, skip:{0}", recordImportPath));
                                        continue;
                                    }

                                    if (!System.IO.File.Exists(fspdFile))
                                    {
                                        log.Info(string.Format("file not exit, skip:{0}", fspdFile));
                                        continue;
                                    }

                                    // Drops the old path field and appends the new path under
                                    // pbxrecord, so the other fields keep their order and the new
                                    // location is last.
                                    ArrayList tmp = new ArrayList(fileLinelist);
                                    tmp.Remove(recordImportPath);
                                    string result = System.IO.Path.Combine(recordFolder, newPath);

                                    if (!IsUnderFolder(recordFolder, result))
                                    {
                                        log.Warn(string.Format("record path outside folder, skip:{0}", recordImportPath));
                                        continue;
                                    }

                                    tmp.Add(result);

                                    string wr = string.Join(",", tmp.ToArray());
                                    sw.WriteLine(wr);
                                    // File.Move does not create directories, so the device
                                    // subfolder is created first; SIP_101\x.wav gives
                                    // pbxrecord\SIP_101.
                                    string logpath = recordFolder + "\\" + newPath.Substring(0, newPath.LastIndexOf('\\'));

                                    if (!Directory.Exists(logpath))
                                    {
                                        log.Debug("create dir :{0}", logpath);
                                        Directory.CreateDirectory(logpath);
                                    }

                                    // File.Move throws if the destination already exists. The
                                    // catch below then closes both streams and leaves the index
                                    // file in place.
                                    System.IO.File.Move(fspdFile, result);

                                    log.Debug(string.Format("move :{0} to {1}", fspdFile, result));
                                }

                                sr.Close();
                                sw.Close();

                                // Device names are recorded only after a whole index file
                                // succeeds, and the list is cleared before the next file.
                                addDeviceNameShow(deviceName);
                                deviceName.Clear();

                                // The index is deleted only after its Record_up file exists. A
                                // failure part way leaves the index for the next pass, where lines
                                // already moved are skipped as missing.
                                System.IO.File.Move(destinationFilePath, string.Format("{0}\\Record_up_{1}{2}.log", destinationPath, timestamp, count));
                                System.IO.File.Delete(cur_file);
                            }
                            catch (Exception ex)
                            {
                                log.Error("CheckUpload error :{0}", ex.Message);
                                sr.Close();
                                sw.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("read log file and write new log file error :{0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("CheckUpload error:{0}", ex.Message);
            }
        }

        /// <summary>
        /// Resolves both paths and checks that the candidate starts, ignoring case, with baseDir
        /// plus exactly one trailing separator. With base C:\r the root is C:\r\, so C:\r\a.wav
        /// passes while C:\r2\a.wav and C:\r\..\a.wav fail.
        /// </summary>
        private static bool IsUnderFolder(string baseDir, string candidate)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calls AddUploadDeviceInfo once per entry, duplicates included, because
        /// Timing_CheckUpload adds a name for every line it reads.
        /// </summary>
        public void addDeviceNameShow(List<string> deviceNames)
        {
            foreach (string one in deviceNames)
            {
                log.Debug("add upload device name :{0}", one);
                OtherdbManage.AddUploadDeviceInfo(one);
            }
        }

        /// <summary>
        /// Copies rather than moves, so the source file stays. An existing destination is deleted
        /// first; otherwise the folder is derived by stripping the last backslash segment
        /// (C:\a\b\f.wav gives C:\a\b) and created. Only IOException is caught.
        /// </summary>
        public static void MoveFile(string fromPath, string toPath)
        {
            FileInfo fromFileInfo = new FileInfo(fromPath);
            FileInfo toFileInfo = new FileInfo(toPath);
            
            try
            {
                if(System.IO.File.Exists(toPath))
                {
                    toFileInfo.Delete();
                }
                else
                {
                    // Determine whether the directory exists.
                    string tmpNewFileName = toPath.Split('\\').Last();
                    
                    string tmpNewFolder = toPath.Replace("\\" + tmpNewFileName, "");
                    
                    log.Debug("test tmpNewFileName: {0} tmpNewFolder: {1}.", tmpNewFileName, tmpNewFolder);
                    
                    if (!System.IO.Directory.Exists(tmpNewFolder))
                    {
                        DirectoryInfo folder = new DirectoryInfo(tmpNewFolder);
                        folder.Create();
                    }
                }

                fromFileInfo.CopyTo(toPath);
                log.Debug("{0} was copied to {1}.", fromPath, toPath);
            }
            catch (IOException ioex)
            {
                log.Error(ioex.Message);
            }
        }

        /// <summary>
        /// Deletes the entry in directoryPath whose path text equals fileName exactly, whether a
        /// file or a subdirectory (a subdirectory is removed recursively). The listings prefix each
        /// name with directoryPath as passed, so fileName must be built from that same directory,
        /// as Timing_Upload does with Path.Combine. The listing is read again on every iteration.
        /// </summary>
        public static void DeleteDirectory(string directoryPath, string fileName)
        {
            for (int i = 0; i < Directory.GetFiles(directoryPath).ToList().Count; i++)
            {
                if (Directory.GetFiles(directoryPath)[i] == fileName)
                {
                    File.Delete(fileName);
                }
            }
            for (int j = 0; j < Directory.GetDirectories(directoryPath).ToList().Count; j++)
            {
                if (Directory.GetDirectories(directoryPath)[j] == fileName)
                {
                    Directory.Delete(fileName, true);
                }
            }
        }

        /// <summary>
        /// Each numeric setting falls back to a default, written back to Config as text, when it
        /// does not parse: record port 1311, P2P start port 30172, port count 10 and download tasks
        /// 5.
        /// </summary>
        void prepareRun()
        {
            // TryParse sets the out field to 0 on failure, so each default is assigned again
            // explicitly.
            if (!int.TryParse(Config.LOCAL_PORT, out localRecordPort))
            {
                localRecordPort = 1311;
                Config.LOCAL_PORT = "1311";
            }

            if (!int.TryParse(Config.P2pStartPort, out P2pStartPort))
            {
                P2pStartPort = 30172;
                Config.P2pStartPort = "30172";
            }
            
            if (!int.TryParse(Config.P2pPortNum, out P2pPortNum))
            {
                P2pPortNum = 10;
                Config.P2pPortNum = "10";
            }

            if (!int.TryParse(Config.RecordDownloadTask, out RecordDownloadTask))
            {
                RecordDownloadTask = 5;
                Config.RecordDownloadTask = "5";
            }

            log.Debug("IP:{0}, MAC:{1}", Config.LocalIP, Config.LocalMAC);
            p2pPort = P2pStartPort;
            log.Debug("LOCAL_PORT:{0}, P2pStartPort:{1}, P2pPortNum:{2}, RecordDownloadTask:{3}",
                        localRecordPort, P2pStartPort, P2pPortNum, RecordDownloadTask);

            // LastUsePort defaults to LOCAL_PORT, which has already been corrected above if it was
            // invalid.
            if (String.IsNullOrEmpty(Config.LastUsePort))
            {
                Config.LastUsePort = Config.LOCAL_PORT;
            }
        }

        /// <summary>
        /// Dispatches a datagram by prefix. keepalive, configuration-change and pbxrecord:conn
        /// messages are handled here with an empty reply; anything else goes to HandleCmdMsg, which
        /// may fill resp.
        /// </summary>
        public void UDPMessageHandle(string remote, string message, out string resp)
        {
            resp = "";
            if (message.StartsWith("keepalive"))
            {
                healthStatus.keepAlive.ParseKeepAlivePort(message);
            }
            else if (message.StartsWith("event:configChange:pbxstart"))
            {
                healthStatus.SendToPbxRecord("pbxrecord&readConifg");
            }
            else if (message.StartsWith("pbxrecord:conn"))
            {
                // The licensed count is sent only outside RMS mode and only after callback has
                // stored licenseConn; licenseConn "300" sends pbxrecord&conn=300.
                if (RMS)
                {
                    return;
                }

                if (String.IsNullOrEmpty(licenseConn))
                {
                    return;
                }

                String connStr = string.Format("pbxrecord&conn={0}", licenseConn);
                healthStatus.SendToPbxRecord(connStr);
            }
            else
            {
                HandleCmdMsg(message, out resp);
            }
        }

        /// <summary>
        /// Returns true when the message is recognised. debug: commands fill resp with counters,
        /// keepalive gets an empty resp, and any text containing &amp; goes to processCmdMsg. Other
        /// text returns false; an unknown debug: command still returns true with an empty resp.
        /// </summary>
        public bool HandleCmdMsg(string recvmsg, out string resp)
        {
            resp = "";
            if (recvmsg.StartsWith("debug:"))
            {
                if (recvmsg.Contains("listDevices"))
                {
                    DeviceManage.ListDevices();
                    resp = string.Format("device count {0}, p2pdown {1}, p2pQueue {2}",
                        DeviceManage.allDevices.Count, p2pdown, DownQueue.Count);
                }
                else if (recvmsg.Contains("heartbeat"))
                {
                    resp = string.Format("heartbeat count {0}", heartBeatCount);
                }
            }
            else if (recvmsg.StartsWith("keepalive"))
            {
                resp = "";
            }
            else if (recvmsg.Contains("&"))
            {
                log.Debug("recvmsg cmd:" + recvmsg);
                processCmdMsg(recvmsg);
            }
            else
            {
                return false;
            }

            return true;
        }

        //pbxmgr&upload&stat&to_server=ip:port
        //pbxmgr&upload&log
        void processCmdMsg(string str)//resolve msg from pbxrecord
        {
            // Each branch tests for substrings anywhere in the message, in this order, so a
            // message containing both upload and stat takes the stat branch. The pbxrecord
            // readConifg branch deliberately does nothing.
            log.Debug("processCmdMsg:{0}", str);
            try
            {
                if (str.Contains("pbxrecord") && str.Contains("readConifg"))//pbxrecord&readConifg
                {
                }
                else if (str.Contains("notify") && str.Contains("cfgchange"))//pbxmgr&notify&cfgchange
                {
                    healthStatus.ConfigChange();
                }
                else if (str.Contains("upload") && str.Contains("stat"))//pbxmgr&upload&stat
                {
                    healthStatus.StartUploadStat(true);
                }
                else if (str.Contains("upload") && str.Contains("log"))//pbxmgr&upload&log
                {
                    string toServer, date;
                    
                    if (str.Contains("date"))//date=2014/11/15
                    {
                        // Each value is taken from the &-separated segment that contains the key,
                        // after its first =. pbxmgr&upload&log&to_server=host:9000 passes
                        // "host:9000" and a null date. If two segments contain the key,
                        // SingleOrDefault throws and the catch logs a warning.
                        string date_tmp = str.Split('&').SingleOrDefault(s => s.Contains("date"));
                        date = date_tmp.Substring(date_tmp.IndexOf("=") + 1);
                    }
                    else
                    {
                        date = null;
                    }

                    if (str.Contains("to_server"))//to_server=ip:port
                    {
                        string ss = str.Split('&').SingleOrDefault(s => s.Contains("to_server"));

                        toServer = ss.Substring(ss.IndexOf("=") + 1);
                    }
                    else
                    {
                        toServer = null;
                    }

                    healthStatus.StartUploadLog(toServer, date);
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        void heartBeat(object sender, System.Timers.ElapsedEventArgs e)
        {
            healthStatus.HeartBeatToPbxService();
        }

        /// <summary>
        /// Sends one heartbeat every five seconds forever, incrementing the counter before each
        /// send.
        /// </summary>
        void HeartBeatRun()
        {
            while (true)
            {
                ++heartBeatCount;
                healthStatus.HeartBeatToPbxService();
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Runs every minute from HealthRun and walks a ToList copy of allDevices, so the
        /// collection may change during the walk. Devices of the first type checked are throttled
        /// through StartOrQueue; those of the second type call DownBackupRecord directly, without
        /// going through StartOrQueue.
        /// </summary>
        void checkRecordDownloadTask(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                int cnt = 0;
                foreach (Device dev in DeviceManage.allDevices.ToList())
                {
                    ++cnt;
                    if (dev.dectype == (int)DeviceType.DLINK_DWS1008)
                    {
                        if (dev.ShouldDownloadNow())
                        {
                            StartOrQueue(dev);
                        }
                        else
                        {
                            //device context time not reach yet, do nothing
                        }
                    }
                    else if (dev.dectype == (int)DeviceType.FINGER)
                    {
                        if (dev.ShouldDownloadNow())
                        {
                            dev.DownBackupRecord();
                        }
                    }
                }

                // An empty in-memory list while DeviceCount reports devices triggers a reload from
                // the database.
                if ((cnt == 0) && (DeviceManage.DeviceCount() != 0))
                {
                    DeviceManage.LoadDevices();
                    log.Warn("maybe device context lost, reload from database");
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Starts the device's download while fewer than RecordDownloadTask run, else queues it.
        /// </summary>
        public static void StartOrQueue(Device dev)
        {
            // p2pdown is read without the lock; only the duplicate check and the enqueue happen
            // under p2plock, and Status is set only on the first enqueue.
            if (p2pdown < RecordDownloadTask)
            {
                dev.StartDownRecorder();
            }
            else
            {
                lock (p2plock)
                {
                    if (DownQueue.Contains(dev) == false)
                    {
                        DownQueue.Enqueue(dev);
                        dev.Status = "strRemd86";
                    }
                    else
                    {
                        log.Debug("Device {0} {1} already in downqueue",
                                    dev.DeviceName, dev.ServerMAC);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every five minutes and does nothing unless ShouldUpload allows it. Records are
        /// scanned for deletion before the statistics upload starts.
        /// </summary>
        void reportAndCleanRecord(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!healthStatus.ShouldUpload()) return;

            recordMgr.ScanDeleteRecord();
            healthStatus.StartUploadStat();
        }

        /// <summary>
        /// Sets up three timers: one-minute download checks; a five-minute timer carrying both the
        /// disk and IP check and the report-and-clean handler; and, outside RMS mode, a
        /// thirty-minute retry of failed downloads. The loop keeps the thread from ending.
        /// </summary>
        void HealthRun()
        {
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(checkRecordDownloadTask);
            timer.Interval = 1000 * 60;
            timer.Start();

            System.Timers.Timer timer1 = new System.Timers.Timer();
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(healthStatus.CheckDiskAndIP);
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(reportAndCleanRecord);
            timer1.Interval = 1000 * 60 * 5;
            timer1.Start();

            if (!RMS)
            {
                System.Timers.Timer timer2 = new System.Timers.Timer();
                timer2.Elapsed += new System.Timers.ElapsedEventHandler(recordMgr.StartDownloadFailRecord);
                timer2.Interval = 1000 * 60 * 30;
                timer2.Start();
            }

            while (true)
            {
                Thread.Sleep(1000 * 60);
            }
        }

        /// <summary>
        /// Every ten seconds, imports new lines from the current record log, then from any
        /// Record_up_*.log files. lastrec holds the last line inserted; lines up to and including
        /// the first one containing it are skipped. If an insert fails and the line is not already
        /// stored, processing stops so the line is retried on the next pass. If the line is already
        /// stored, processing continues without moving lastrec.
        /// </summary>
        public void ScanRecordLog()
        {
            string recPath = System.IO.Path.Combine(Config.CUSTOM_PATH, "log");
            string curLogFile = "";
            string lastrec = "";

            log.Debug("ScanRecordLog recPath:{0}, ConnectionString:{1}", recPath, DbHelperSQLite.connectionString);

            while (true)
            {
                Thread.Sleep(10000);
                // The names differ on the first pass, since curLogFile starts empty. GetLastRecord
                // then supplies both the last stored line and the file to read, and that file
                // replaces today's name.
                string todayRecFile = string.Format(@"{0}\Record_{1}.log", recPath, DateTime.Now.ToString("yyyyMMdd"));
                if (string.Compare(curLogFile, todayRecFile) != 0)
                {
                    RecordInfo.GetLastRecord(out lastrec, out curLogFile);
                    todayRecFile = curLogFile;
                }

                try
                {
                    string tmpRecord = string.Empty;
                    List<string> recordList = new List<string>();

                    if (File.Exists(todayRecFile))
                    {
                        // FileShare.ReadWrite allows reading while another writer keeps the file
                        // open. Reading stops at the first empty line or at the end of the file.
                        using (StreamReader sr = new StreamReader(new FileStream(todayRecFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                        {
                            tmpRecord = sr.ReadLine();
                            while (!string.IsNullOrEmpty(tmpRecord))
                            {
                                recordList.Add(tmpRecord);
                                tmpRecord = sr.ReadLine();
                            }
                        }

                        if (!string.IsNullOrEmpty(lastrec))
                        {
                            // When lastrec is not found, the whole file is processed again, and
                            // already-stored lines are then passed over through RecordLineExist.
                            int lastindex = recordList.FindIndex(l => l.Contains(lastrec));
                            if (lastindex >= 0)
                            {
                                recordList.RemoveRange(0, lastindex + 1);
                            }
                        }

                        for (int i = 0; i < recordList.Count; i++)
                        {
                            RecordInfo rec = new RecordInfo(recordList[i]);
                            if (rec.valid)
                            {
                                if (rec.InsertDB())
                                {
                                    lastrec = recordList[i];
                                }
                                else if (!RecordInfo.RecordLineExist(recordList[i]))
                                {
                                    break;
                                }
                            }
                            else
                            {
                                log.Warn("Error format:" + recordList[i]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Warn(ex.Message);
                }

                try
                {
                    // These files come from Timing_CheckUpload and share the same lastrec as the
                    // daily log.
                    string[] upFilePath = Directory.GetFiles(recPath, "Record_up_*.log");
                    foreach (string str in upFilePath)
                    {
                        string tmpUpRec = string.Empty;
                        List<string> upRecordList = new List<string>();

                        if (File.Exists(str))
                        {
                            using (StreamReader sr = new StreamReader(str, Encoding.UTF8))
                            {
                                tmpUpRec = sr.ReadLine();
                                while (!string.IsNullOrEmpty(tmpUpRec))
                                {
                                    upRecordList.Add(tmpUpRec);
                                    tmpUpRec = sr.ReadLine();
                                }
                            }

                            if (!string.IsNullOrEmpty(lastrec))
                            {
                                int lastindex = upRecordList.FindIndex(l => l.Contains(lastrec));

                                if (lastindex >= 0)
                                {
                                    upRecordList.RemoveRange(0, lastindex + 1);
                                }
                            }

                            for (int i = 0; i < upRecordList.Count; i++)
                            {
                                RecordInfo rec = new RecordInfo(upRecordList[i]);

                                if (rec.valid)
                                {
                                    if (rec.InsertDB())
                                    {
                                        lastrec = upRecordList[i];
                                    }
                                    else if (!RecordInfo.RecordLineExist(upRecordList[i]))
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    log.Warn("Error format:" + upRecordList[i]);
                                }
                            }

                            // Renaming with a seconds suffix moves the file out of the
                            // Record_up_*.log pattern, so later scans do not read it again.
                            File.Move(str, string.Format("{0}.{1}", str, GetTimeStamp(DateTime.Now)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Warn(ex.Message);
                }
            }
        }

        //for test
        public void TestCode()
        {
            // Looks up the stored full path for one fixed file name and logs it; a null result
            // means no matching row.
            Object test = MyDB.GetSingle("SELECT fullpath FROM records WHERE filename='201_211_20181029-141139_21046.mp3';");
            if (test != null)
            {
                log.Debug("get file path {0}", (string)test);
            }
            else
            {
                log.Debug("get file path fail");
            }
        }

        /// <summary>
        /// Returns whole seconds from the Unix epoch shifted eight hours later, computed from dt as
        /// given, with Convert.ToInt32 rounding to the nearest second. A dt 100 seconds past that
        /// start returns 100. Callers use the value only to make file names distinct.
        /// </summary>
        int GetTimeStamp(DateTime dt)
        {
            DateTime dateStart = new DateTime(1970, 1, 1, 8, 0, 0);

            return Convert.ToInt32((dt - dateStart).TotalSeconds);
        }
    }
}
