/*
 * Drives the pbxmgr HTTP API and its helpers end to end against the shared MgrFixture: users,
 * tokens, organisations, devices, record queries, statistics, folder import, database upgrades and
 * IP-change events. MgrFixture supplies Get and Post against mgr.Url, the Custom data folder and
 * the process-wide App state. Because every class in the pbxmgr collection shares that state,
 * tests delete what they add or use names no other test uses. WriteWav, PbxStartSocket and Receive
 * are also used by MgrBackgroundTests. PbxStartSocket registers a loopback socket as pbxstart's
 * keepalive port, so events pbxmgr sends to pbxstart can be read with Receive.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using pbxcommon;
using pbxmgr;
using pbxmgr.Utils;
using Xunit;

namespace pbxrecord.Tests
{
    /// <summary>
    /// Membership in the pbxmgr collection makes xUnit share one MgrFixture with every other class
    /// in that collection and run those classes one after another.
    /// </summary>
    [Collection("pbxmgr")]
    public class MgrApiTests
    {
        readonly MgrFixture mgr;

        /// <summary>
        /// xUnit injects the collection's fixture, and the constructor only stores it.
        /// </summary>
        public MgrApiTests(MgrFixture fixture)
        {
            mgr = fixture;
        }

        /// <summary>
        /// Writes a silent PCM WAV at 8000 Hz, mono, 16-bit, so one second is 8000 × 2 = 16000 data
        /// bytes. For seconds = 2, data = 32000 and the RIFF size is 36 + 32000 = 32036; the 36
        /// covers the header bytes after that field. The parent folder is created first.
        /// </summary>
        public static void WriteWav(string file, int seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            int data = 16000 * seconds;
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
            }
        }

        public static UdpClient PbxStartSocket()
        {
            // Binding to loopback port 0 picks an unused port. The 30 s timeout bounds how long
            // Receive can wait for an event.
            UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            client.Client.ReceiveTimeout = 30000;
            // Feeding this keepalive string to App.healthStatus.keepAlive records the socket's
            // port as pbxstart's, so messages the manager sends to pbxstart arrive here.
            App.healthStatus.keepAlive.ParseKeepAlivePort("keepalive:pbxstart=" + ((IPEndPoint)client.Client.LocalEndPoint).Port);
            return client;
        }

        /// <summary>
        /// Reads datagrams until one starts with prefix and returns it, dropping every other
        /// message in between. If nothing matching arrives within the socket's receive timeout,
        /// Receive throws a SocketException and the test fails.
        /// </summary>
        public static string Receive(UdpClient client, string prefix)
        {
            while (true)
            {
                IPEndPoint from = null;
                string msg = Encoding.Default.GetString(client.Receive(ref from));
                if (msg.StartsWith(prefix))
                {
                    return msg;
                }
            }
        }

        static List<Device> ListDevices(MgrFixture mgr)
        {
            // The list action answers with XML that XmlSerializer maps straight onto a
            // List<Device>.
            return (List<Device>)new XmlSerializer(typeof(List<Device>)).Deserialize(new StringReader(mgr.Get("device?action=list")));
        }

        [Fact]
        public void Startup_CreatesDatabaseRefusesLicenceAndServesRecordings()
        {
            // The fixture's startup is expected to have created the database at version 1.0.9 with
            // an admin user.
            Assert.Equal("1.0.9", MyDB.GetSingle("select Info from version"));
            Assert.True(MyDB.Exist("select * from userinfo where UserName='admin'"));
            // The licence reply has four '&'-separated fields. The test expects the first to be 0
            // and the second to be non-empty.
            string[] licence = mgr.Get("licence").Split('&');
            Assert.Equal(4, licence.Length);
            Assert.Equal("0", licence[0]);
            Assert.NotEqual("", licence[1]);
            Assert.Equal("ok", mgr.Post("licence?action=import", ""));
            // Files under Custom/pbxrecord are served by their path from the manager's URL. A
            // missing file gives an empty reply, and an unknown API path gives fail.
            File.WriteAllText(Path.Combine(mgr.Custom, "pbxrecord", "served.txt"), "recording");
            Assert.Equal("recording", HttpRequest.Get(mgr.Url + "/served.txt"));
            Assert.Equal("", HttpRequest.Get(mgr.Url + "/missing.txt"));
            Assert.Equal("fail", mgr.Get("nothing"));
        }

        /// <summary>
        /// The three schemas are a version table at 1.0.7; a version table at 1.0.6 plus bare
        /// devices and p2pdevices tables; and no version table at all, with older devices and
        /// records tables. Each schema must end at 1.0.9 with admin's ExtensionInfo set to all.
        /// </summary>
        [Theory]
        [InlineData("CREATE TABLE version(Info varchar(10),Time varchar(20), id varchar(20)); INSERT INTO version (Info) VALUES('1.0.7');")]
        [InlineData("CREATE TABLE version(Info varchar(10),Time varchar(20), id varchar(20)); INSERT INTO version (Info) VALUES('1.0.6');" +
                    "CREATE TABLE devices(id INTEGER, name TEXT); CREATE TABLE p2pdevices(id INTEGER, name TEXT);")]
        [InlineData("CREATE TABLE devices(id INTEGER, name TEXT, address TEXT, domain TEXT, password TEXT, mac TEXT);" +
                    "CREATE TABLE records(device text, cpn text, cdpn text, retime text, duration text, filename text, fullpath text NOT NULL, flag BOOLEAN DEFAULT 1);")]
        public void CheckDBVer_UpgradesAnOlderDatabase(string oldSchema)
        {
            // connectionString is static and used by the whole fixture. It is swapped for a
            // scratch database and restored in finally, even when an assertion fails.
            string old = DbHelperSQLite.connectionString;
            DbHelperSQLite.connectionString = "Data Source=" + Path.Combine(CommonTests.TempDir(), "old.db");
            try
            {
                DbHelperSQLite.ExecuteSql(oldSchema);
                MyDB.CheckDBVer();
                Assert.Equal("1.0.9", DbHelperSQLite.GetSingle("select Info from version"));
                Assert.Equal("all", DbHelperSQLite.GetSingle("select ExtensionInfo from userinfo where UserName='admin'"));
            }
            finally
            {
                DbHelperSQLite.connectionString = old;
            }
        }

        [Fact]
        public void Users_LoginAddUpdateDelete()
        {
            // Only the matching password logs in. An empty account, a wrong password and the
            // literal text UserPassword all fail.
            Assert.Equal("ok", mgr.Post("login", "userAccount=admin&userPassword=123456"));
            Assert.Equal("fail", mgr.Post("login", "userAccount=admin&userPassword=wrong"));
            Assert.Equal("fail", mgr.Post("login", "userAccount=&userPassword="));
            Assert.Equal("fail", mgr.Post("login", "userAccount=admin&userPassword=UserPassword"));
            // extAccountManage lists extensions separated by ';'. Adding a name that already
            // exists fails.
            Assert.Equal("ok", mgr.Post("user?action=add", "userName=bob&userPassword=pw&extAccountManage=201;202"));
            Assert.Equal("fail", mgr.Post("user?action=add", "userName=bob&userPassword=pw&extAccountManage=201"));
            // The user list is made of '&'-separated entries in the form name,password,extensions.
            Assert.Contains("bob,pw,201;202", mgr.Get("user").Split('&'));
            // Renaming a user to a name already taken (admin) fails. Renaming to a free name works
            // and replaces the password and extensions.
            Assert.Equal("fail", mgr.Post("user?action=update", "userName=admin&userPassword=pw2&extAccountManage=all&oldUserName=bob"));
            Assert.Equal("ok", mgr.Post("user?action=update", "userName=rob&userPassword=pw2&extAccountManage=all&oldUserName=bob"));
            Assert.Contains("rob,pw2,all", mgr.Get("user").Split('&'));
            // This update fails: the old name no longer exists after the rename, and
            // extAccountManage is empty.
            Assert.Equal("fail", mgr.Post("user?action=update", "userName=x&userPassword=p&extAccountManage=&oldUserName=bob"));
            // The second delete of the same user fails, which shows the first one removed it.
            Assert.Equal("ok", mgr.Post("user?action=delete", "userName=rob"));
            Assert.Equal("fail", mgr.Post("user?action=delete", "userName=rob"));
        }

        [Fact]
        public void Token_LoginRecordsLogoutAndTenMinuteExpiry()
        {
            // The user manages extension 301, and the record inserted next has 301 as its cpn. The
            // records query below is expected to return that record.
            mgr.Post("user?action=add", "userName=tok&userPassword=pw&extAccountManage=301");
            // The record line fields are type, device, cpn, cdpn, time, duration, file name and
            // full path. A leading 0 makes the line an ordinary record rather than voicemail.
            RecordInfo rec = new RecordInfo("0,devT,301,400,2024/01/01 10:00:00,00:00:05,301_400_tok.wav,/x/301_400_tok.wav");
            rec.InsertDB();
            // A successful token login returns a 32-character token. Logging in again while that
            // token is live fails.
            string token = mgr.Post("token?action=login", "userAccount=tok&userPassword=pw");
            Assert.Equal(32, token.Length);
            Assert.Equal("fail", mgr.Post("token?action=login", "userAccount=tok&userPassword=pw"));
            Assert.Contains("301_400_tok.wav", mgr.Get("token?action=records&token=" + token));
            // type=voicemail lists voicemail instead. This user has none, so the reply is empty
            // rather than fail.
            Assert.Equal("", mgr.Get("token?action=records&type=voicemail&token=" + token));
            Assert.Equal("fail", mgr.Get("token?action=records&token=wrong"));
            // Moving LoginTime back 11 minutes puts it past the ten-minute limit, so the same
            // token is refused afterwards.
            DbHelperSQLite.ExecuteSql("update userinfo set LoginTime=@time where UserName='tok'",
                new SQLiteParameter("@time", DateTime.Now.AddMinutes(-11).ToString("yyyy-MM-dd HH:mm:ss")));
            Assert.Equal("fail", mgr.Get("token?action=records&token=" + token));
            // Logout still accepts the expired token once. A second logout with it fails.
            Assert.Equal("ok", mgr.Post("token?action=logout", "userAccount=tok&token=" + token));
            Assert.Equal("fail", mgr.Post("token?action=logout", "userAccount=tok&token=" + token));
            // The user is removed so that other tests sharing the database do not see it.
            mgr.Post("user?action=delete", "userName=tok");
        }

        [Fact]
        public void Organization_ClassesAndPersons()
        {
            Assert.Equal("ok", mgr.Post("organization?action=add", "className=sales"));
            Assert.Equal("fail", mgr.Post("organization?action=add", "className=sales"));
            Assert.Equal("ok", mgr.Post("person?action=add", "extAccount=201&personName=Ann&personPhone=555&personRemark=r&className=sales&personPosition=boss"));
            // The organisation list has the form className=personCount, here one person in sales.
            Assert.Equal("sales=1", mgr.Get("organization"));
            // person?action=<className> lists that class's people as
            // name,extension,position,phone,remark.
            Assert.Equal("Ann,201,boss,555,r", mgr.Get("person?action=sales"));
            // Updates find the person by oldPersonName, and the person stays in the same class. An
            // empty remark comes back as a trailing comma.
            Assert.Equal("ok", mgr.Post("person?action=update", "oldPersonName=Ann&extAccount=202&personName=Ann&personPhone=556&personRemark=&personPosition=staff"));
            Assert.Equal("Ann,202,staff,556,", mgr.Get("person?action=sales"));
            Assert.Equal("fail", mgr.Post("person?action=update", "oldPersonName=Nobody&extAccount=1&personName=x&personPhone=&personRemark=&personPosition="));
            Assert.Equal("ok", mgr.Post("person?action=delete", "personName=Ann"));
            // Renaming the class after its person was deleted reports a count of 0 under the new
            // name.
            Assert.Equal("ok", mgr.Post("organization?action=update", "oldClassName=sales&newClassName=support"));
            Assert.Equal("support=0", mgr.Get("organization"));
            Assert.Equal("ok", mgr.Post("organization?action=delete", "className=support"));
            Assert.Equal("fail", mgr.Post("organization?action=delete", "className=support"));
            // With no classes left, the list is an empty string.
            Assert.Equal("", mgr.Get("organization"));
        }

        [Fact]
        public void Devices_AddListModifyDelete()
        {
            // Type 1 carries an HTTP address and password; type 2 carries a DeviceID and
            // FSPPassword. The MAC is given lowercase with colons so the test can check
            // normalisation.
            DeviceInfo gw = new DeviceInfo { DeviceMAC = "00:0e:a9:00:00:01", DeviceName = "gw1", DeviceAddress = "http://127.0.0.1:8080", DevicePassword = "secret", DeviceType = 1, SavePath = "gw1" };
            DeviceInfo p2p = new DeviceInfo { DeviceMAC = "P2P0001", DeviceName = "p2p1", DeviceID = "ID0001", FSPPassword = "f", DeviceType = 2, TimeSpan = 0, SavePath = "p2p1" };
            Assert.Equal("ok", mgr.Post("device?action=add", gw.GetXMLString()));
            Assert.Equal("ok", mgr.Post("device?action=add", p2p.GetXMLString()));
            List<Device> list = ListDevices(mgr);
            Device first = list.Single(d => d.ServerName == "gw1");
            // The stored MAC drops the colons and is upper-cased, so 00:0e:a9:00:00:01 becomes
            // 000EA9000001.
            Assert.Equal("000EA9000001", first.ServerMAC);
            // The list returns the password as it was posted, and IP is the host taken from
            // DeviceAddress. The devices table is expected to hold a different value from the
            // posted password.
            Assert.Equal("secret", first.ServerPassword);
            Assert.Equal("127.0.0.1", first.IP);
            Assert.NotEqual("secret", MyDB.GetSingle("select password from devices where name='gw1'"));
            // Adding a device also writes MAC → name,SavePath into the Devices section of
            // PbxConfig.
            Assert.Equal("gw1,gw1", new PbxConfig().ReadProfileString("Devices", "000EA9000001", ""));
            Device second = list.Single(d => d.ServerName == "p2p1");
            Assert.Equal("ID0001", second.Deviceid);
            Assert.All(list, d => Assert.NotNull(d.Status));
            // Every listed device has a distinct Num.
            Assert.Equal(list.Count, list.Select(d => d.Num).Distinct().Count());
            // modify finds the device by ID, which the list exposes as ServerID. The new TimeSpan
            // shows up in the list as Timespan.
            p2p.ID = second.ServerID;
            p2p.DeviceName = "p2p-renamed";
            p2p.TimeSpan = 4;
            Assert.Equal("ok", mgr.Post("device?action=modify", p2p.GetXMLString()));
            Assert.Equal(4, ListDevices(mgr).Single(d => d.ServerName == "p2p-renamed").Timespan);
            // Delete is sent with the normalised MAC that the list returned.
            gw.DeviceMAC = first.ServerMAC;
            Assert.Equal("ok", mgr.Post("device?action=delete", gw.GetXMLString()));
            Assert.Equal("ok", mgr.Post("device?action=delete", p2p.GetXMLString()));
            Assert.DoesNotContain(ListDevices(mgr), d => d.ServerName == "gw1" || d.ServerName == "p2p-renamed");
            // A non-XML body fails. download_records also fails for the device just deleted, which
            // is sent without a date.
            Assert.Equal("fail", mgr.Post("device?action=add", "not xml"));
            Assert.Equal("fail", mgr.Post("device?action=download_records", p2p.GetXMLString()));
        }

        [Fact]
        public void Records_ListPagesCountsAndDeletes()
        {
            for (int i = 0; i < 5; i++)
            {
                // Five rows, page_0 to page_4, are added for device devR. Their cpn, date and
                // duration vary with i.
                new RecordInfo(string.Format("0,devR,10{0},200,2024/02/0{0} 10:00:00,00:00:0{0},page_{0}.wav,/x/page_{0}.wav", i)).InsertDB();
            }
            RecordRequest.pbxMgrURL = mgr.Url;
            // With rows ordered page_0 … page_4, the arguments 1 and 2 return page_1 and page_2.
            // The first number is therefore a row offset and the second a row count. GetCount
            // ignores both and reports all 5.
            RecordRequest req = new RecordRequest("select * from records where device='devR' order by filename", 1, 2);
            List<string> names = System.Xml.Linq.XDocument.Parse(req.GetRecordsXML()).Root.Elements("Records").Select(r => (string)r.Element("filename")).ToList();
            Assert.Equal(new[] { "page_1.wav", "page_2.wav" }, names);
            Assert.Equal(5, req.GetCount());
            // An offset of 0 and a count of 0 return every matching row.
            Assert.Equal(5, System.Xml.Linq.XDocument.Parse(new RecordRequest(req.sqlQuery, 0, 0).GetRecordsXML()).Root.Elements().Count());
            // Invalid SQL ("form" in place of "from") yields an empty result document and a count
            // of 0 rather than an exception.
            RecordRequest bad = new RecordRequest("select * form records", 0, 2);
            Assert.Empty(System.Xml.Linq.XDocument.Parse(bad.GetRecordsXML()).Root.Elements());
            Assert.Equal(0, bad.GetCount());
            // DeleteRecord returns the number of rows the statement removed.
            Assert.Equal(5, new RecordRequest("delete from records where device='devR'", 0, 0).DeleteRecord());
            Assert.Equal(0, req.GetCount());
        }

        [Fact]
        public void Stat_ReturnsTheRowsOfTheRange()
        {
            foreach (int t in new[] { 100, 200, 300 })
            {
                // Each row is a time value followed by five counts. The last of them is read back
                // below as record_count.
                DbHelperSQLite.ExecuteSql("insert into record_count values (@time, 1, 2, 3, 4, 5)", new SQLiteParameter("@time", t));
            }
            // from=100&to=300 returns 100 and 200 but not 300, so the upper bound is exclusive.
            var rows = System.Xml.Linq.XDocument.Parse(mgr.Get("records?action=stat&from=100&to=300")).Root.Elements("REC_COUNT").ToList();
            Assert.Equal(new[] { "100", "200" }, rows.Select(r => (string)r.Element("time")));
            Assert.Equal("5", (string)rows[0].Element("record_count"));
        }

        [Fact]
        public void Import_AddsTheFolderAndTellsPbxstart()
        {
            string dir = Path.Combine(CommonTests.TempDir(), "import");
            // The import folder holds two recordings, 2 s and 1 s long, named
            // cpn_cdpn_date-time_n, and a text file the import is expected to ignore.
            WriteWav(Path.Combine(dir, "201_300_20240301-101010_1.wav"), 2);
            WriteWav(Path.Combine(dir, "202_300_20240301-111010_2.wav"), 1);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
            // With CONVERT2MP3 set and the devices reloaded, the import is expected to write an
            // MP3 next to each WAV.
            App.Config.CONVERT2MP3 = "1";
            DeviceManage.LoadDevices();
            // The import reports completion to pbxstart over UDP, so the test socket takes over
            // pbxstart's port first.
            using (UdpClient pbxstart = PbxStartSocket())
            {
                Assert.Equal("ok", mgr.Post("records?action=import&device=imp1&path=" + Uri.EscapeDataString(dir), ""));
                // A second import while the first one runs fails, and GET import names the device
                // being imported.
                Assert.Equal("fail", mgr.Post("records?action=import&device=imp2&path=" + Uri.EscapeDataString(dir), ""));
                Assert.Equal("imp1", mgr.Get("records?action=import"));
                // The 2 in the event counts the two WAV files; notes.txt is not counted.
                Assert.Equal("event:importrecorddone:2", Receive(pbxstart, "event:import"));
            }
            // The setting is cleared and the devices reloaded so later tests do not convert. With
            // the import finished, GET import answers no.
            App.Config.CONVERT2MP3 = "";
            DeviceManage.LoadDevices();
            Assert.Equal("no", mgr.Get("records?action=import"));
            // Rows are stored under the .mp3 names. Duration comes from the WAV length, and retime
            // comes from the name: 20240301-111010 becomes 2024/03/01 11:10:10.
            Assert.Equal("00:00:02", MyDB.GetSingle("select duration from records where filename='201_300_20240301-101010_1.mp3'"));
            Assert.Equal("2024/03/01 11:10:10", MyDB.GetSingle("select retime from records where filename='202_300_20240301-111010_2.mp3'"));
            Assert.True(File.Exists(Path.Combine(dir, "201_300_20240301-101010_1.mp3")));
            Assert.True(MyDB.Exist("select name from devices where name='imp1'"));
        }

        [Fact]
        public void IpChange_ResetsTheDeviceRecordServer()
        {
            int port = CommonTests.FreePort();
            // pbxdevice.exe is launched with a port, a password and starting parameter values. Its
            // first output line is awaited before use, and its next line is read as the parameter
            // it was sent.
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} pw 48=PBX 603=192.0.2.10:1311",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbxdevice.exe"), port));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process device = Process.Start(psi))
            {
                try
                {
                    device.StandardOutput.ReadLine();
                    DeviceInfo info = new DeviceInfo { DeviceMAC = "0A0000000603", DeviceName = "ipdev", DeviceAddress = "http://127.0.0.1:" + port, DevicePassword = "pw", DeviceType = 1 };
                    mgr.Post("device?action=add", info.GetXMLString());
                    // The ipchange event names an old and a new address. The device whose
                    // parameter 603 held the old address is expected to receive 603 set to the new
                    // address plus pbxmgr's LOCAL_PORT.
                    Assert.Equal("ok", mgr.Post("event?name=ipchange&origin_ip=192.0.2.10&new_ip=127.0.0.5", ""));
                    Assert.Equal("id603=127.0.0.5:" + App.Config.LOCAL_PORT, device.StandardOutput.ReadLine());
                }
                finally
                {
                    // The child process is killed in finally so a failed assertion does not leave
                    // it running.
                    device.Kill();
                }
            }
        }

        [Fact]
        public void RecordInfo_FromFileNameAndFromLogLine()
        {
            string file = Path.Combine(CommonTests.TempDir(), "801_802_20240405-060708_9.wav");
            WriteWav(file, 3);
            // The name 801_802_20240405-060708_9 gives cpn 801, cdpn 802 and retime 2024/04/05
            // 06:07:08. The duration 00:00:03 comes from the 3-second WAV.
            RecordInfo fromFile = new RecordInfo("dev", file, false);
            Assert.True(fromFile.valid);
            Assert.Equal("801", fromFile.cpn);
            Assert.Equal("802", fromFile.cdpn);
            Assert.Equal("2024/04/05 06:07:08", fromFile.retime);
            Assert.Equal("00:00:03", fromFile.duration);
            // A leading 1 marks voicemail, and a ninth field sets rectype. A line with only four
            // fields is not valid.
            RecordInfo line = new RecordInfo("1,dev,1,2,2024/01/01 00:00:00,00:00:01,f.wav,/x/f.wav,1");
            Assert.True(line.valid && line.voiceMail);
            Assert.Equal(1, line.rectype);
            Assert.False(new RecordInfo("0,dev,1,2").valid);
        }
    }
}
