/*
 * Tests the shared pbxcommon pieces (configuration stores, keep-alive bookkeeping, device and
 * request serialization, the UDP and HTTP helpers), the Uphelp updater and the pbxService command
 * handler. FreePort, TempDir and RunMono give a test a fresh loopback port, a scratch folder and a
 * way to run a built executable and collect its output. The pbxmgr test classes reuse all three.
 * Several tests touch static objects such as PbxService.pbxService and its udpServ, or persisted
 * configuration, so test parallelization is turned off for the whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using pbxcommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pbxrecord.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick an unused ephemeral port. The listener is then
        /// stopped so the caller can bind that number itself.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Each call makes a new folder under the system temp path, named with a GUID in N format
        /// (32 hex digits, no hyphens), so separate calls do not collide.
        /// </summary>
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pbxtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void PbxConfig_DefaultsParseAndValuesPersist()
        {
            PbxConfig cfg = new PbxConfig();
            // The defaults are held as strings, so each one is parsed before its number is
            // compared.
            Assert.Equal(30172, int.Parse(cfg.P2pStartPort));
            Assert.Equal(5, int.Parse(cfg.RecordDownloadTask));
            Assert.Equal(120, int.Parse(cfg.UploadTime));
            Assert.Equal(120, int.Parse(cfg.CheckTime));
            Assert.Equal("none", cfg.SaveRecordDays);
            cfg.CompanyName = "Acme";
            // A second, fresh PbxConfig sees the name. Setting the property therefore writes it
            // through to storage, not only to this instance.
            Assert.Equal("Acme", new PbxConfig().CompanyName);
        }

        [Fact]
        public void AppConfig_SectionsReadWriteAndEmpty()
        {
            AppConfig cfg = new AppConfig();
            cfg.WriteProfileString("apptest1", "cfg1", "val1");
            cfg.WriteProfileString("apptest2", "cfg1", "x");
            cfg.WriteProfileString("apptest1", "cfg2", "val2");
            // Rewriting an existing key replaces its value instead of adding a second cfg1 entry.
            cfg.WriteProfileString("apptest1", "cfg1", "new");
            Assert.Equal("new", cfg.ReadProfileString("apptest1", "cfg1", "d"));
            Assert.Equal("d", cfg.ReadProfileString("apptest3", "cfg1", "d"));
            // A section reads back as key=value pairs joined by NUL characters, in the order the
            // keys were first written.
            Assert.Equal("cfg1=new\0cfg2=val2", cfg.ReadProfileSection("apptest1"));
            // WriteProfileSection replaces the whole section. Afterwards c1 and c2 exist and the
            // earlier cfg1 is gone, as the next two checks show.
            Assert.True(cfg.WriteProfileSection("apptest1", "c1=v1\0c2=v2"));
            Assert.Equal("v2", cfg.ReadProfileString("apptest1", "c2", ""));
            Assert.Equal("", cfg.ReadProfileString("apptest1", "cfg1", ""));
            // Writing an empty string clears the section, while the separate apptest2 section
            // keeps its value.
            cfg.WriteProfileSection("apptest1", "");
            Assert.Equal("", cfg.ReadProfileSection("apptest1"));
            Assert.Equal("x", cfg.ReadProfileString("apptest2", "cfg1", ""));
        }

        [Fact]
        public void KeepAlive_ServiceReplyIsReadBackByTheOthers()
        {
            PbxKeepAlive service = new PbxKeepAlive();
            DateTime before = DateTime.Now;
            // Each keepalive message names the sending program and arrives from an ip:port. The
            // service records that port for the named program.
            service.HandleKeepAlive("127.0.0.1:4001", "keepalive:pbxrecord");
            service.HandleKeepAlive("127.0.0.1:4003", "keepalive:pbxstart");
            // The reply to pbxmgr carries the ports stored for all three programs, and receiving
            // the message stamps MgrLastAlive.
            string reply = service.HandleKeepAlive("127.0.0.1:4002", "keepalive:pbxmgr");
            Assert.True(service.MgrLastAlive >= before);
            PbxKeepAlive client = new PbxKeepAlive();
            // A second instance parsing that reply recovers the same three ports, so the reply
            // format and ParseKeepAlivePort have to stay in step.
            client.ParseKeepAlivePort(reply);
            Assert.Equal(4001, client.RecordPort);
            Assert.Equal(4002, client.MgrPort);
            Assert.Equal(4003, client.StartPort);
            Assert.Contains("4002", service.ShowKeepalive());
        }

        [Fact]
        public void DeviceInfoAndRecordRequest_XmlAndBinaryRoundTrip()
        {
            DeviceInfo info = new DeviceInfo { DeviceMAC = "00AA", DeviceName = "gw", DeviceType = 2, TimeSpan = 3, Status = "strRemd82" };
            DeviceInfo xml = DeviceInfo.ReadFromXML(info.GetXMLString());
            Assert.Equal("gw", xml.DeviceName);
            Assert.Equal(3, xml.TimeSpan);
            // Malformed XML is expected to yield null rather than throw.
            Assert.Null(DeviceInfo.ReadFromXML("<bad"));
            DeviceInfo bin = DeviceInfo.ReadFromBinary(info.GetBinaryString());
            Assert.Equal("00AA", bin.DeviceMAC);
            // The binary form of RecordRequest must carry the SQL text through unchanged.
            Assert.Equal("select 1", RecordRequest.ReadFromBinary(new RecordRequest("select 1", 0, 0).GetBinaryString()).sqlQuery);
        }

        [Fact]
        public void UDPService_AnswersADatagramThroughItsHandler()
        {
            UDPService serv = new UDPService("pbxstart");
            // The handler echoes the message behind a prefix, so the reply proves the datagram
            // passed through it.
            serv.SetHandle((string remote, string msg, out string resp) => resp = "got " + msg);
            // The service port is not known as soon as StartService returns, so the loop below
            // polls until GetServicePort is non-zero.
            serv.StartService(true);
            while (serv.GetServicePort() == 0) Thread.Sleep(50);
            using (UdpClient client = new UdpClient(0))
            {
                // The 5 s receive timeout makes a missing reply fail the test with a
                // SocketException instead of hanging it.
                client.Client.ReceiveTimeout = 5000;
                byte[] data = Encoding.Default.GetBytes("ping");
                client.Send(data, data.Length, "127.0.0.1", serv.GetServicePort());
                IPEndPoint from = null;
                Assert.Equal("got ping", Encoding.Default.GetString(client.Receive(ref from)));
            }
            serv.StopService();
        }

        [Fact]
        public void HttpRequest_GetPostAndEmptyWhenNothingListens()
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Thread t = new Thread(() =>
            {
                // The listener thread serves exactly two requests, the GET and then the POST,
                // answering each as method:body. It then exits so that Join returns.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext c = listener.GetContext();
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(c.Request.HttpMethod + ":" + body);
                    c.Response.OutputStream.Write(reply, 0, reply.Length);
                    c.Response.Close();
                }
            });
            t.Start();
            string url = string.Format("http://127.0.0.1:{0}/x", port);
            Assert.Equal("GET:", HttpRequest.Get(url));
            // The é checks that a non-ASCII body reaches the listener in a form that its UTF-8
            // StreamReader reads back intact.
            Assert.Equal("POST:a=1&b=é", HttpRequest.Post(url, "a=1&b=é"));
            t.Join();
            listener.Stop();
            // With the listener stopped nothing accepts the connection, and Get is expected to
            // return an empty string rather than throw.
            Assert.Equal("", HttpRequest.Get(url));
        }

        public static string RunMono(string dir, string exe, string args)
        {
            // The executable path is quoted so that a folder containing spaces still passes to
            // mono as a single argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = dir;
            // MONO_IOMAP=all makes Mono match file paths case-insensitively and accept backslash
            // separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot block. The 30 s wait only bounds the exit after that.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(30000);
                return output;
            }
        }

        [Fact]
        public void Uphelp_AppliesTheUpdateFolder()
        {
            string dir = TempDir();
            // Uphelp runs from a copy in a scratch folder, so the files it replaces belong to that
            // folder and not to the test's build output.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uphelp.exe"), Path.Combine(dir, "Uphelp.exe"));
            string update = Path.Combine(dir, "Update", "record");
            Directory.CreateDirectory(update);
            File.WriteAllText(Path.Combine(update, "pbxmgr.exe"), "new");
            // The update also carries a Uphelp.exe, which the test expects not to overwrite the
            // running copy.
            File.WriteAllText(Path.Combine(update, "Uphelp.exe"), "skip");
            RunMono(dir, "Uphelp.exe", "");
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "pbxmgr.exe")));
            Assert.NotEqual("skip", File.ReadAllText(Path.Combine(dir, "Uphelp.exe")));
            // After applying the update, the test expects Update/record to be removed.
            Assert.False(Directory.Exists(update));
        }

        [Fact]
        public void PbxService_AnswersItsUdpCommands()
        {
            string resp;
            // HandleCmdMsg is called directly on the static instance, without any UDP traffic. The
            // sender string supplies the port that keepalive messages record.
            PbxService.pbxService.HandleCmdMsg("127.0.0.1:5000", "debug:test", out resp);
            Assert.Equal("pbxService test response", resp);
            PbxService.pbxService.HandleCmdMsg("127.0.0.1:5001", "keepalive:pbxmgr", out resp);
            // The pbxrecord port depends on the running service, so it is set to 0 before the
            // exact reply is compared. pbxstart is expected to read 0.
            Assert.Equal("keepalive:pbxrecord=0&pbxmgr=5001&pbxstart=0", resp.Replace("pbxrecord=" + PbxService.pbxService.keepAlive.RecordPort, "pbxrecord=0"));
            PbxService.pbxService.HandleCmdMsg("127.0.0.1:5001", "debug:alive", out resp);
            Assert.Contains("pbxmgr 5001", resp);
            bool check = PbxService.pbxService.doCheckServer;
            // debug:check flips doCheckServer, whichever value it held before.
            PbxService.pbxService.HandleCmdMsg("127.0.0.1:5001", "debug:check", out resp);
            Assert.NotEqual(check, PbxService.pbxService.doCheckServer);
            // startRun turns checking on and sets the keepalive DiscoveryCount to 10.
            PbxService.pbxService.HandleCmdMsg("127.0.0.1:5001", "startRun", out resp);
            Assert.True(PbxService.pbxService.doCheckServer);
            Assert.Equal(10, PbxService.pbxService.keepAlive.DiscoveryCount);
        }

        [Fact]
        public void PbxService_ListensOnLoopbackOnceItsBusyPortIsFree()
        {
            int port = FreePort();
            // servicePort is private, so reflection sets it on the shared udpServ. This is the
            // port the heartbeat check will try to bind.
            FieldInfo servicePort = typeof(PbxService.UDPService).GetField("servicePort", BindingFlags.NonPublic | BindingFlags.Instance);
            servicePort.SetValue(PbxService.pbxService.udpServ, port);
            // serviceHeartBeatCheck is private. It is invoked on a fresh pbxService on a
            // background thread, so a loop that keeps running does not keep the test process
            // alive.
            MethodInfo heartBeatCheck = typeof(PbxService.pbxService).GetMethod("serviceHeartBeatCheck", BindingFlags.NonPublic | BindingFlags.Instance);
            PbxService.pbxService service = new PbxService.pbxService();
            Thread run = new Thread(() => heartBeatCheck.Invoke(service, null));
            using (Socket busy = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // An exclusive UDP socket holds the same port for about 1.5 s. The service's first
                // bind attempts fail, and it has to retry after the socket is disposed.
                busy.ExclusiveAddressUse = true;
                busy.Bind(new IPEndPoint(IPAddress.Any, port));
                run.IsBackground = true;
                run.Start();
                Thread.Sleep(1500);
            }
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 1000;
                byte[] data = Encoding.Default.GetBytes("debug:test");
                string reply = null;
                // Up to 30 attempts are made, each waiting 1 s for a reply. A timeout raises a
                // SocketException, which is swallowed so the next attempt resends.
                for (int i = 0; i < 30 && reply == null; i++)
                {
                    client.Send(data, data.Length, "127.0.0.1", port);
                    try
                    {
                        IPEndPoint from = null;
                        reply = Encoding.Default.GetString(client.Receive(ref from));
                    }
                    catch (SocketException)
                    {
                    }
                }
                Assert.Equal("pbxService test response", reply);
            }
            // Once the service answers, its private connSock is read to check that it bound the
            // loopback address rather than any address.
            Socket sock = (Socket)typeof(PbxService.UDPService).GetField("connSock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PbxService.pbxService.udpServ);
            Assert.Equal(IPAddress.Loopback, ((IPEndPoint)sock.LocalEndPoint).Address);
        }
    }
}
