using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using pbxcommon;
using System.Configuration.Install;

using System.Net;
using System.Net.Sockets;



namespace PbxService
{
    public class pbxService : ServiceBase
    {
        // current version
        public const string VERSION = "2.3.23";
        public const string vDate = "(2020-11-27)";
        // pbxservice path
        public static string basePath;

        // pbxservice config
        public static PbxConfig Config;
        // UDP service
        public static UDPService udpServ = new UDPService();
        // log file
        public static Log4netLog Log = new Log4netLog("pbxService");

        public static PbxKeepAlive keepAlive = new PbxKeepAlive();
        // pbx bin files
        public static string PBXRecordPath = @"G:\pbxrecord\pbxrecord.exe";
        public static string PBXStartPath = @"G:\pbxrecord\pbxstart.exe";
        public static string PBXMgrPath = @"G:\pbxrecord\pbxmgr.exe";
        
        // timer task, check the server info all time
        private System.Timers.Timer task;
        private Thread heartBeatCheckThread;
        private TimeSpan timeOut;

        private IContainer components = null;
        private EventLog eventLog;

        public static bool inDebug = false;
        public static string releasePath = @"D:\app\ucRelease\pbxrecord-uc3\pbxrecord\bin\Release\";

        public static bool doCheckServer = true;

        public pbxService()
        {
            InitializeComponent();
            eventLog.Source = "pbxservice";
            timeOut = new TimeSpan(0,0,30);
        }

        protected override void OnStart(string[] args)
        {
            doCheckServer = true;
            basePath = AppDomain.CurrentDomain.BaseDirectory;
            eventLog.WriteEntry("pbxService start", EventLogEntryType.Information);
            prepareProgramPath();
            Config = new PbxConfig();
            if (!Config.AutoRun.Equals("yes"))
            {
                doCheckServer = false;
            }
            Log.Debug("WindowsService: pbxService Started version {0} {1}",VERSION,vDate);
            Log.Debug("current dir {0}", basePath);
            task = new System.Timers.Timer();
            task.Elapsed += new System.Timers.ElapsedEventHandler(taskHandle);
            task.Interval = 2000; //set interval to 2s
            task.Start();

            heartBeatCheckThread = new Thread(serviceHeartBeatCheck);
            heartBeatCheckThread.IsBackground = true;
            heartBeatCheckThread.Start();
        }

        protected override void OnStop()
        {
            task.Stop();
            eventLog.WriteEntry("pbxService stop", EventLogEntryType.Information);
            Log.Debug("WindowsService: pbxService Stopped");
        }

        private void prepareProgramPath()
        {
            if (!inDebug)
            {
                PBXRecordPath = Path.Combine(basePath, "pbxrecord.exe");
                PBXStartPath = Path.Combine(basePath, "pbxstart.exe");
                PBXMgrPath = Path.Combine(basePath, "pbxmgr.exe");
            }
        }

        private void taskHandle(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick that comes while the last one still restarts a program is skipped.
            if (!doCheckServer || !Monitor.TryEnter(task))
            {
                return;
            }
            try
            {
                if (!ServiceCheck.PbxrecordRunning())
                {
                    Log.Debug("will restart pbxrecord");
                    ServiceCheck.TryRestartPbxrecord();
                    keepAlive.RecordLastAlive = DateTime.Now;
                }
                if (!ServiceCheck.PbxmgrRunning())
                {
                    Log.Debug("will restart pbxmgr");
                    ServiceCheck.TryRestartPbxmgr();
                    keepAlive.MgrLastAlive = DateTime.Now;
                }
                checkHeartBeat();
            }
            finally
            {
                Monitor.Exit(task);
            }
        }

