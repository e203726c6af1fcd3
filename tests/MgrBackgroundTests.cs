/*
 * Exercises pbxmgr's background work inside the shared MgrFixture process. This covers record-log
 * import, P2P downloads through the FSP tool, the download queue and port rotation, retention
 * cleanup, uploads, the check of received uploads, health events and UDP commands. Much of this
 * runs on timers or worker threads. Tests therefore call private timer methods on mgr.App by
 * reflection, or poll with MgrFixture.WaitFor until the database or file system shows the result.
 * Static App settings a test changes are set back afterwards, because every class in the pbxmgr
 * collection sees them.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using pbxcommon;
using pbxmgr;
using pbxmgr.Utils;
using Xunit;

namespace pbxrecord.Tests
{
    [Collection("pbxmgr")]
    public class MgrBackgroundTests
    {
        readonly MgrFixture mgr;

        public MgrBackgroundTests(MgrFixture fixture)
        {
            mgr = fixture;
        }

        /// <summary>
        /// Converts a scalar SQL result, such as count(*), to int.
        /// </summary>
        static object Count(string sql)
        {
            return Convert.ToInt32(MyDB.GetSingle(sql));
        }

        [Fact]
        public void RecordLogs_ReachTheDatabaseOnceAndUpLogsAreRenamed()
        {
            // Lines are appended to today's Record_yyyyMMdd.log in the log folder, and the test
            // waits for the manager to pick them up.
            string log = Path.Combine(mgr.Custom, "log");
            // The broken line sits between two valid ones. A leading 0 sends a row to records, and
            // a leading 1 sends it to voicemail.
            File.AppendAllText(Path.Combine(log, "Record_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                "0,logdev,11,12,2024/05/01 10:00:00,00:00:03,log_1.wav,/x/log_1.wav\n" +
                "broken line\n" +
                "1,logdev,11,12,2024/05/01 10:01:00,00:00:04,vm_1.wav,/x/vm_1.wav\n");
            // A Record_up_*.log file is imported as well and is expected to be renamed with an
            // extra suffix afterwards.
            File.WriteAllText(Path.Combine(log, "Record_up_1.log"), "0,updev,21,22,2024/05/02 10:00:00,00:00:05,up_1.wav,/x/up_1.wav\n");
            // Waits up to 30 s for both the voicemail row and the up-log row to appear.
            MgrFixture.WaitFor(() => MyDB.Exist("select * from voicemail where filename='vm_1.wav'") && MyDB.Exist("select * from records where filename='up_1.wav'"), 30);
            // log_1.wav must appear in records exactly once, so scanning today's log again must
            // not insert its lines twice.
            Assert.Equal(1, Count("select count(*) from records where filename='log_1.wav'"));
            Assert.False(File.Exists(Path.Combine(log, "Record_up_1.log")));
            Assert.Single(Directory.GetFiles(log, "Record_up_1.log.*"));
        }

        [Fact]
        public void P2PDownload_FetchesTheFoldersFromTheDateAndTellsPbxstart()
        {
            // Three date folders are created under the FSP root for device ID DEVP2P. The folder
            // dated before the start date must not be downloaded.
            MgrApiTests.WriteWav(Path.Combine(mgr.FspRoot, "DEVP2P", "20240101", "100_200_20240101-101010_1.wav"), 1);
            MgrApiTests.WriteWav(Path.Combine(mgr.FspRoot, "DEVP2P", "20240102", "100_200_20240102-101010_2.wav"), 1);
            MgrApiTests.WriteWav(Path.Combine(mgr.FspRoot, "DEVP2P", "20231231", "100_200_20231231-101010_3.wav"), 1);
            DeviceInfo info = new DeviceInfo { DeviceMAC = "P2PDOWN1", DeviceName = "down1", DeviceID = "DEVP2P", FSPPassword = "pw", DeviceType = 2, SavePath = "down1" };
            mgr.Post("device?action=add", info.GetXMLString());
            using (UdpClient pbxstart = MgrApiTests.PbxStartSocket())
            {
                // The download starts at 2024/01/01. downdate in p2pdevices ends as the newest
                // folder fetched, 20240102, which is the value the wait looks for.
                Assert.Equal("ok", mgr.Post("device?action=download_records&date=2024/01/01", info.GetXMLString()));
                MgrFixture.WaitFor(() => "20240102".Equals(MyDB.GetSingle("select downdate from p2pdevices where mac='P2PDOWN1'")), 60);
                // Substring(19) drops the 19-character prefix refresh:device:xml:. The XML sent to
                // pbxstart carries the DeviceID as DeviceAddress.
                DeviceInfo refresh = DeviceInfo.ReadFromXML(MgrApiTests.Receive(pbxstart, "refresh:device:xml:").Substring(19));
                Assert.Equal("P2PDOWN1", refresh.DeviceMAC);
                Assert.Equal("pw", refresh.FSPPassword);
                Assert.Equal("DEVP2P", refresh.DeviceAddress);
            }
            // Files land under Custom/pbxrecord/<SavePath>/<date>/. The 20231231 folder is
            // skipped, and two records rows are written.
            Assert.True(File.Exists(Path.Combine(mgr.Custom, "pbxrecord", "down1", "20240102", "100_200_20240102-101010_2.wav")));
            Assert.False(Directory.Exists(Path.Combine(mgr.Custom, "pbxrecord", "down1", "20231231")));
            Assert.Equal(2, Count("select count(*) from records where device='down1'"));
            Device dev = DeviceManage.allDevices.Single(d => d.ServerMAC == "P2PDOWN1");
            Assert.Equal(100, dev.Downpercent);
            // p2pdown reaching 0 means no download is still active. After that, updbdate is
            // expected to be set.
            MgrFixture.WaitFor(() => App.p2pdown == 0, 10);
            Assert.NotEqual("", MyDB.GetSingle("select updbdate from p2pdevices where mac='P2PDOWN1'"));

            // Two failed days are added: one whose folder exists and one with no folder. The retry
            // removes the first row and raises the second row's downcount from 1 to 2.
            MyDB.ExecuteSql("insert into failrecord values ('P2PDOWN1', '20240101', 'down1', 1)");
            MyDB.ExecuteSql("insert into failrecord values ('P2PDOWN1', '20991231', 'down1', 1)");
            App.recordMgr.StartDownloadFailRecord(null, null);
            Assert.False(MyDB.Exist("select * from failrecord where date='20240101'"));
            Assert.Equal(2, Count("select downcount from failrecord where date='20991231'"));
        }

        [Fact]
        public void FspListing_LongerThanThePipeIsReadWhole()
        {
            // 2000 folders make the listing longer than a pipe buffer. fspcmd must keep reading
            // while the tool runs to reach the final [end] marker.
            string remote = Path.Combine(mgr.FspRoot, "biglist");
            Directory.CreateDirectory(remote);
            for (int i = 0; i < 2000; i++)
            {
                Directory.CreateDirectory(Path.Combine(remote, "2024" + i));
            }
            Assert.EndsWith("[end]", FSPDown.fspcmd("-ip biglist:9531 -ls /").Trim());
            FSPDown lister = new FSPDown("-ip biglist:9531 -ls /");
            lister.Run();
            // FSPDown parses the same listing into dirs, one entry per folder.
            Assert.Equal(2000, lister.dirs.Count);
        }

        [Fact]
        public void Downloads_BeyondRecordDownloadTaskWaitInTheQueue()
        {
            Device dev = new Device { ServerMAC = "QUEUED", ServerName = "queued" };
            int task = App.RecordDownloadTask;
            // With RecordDownloadTask at 0 no download may start, so the device is queued. The
            // second call must not add it a second time.
            App.RecordDownloadTask = 0;
            App.StartOrQueue(dev);
            App.StartOrQueue(dev);
            // The limit is restored before the assertions and the queue is cleared at the end, so
            // other tests start from the usual state.
            App.RecordDownloadTask = task;
            Assert.Equal(1, App.DownQueue.Count(d => d == dev));
            Assert.Equal("strRemd86", dev.Status);
            App.DownQueue.Clear();
        }

        [Fact]
        public void ShouldDownloadNow_AfterTimespanHours()
        {
            // Timespan 0 does not trigger a download, and 1 triggers with no last-update time.
            // With 2, an Updbdate 1 h old does not trigger but one 3 h old does.
            Assert.False(new Device { Timespan = 0 }.ShouldDownloadNow());
            Assert.True(new Device { Timespan = 1 }.ShouldDownloadNow());
            Assert.False(new Device { Timespan = 2, Updbdate = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") }.ShouldDownloadNow());
            Assert.True(new Device { Timespan = 2, Updbdate = DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss") }.ShouldDownloadNow());
        }

        [Fact]
        public void NextP2PLocalPort_WrapsAfterPortNum()
        {
            // The three static port settings are saved and restored at the end so later downloads
            // use the real range.
            int start = App.P2pStartPort, num = App.P2pPortNum, port = App.p2pPort;
            App.P2pStartPort = App.p2pPort = 100;
            App.P2pPortNum = 3;
            // Starting at 100 with 3 ports, successive calls give 100, 101 and 102, then wrap back
            // to 100.
            Assert.Equal(new[] { 100, 101, 102, 100 }, Enumerable.Range(0, 4).Select(i => FSPDown.NextP2PLocalPort()));
            App.P2pStartPort = start;
            App.P2pPortNum = num;
            App.p2pPort = port;
        }

        [Fact]
        public void ScanDeleteRecord_RemovesRowsAndFilesOlderThanSaveRecordDays()
        {
            string old = Path.Combine(CommonTests.TempDir(), "old.wav");
            File.WriteAllText(old, "x");
            // Adds a 40-day-old record whose fullpath points at a real file, and a 2-day-old
            // voicemail.
            new RecordInfo(string.Format("0,del,1,2,{0},00:00:01,old_del.wav,{1}", DateTime.Now.AddDays(-40).ToString("yyyy/MM/dd HH:mm:ss"), old)).InsertDB();
            new RecordInfo(string.Format("1,del,1,2,{0},00:00:01,new_del.wav,/x/new_del.wav", DateTime.Now.AddDays(-2).ToString("yyyy/MM/dd HH:mm:ss"))).InsertDB();
            // With SaveRecordDays set to none, nothing is deleted.
            App.recordMgr.ScanDeleteRecord();
            Assert.True(MyDB.Exist("select * from records where filename='old_del.wav'"));
            App.Config.SaveRecordDays = "30";
            // With 30 days, the 40-day-old row and its file are removed while the 2-day-old
            // voicemail is kept. The setting returns to none right after.
            App.recordMgr.ScanDeleteRecord();
            App.Config.SaveRecordDays = "none";
            Assert.False(MyDB.Exist("select * from records where filename='old_del.wav'"));
            Assert.False(File.Exists(old));
            Assert.True(MyDB.Exist("select * from voicemail where filename='new_del.wav'"));
        }

        [Fact]
        public void ShouldUpload_OnceADay()
        {
            HealthStatus health = new HealthStatus();
            // A new HealthStatus reports an upload as due once. Asking again on the same day
            // returns false.
            Assert.True(health.ShouldUpload());
            Assert.False(health.ShouldUpload());
        }

        [Fact]
        public void Uploads_PutNewRecordingsAndStatsToRemoteIP()
        {
            string file = Path.Combine(CommonTests.TempDir(), "301_302_20240601-101010_1.wav");
            File.WriteAllText(file, "rec");
            // The record is stamped with today's date so that today's historycount includes it.
            new RecordInfo(string.Format("0,updev,301,302,{0},00:00:01,301_302_20240601-101010_1.wav,{1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), file)).InsertDB();
            App.Config.RemoteIP = "127.0.0.1";
            try
            {
                // Timing_Upload is private and is invoked by reflection on the fixture's App
                // instance instead of waiting for its timer. RemoteIP is cleared in finally so no
                // later test uploads.
                typeof(App).GetMethod("Timing_Upload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mgr.App, null);
                App.healthStatus.StartUploadStat(true);
            }
            finally
            {
                App.Config.RemoteIP = "";
            }
            // Uploads arrive under the FSP root in a folder named after RemoteIP.
            string remote = Path.Combine(mgr.FspRoot, "127.0.0.1");
            Assert.Equal("rec", File.ReadAllText(Path.Combine(remote, "301_302_20240601-101010_1.wav")));
            Assert.Single(Directory.GetFiles(remote, "*_Record_*.log"));
            // After the upload, FSPUploadRecordID holds the highest rowid in records.
            Assert.Equal(MyDB.GetSingle("select max(rowid) from records").ToString(), App.Config.FSPUploadRecordID);
            // StartUploadStat(true) is expected to store today's count for updev, 1, in
            // historycount and to upload a Stat log.
            Assert.Equal(1, Convert.ToInt32(DbHelperSQLite.Query("select count from historycount where device='updev' and date=@date",
                new SQLiteParameter("@date", DateTime.Now.ToString("yyyy/MM/dd"))).Tables[0].Rows[0][0]));
            Assert.Single(Directory.GetFiles(remote, "*_Stat_*.log"));
        }

        [Fact]
        public void CheckUpload_MovesUploadedRecordingsAndWritesAnUpLog()
        {
            // fspd_dir is the incoming upload folder. It receives a wav and a Record log named
            // after the sending server.
            string fspd = Path.Combine(mgr.Custom, "fspd_dir");
            File.WriteAllText(Path.Combine(fspd, "401_402_20240701-101010_1.wav"), "up");
            File.WriteAllText(Path.Combine(fspd, "10.0.0.9_1_Record_20240701.log"),
                @"0,remotedev,401,402,2024/07/01 10:10:10,00:00:01,401_402_20240701-101010_1.wav,C:\rec\pbxrecord\remotedev\20240701\401_402_20240701-101010_1.wav" + "\n");
            // Timing_CheckUpload is expected to move the wav to Custom/pbxrecord/<device>/<date>/,
            // using the device and date folder from the Windows path in the log line. It also
            // creates the device and empties fspd_dir. The records row shows up later, hence the
            // wait.
            typeof(App).GetMethod("Timing_CheckUpload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mgr.App, null);
            Assert.Equal("up", File.ReadAllText(Path.Combine(mgr.Custom, "pbxrecord", "remotedev", "20240701", "401_402_20240701-101010_1.wav")));
            Assert.Empty(Directory.GetFiles(fspd));
            Assert.True(MyDB.Exist("select name from devices where name='remotedev'"));
            MgrFixture.WaitFor(() => MyDB.Exist("select * from records where filename='401_402_20240701-101010_1.wav'"), 30);
        }

        [Fact]
        public void Health_KeepalivePortsAreUsedForTheEventsToPbxstart()
        {
            using (UdpClient pbxstart = MgrApiTests.PbxStartSocket())
            {
                // The first check is expected to send a diskfull event to the pbxstart port.
                App.healthStatus.CheckDiskAndIP(null, null);
                Assert.StartsWith("event:diskfull:", MgrApiTests.Receive(pbxstart, "event:diskfull:"));
                // A changed LocalIP makes the next check report ipchange with the configured
                // value. The setting is cleared right afterwards.
                App.Config.LocalIP = "192.0.2.77";
                App.healthStatus.CheckDiskAndIP(null, null);
                App.Config.LocalIP = "";
                Assert.Equal("event:ipchange:192.0.2.77", MgrApiTests.Receive(pbxstart, "event:ipchange:"));
            }
        }

        [Fact]
        public void UdpCommands_AnswerAndUploadTheLog()
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 5000;
                // ask sends a command to the manager's own UDP port and returns the reply. It
                // throws if nothing comes back within 5 s.
                Func<string, string> ask = msg =>
                {
                    byte[] data = Encoding.Default.GetBytes(msg);
                    client.Send(data, data.Length, "127.0.0.1", App.udpServ.GetServicePort());
                    IPEndPoint from = null;
                    return Encoding.Default.GetString(client.Receive(ref from));
                };
                Assert.StartsWith("heartbeat count ", ask("debug:heartbeat"));
                Assert.StartsWith("device count " + DeviceManage.allDevices.Count, ask("debug:listDevices"));
            }
            App.Config.CONVERT2MP3 = "1";
            // cfgchange makes the manager pick up CONVERT2MP3, which is checked through
            // Device.IsConvertMP3. The upload command asks for the day's log to be sent to the
            // given FSP server.
            App.udpServ.SendUDPMessage(App.udpServ.GetServicePort(), "pbxmgr&notify&cfgchange");
            App.udpServ.SendUDPMessage(App.udpServ.GetServicePort(), "pbxmgr&upload&log&date=" + DateTime.Now.ToString("yyyy/MM/dd") + "&to_server=127.0.0.1:9531");
            MgrFixture.WaitFor(() => Device.IsConvertMP3, 10);
            App.Config.CONVERT2MP3 = "";
            // CONVERT2MP3 is cleared and ConfigChange is called directly so later tests run
            // without conversion.
            App.healthStatus.ConfigChange();
            string remote = Path.Combine(mgr.FspRoot, "127.0.0.1");
            // Waits up to 30 s for exactly one *_log_*.zip in the remote folder.
            MgrFixture.WaitFor(() => Directory.Exists(remote) && Directory.GetFiles(remote, "*_log_*.zip").Length == 1, 30);
        }

        [Fact]
        public void TestRecord_PrintsTheSortedDateFolders()
        {
            // pbxmgr.exe run with the arguments n x prints date folders. The first line starts
            // with 20181221 and the last non-empty line names 20190115, so the listing is sorted
            // ascending.
            string output = CommonTests.RunMono(AppDomain.CurrentDomain.BaseDirectory, "pbxmgr.exe", "n x");
            Assert.StartsWith("dir 7 20181221", output);
            Assert.Contains("dir 7 20190115", output.Split('\n').Last(l => l.Trim() != ""));
        }
    }
}