        private void serviceHeartBeatCheck()
        {
            //重复启动直到启动成功
            while (true)
            {
                try
                {
                    udpServ.StartService();
                }
                catch (Exception e)
                {
                    Log.Debug("serviceHeartBeatCheck error {0}", e.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        private void checkHeartBeat()
        {
            DateTime nt = DateTime.Now;
            if (nt.Subtract(keepAlive.MgrLastAlive) > timeOut)
            {
                Log.Warn("pbxmgr keepalive timeout, will restart pbxmgr. lastAlive {0}", keepAlive.MgrLastAlive.ToString());
                ServiceCheck.TryRestartPbxmgr();
                keepAlive.MgrLastAlive = nt;
            }
            if (nt.Subtract(keepAlive.RecordLastAlive) > timeOut)
            {
                Log.Warn("pbxrecord keepalive timeout, will restart pbxrecord. lastAlive {0}", keepAlive.RecordLastAlive.ToString());
                ServiceCheck.TryRestartPbxrecord();
                keepAlive.RecordLastAlive = nt;
            }
        }

        public static void HandleCmdMsg(string remote, string recvmsg,
                                    out string resp)
        {
            resp = "";
            if (recvmsg.StartsWith("debug:"))
            {
                if (recvmsg.Contains("test"))
                {
                    resp = "pbxService test response";
                }
                else if (recvmsg.Contains("check"))
                {
                    doCheckServer = !doCheckServer;
                    resp = string.Format("pbxService do check {0}", doCheckServer);
                }
                else if (recvmsg.Contains("alive"))
                {
                    resp = keepAlive.ShowKeepalive();
                }
                else if (recvmsg.Contains("updatePbxmgr"))
                {
                    doCheckServer = false;
                    ServiceCheck.StopProgram("pbxmgr");
                    try
                    {
                        File.Copy(Path.Combine(releasePath, "pbxmgr.exe"), PBXMgrPath, true);
                        resp = "update pbxmgr ok";
                    }
                    catch (Exception e)
                    {
                        Log.Debug("update pbxmgr fail {0}", e.Message);
                        resp = "update pbxmgr fail" + e.Message;
                    }
                    doCheckServer = true;
                }
                else if (recvmsg.Contains("updatePbxstart"))
                {
                    doCheckServer = false;
                    ServiceCheck.StopProgram("pbxstart");
                    try
                    {
                        File.Copy(Path.Combine(releasePath, "pbxstart.exe"), PBXStartPath, true);
                        resp = "update pbxstart ok";
                    }
                    catch (Exception e)
                    {
                        Log.Debug("update pbxstart fail {0}", e.Message);
                        resp = "update pbxstart fail" + e.Message;
                    }
                    doCheckServer = true;
                }
                else if (recvmsg.Contains("updatePbxrecord"))
                {
                    doCheckServer = false;
                    ServiceCheck.StopProgram("pbxrecord");
                    try
                    {
                        File.Copy(Path.Combine(releasePath, "pbxrecord.exe"), PBXRecordPath, true);
                        resp = "update pbxrecord ok";
                    }
                    catch (Exception e)
                    {
                        Log.Debug("update pbxrecord fail {0}", e.Message);
                        resp = "update pbxrecord fail" + e.Message;
                    }
                    doCheckServer = true;
                }
            }
            else if (recvmsg.StartsWith("keepalive:"))
            {
                resp = keepAlive.HandleKeepAlive(remote,recvmsg);
            }
            else if (recvmsg.Equals("CurrentConnect=0&QueueConv=0"))
            {
                Log.Debug("###Change port,restart!###");
            }
            else if (recvmsg.StartsWith("internal:rebootPbxrecord"))
            {
                Log.Debug("recv {0}", recvmsg);
                ServiceCheck.TryRestartPbxrecord();
            }
            else if (recvmsg.Equals("stopRun"))
            {
                ServiceCheck.StopProgram("pbxrecord");
                ServiceCheck.StopProgram("pbxmgr");
                ServiceCheck.StopProgram("JobExecutor");
                ServiceCheck.StopProgram("JobGuard");
                ServiceCheck.StopProgram("fspClientDemo");
                ServiceCheck.StopProgram("sox");
                ServiceCheck.StopProgram("BackUpProject");
                doCheckServer = false;
                Log.Warn("pbxstart stop run");
            }
            else if (recvmsg.Equals("startRun"))
            {
                doCheckServer = true;
                keepAlive.DiscoveryCount = 10;
                Log.Warn("pbxstart start run");
            }
        }

        private void eventLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog = new EventLog();
            this.eventLog.BeginInit();
            this.eventLog.EnableRaisingEvents = true;
            this.eventLog.Log = "Application";
            this.ServiceName = "pbxService";
            this.eventLog.EndInit();
        }
    }

    public class UDPService
    {
        private int servicePort = 1310;
        private int recvTimeout = 10000;
        public int pbxRecordPort = 1311;
        private Socket connSock;
        public List<string> ipList;

        public UDPService()
        {
            connSock = null;
            ipList = new List<string>();
        }

        private bool HeartBeat(string ip,Socket ConnSocket, ref string recvmsg)
        {
            string sendmsg = "RECORD:heartbeat";
            try
            {
                byte[] _receive = new byte[1024];
                EndPoint remote = new IPEndPoint(IPAddress.Parse(ip), pbxRecordPort);
                ConnSocket.SendTo(Encoding.Default.GetBytes(sendmsg), remote);
                int receive = ConnSocket.ReceiveFrom(_receive, ref remote);
                recvmsg = Encoding.Default.GetString(_receive, 0, receive);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool KeepAliveCheck(List<string> ipList)
        {
            string recvmsg = null;
            bool alive = false;
            Socket ConnSocket = null;
            try
            {
                ConnSocket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Dgram, ProtocolType.Udp);
                ConnSocket.SetSocketOption(
                SocketOptionLevel.Socket,
                SocketOptionName.ReceiveTimeout, 3000);
            }
            catch (Exception e)
            {
                pbxService.Log.Debug("KeepAliveCheck fail to open socket {0}", e.Message);
                return true;
            }
            foreach (string ip in ipList)
            {
                alive = HeartBeat(ip,ConnSocket, ref recvmsg);
                if (!alive)
                {
                    pbxService.Log.Debug("check alive to {0} alive {1}", ip, alive);
                    ConnSocket.Close();
                    return false;
                }
            }
            ConnSocket.Close();
            return true;
        }

        public void StartService()
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, servicePort);
            byte[] receivebuf = new byte[1024];
            int receivelen;
            string recvmsg = "";
            string sendmsg;
            int checkCount = 0;
            bindServicePort();

            while (true)
            {
                try
                {
                    receivelen = connSock.ReceiveFrom(receivebuf, ref remote);
                    recvmsg = Encoding.Default.GetString(receivebuf, 0, receivelen);

                    string res;
                    pbxService.HandleCmdMsg(remote.ToString(), recvmsg, out res);
                    if (!String.IsNullOrEmpty(res))
                    {
                        connSock.SendTo(Encoding.Default.GetBytes(res), remote);
                    }
                    bool alive = KeepAliveCheck(ipList);
                    if (!alive)
                    {
                        checkCount++;
                        pbxService.Log.Debug("check pbxrecord alive fail count {0}", checkCount);
                    }
                    else
                    {
                        checkCount = 0;
                    }
                    if (checkCount >= 5)
                    {
                        pbxService.Log.Debug("check pbxrecord alive fail count {0}, will restart pbxrecord", checkCount);
                        ServiceCheck.TryRestartPbxrecord();
                        Thread.Sleep(2000);
                        checkCount = 0;
                    }
                }
                catch
                {
                    // A socket left unbound (the port was busy) is bound again.
                    Thread.Sleep(100);
                    if (!connSock.IsBound)
                    {
                        bindServicePort();
                    }
                }
            } 
        }

        private void bindServicePort()
        {
            // Only the programs on this machine talk to the service.
            EndPoint remote = new IPEndPoint(IPAddress.Loopback, servicePort);
            if (connSock != null)
            {
                connSock.Close();
            }
            // try bind with original port
            try
            {
                connSock = new Socket(AddressFamily.InterNetwork,
                                     SocketType.Dgram, ProtocolType.Udp);
                connSock.SetSocketOption(SocketOptionLevel.Socket,
                                                SocketOptionName.ReceiveTimeout, recvTimeout);
                connSock.Bind(remote);
                servicePort = getSocketPort(connSock);
                pbxService.keepAlive.ServicePort = servicePort;
                pbxService.Log.Debug("pbxService local Port {1}, Listen IP {0}", connSock.LocalEndPoint.ToString(), servicePort);
            }
            catch (Exception e)
            {
                pbxService.Log.Debug("pbxService Listen local Port {0} fail, {1}", servicePort, e.Message);
            }
        }

        private int getSocketPort(Socket sock)
        {
            int port = 0;
            try
            {
                string[] eps = sock.LocalEndPoint.ToString().Split(':');
                if(eps.Length == 2)
                {
                    port = int.Parse(eps[1]);
                }
            }
            catch
            {
                return port;
            }
            return port;
        }
    }


    //检查pbxrecord进程是否运行
    public class ServiceCheck
    {
        public static void TryRestartPbxrecord()
        {
            TryRestartProgram("pbxrecord", pbxService.PBXRecordPath);
        }

        public static bool PbxrecordRunning()
        {
            return ProgramRunning("pbxrecord");
        }

        public static void TryRestartPbxstart()
        {
            TryRestartProgram("pbxstart", pbxService.PBXStartPath);
        }

        public static bool PbxstartRunning()
        {
            return ProgramRunning("pbxstart");
        }
        
        public static void TryRestartPbxmgr()
        {
            StopProgram("fspClientDemo");
            StopProgram("sox");
            TryRestartProgram("pbxmgr", pbxService.PBXMgrPath);
        }

        public static bool PbxmgrRunning()
        {
            return ProgramRunning("pbxmgr");
        }

        public static void TryRestartProgram(string programName,string programPath)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(programName);
                if (ps.Length != 0)
                {
                    foreach (Process p in ps)
                    {
                        pbxService.Log.Debug("#### kill {0}, pid {1} ####", programName, p.Id);
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
                if (!ProgramRunning(programName))
                {
                    pbxService.Log.Debug("#### start {0} {1} ####", programName, programPath);
                    // cmd start exe again
                    Process.Start(programPath);
                }
            }
            catch (Exception e)
            {
                pbxService.Log.Debug("restart {1} {2} fail {0}", e.Message, programName, programPath);
            }
        }

        public static void StopProgram(string programName)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(programName);
                if (ps.Length != 0)
                {
                    foreach (Process p in ps)
                    {
                        pbxService.Log.Debug("#### kill {0}, pid {1} ####", programName, p.Id);
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
            }
            catch (Exception e)
            {
                pbxService.Log.Debug("stop {1} fail {0}", e.Message, programName);
            }
        }

        public static bool ProgramRunning(string programName)
        {
            Process[] ps = Process.GetProcessesByName(programName);
            if (ps.Length != 0)
            {
                return true;
            }
            return false;
        }
    }

    static class Program
    {
        private static void startService(string serviceName)
        {
            ServiceController[] Services = ServiceController.GetServices();
            foreach (ServiceController service in Services)
            {
                if (service.ServiceName == serviceName)
                {
                    if (service.Status == ServiceControllerStatus.Running) break;
                    service.Start();
                    Log4netLog.LDebug("service {0} starting", service.ServiceName);
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    Log4netLog.LDebug("service {0} started", service.ServiceName);
                    return;
                }
            }
            return;
        }
        private static void stopService(string serviceName)
        {
            ServiceController[] Services = ServiceController.GetServices();
            foreach (ServiceController service in Services)
            {
                if (service.ServiceName == serviceName)
                {
                    if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending) break;
                    service.Stop();
                    Log4netLog.LDebug("service {0} stoping", service.ServiceName);
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                    Log4netLog.LDebug("service {0} stoped", service.ServiceName);
                    return;
                }
            }
            return;
        }

        private static bool checkService(string serviceName, ref bool exist, ref bool running)
        {
            running = false;
            ServiceController[] Services = ServiceController.GetServices();
            foreach (ServiceController service in Services)
            {
                if (service.ServiceName.Equals(serviceName))
                {
                   exist = true;
                   if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending) break;
                   running = true;
                   break;
                }
            }
            return running;
        }

        private static bool InstallService(string[] args)
        {
#if !MONO
            // running in interactive mode
            if (Environment.UserInteractive)
            {
                bool exist = false;
                bool running = false;
                switch (String.Concat(args))
                {
                    case "--install":
                        // remove service first
                        exist = running = false;
                        checkService("pbxService", ref exist, ref running);
                        if (exist)
                        {
                            stopService("pbxService");
                            ManagedInstallerClass.InstallHelper(
                                new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        }
                        // install service
                        ManagedInstallerClass.InstallHelper(
                            new string[] { Assembly.GetExecutingAssembly().Location });
                        break;
                    case "--uninstall":
                        checkService("pbxService", ref exist, ref running);
                        if (exist)
                        {
                            ManagedInstallerClass.InstallHelper(
                                new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        }
                        break;
                    case "--start":
                        startService("pbxService");
                        break;
                    case "--stop":
                        stopService("pbxService");
                        break;
                    case "--check":
                        checkService("pbxService", ref exist, ref running);
                        Log4netLog.LDebug("service {0} running {1}, exist {2}", "pbxService", running, exist);
                       break;
                    default:
                        Console.WriteLine("usage: {0} [--install] [--uninstall]", Assembly.GetExecutingAssembly().FullName);
                        break;
                }

                return true;
            }
#endif
            return false;
        }

        static void Main(string[] args)
        {
            if (InstallService(args))
            {
                return;
            }
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new pbxService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
