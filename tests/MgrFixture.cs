/*
 * Starts one pbxmgr App on a background thread and shares it with every test class in the "pbxmgr"
 * xUnit collection. The constructor clears old state, prepares a temporary folder and free port,
 * then blocks until the App is serving. Get and Post build routes under /pbxmgr/, and WaitFor
 * polls a condition.
 */
using System;
using System.IO;
using System.Threading;
using pbxcommon;
using pbxmgr;
using Xunit;

namespace pbxrecord.Tests
{
    /// <summary>
    /// One pbxmgr App started as Program.Main starts it, with its database and config in the
    /// test folder, CUSTOM_PATH and the FSP stand-in's folder in a temporary folder, and HTTP on a
    /// free port.
    /// </summary>
    public class MgrFixture
    {
        public readonly string Custom = CommonTests.TempDir();
        public readonly string FspRoot;
        public readonly string Url;
        public readonly App App;

        public MgrFixture()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Deletes the database and config left by an earlier run, so the App starts from a
            // fresh state.
            File.Delete(Path.Combine(baseDir, "pbxrecorddb.db"));
            File.Delete(Path.Combine(baseDir, "pbxrecord.ini"));
            PbxConfig cfg = new PbxConfig();
            cfg.LOCAL_PORT = CommonTests.FreePort().ToString();
            cfg.CUSTOM_PATH = Custom;
            cfg.RemoteIP = "";
            Directory.CreateDirectory(Path.Combine(Custom, "log"));
            Directory.CreateDirectory(Path.Combine(Custom, "pbxrecord"));
            FspRoot = Path.Combine(Custom, "fsp");
            Environment.SetEnvironmentVariable("FSP_STANDIN_ROOT", FspRoot);
            Url = "http://127.0.0.1:" + cfg.LOCAL_PORT;
            App = new App();
            // The reflection lookup only finds a public static field, here set to this App.
            typeof(App).Assembly.GetType("pbxmgr.Program").GetField("appOne").SetValue(null, App);
            Thread run = new Thread(App.Run);
            run.IsBackground = true;
            run.Start();
            // Up to 100 tries at 100 ms, about 10 seconds, while an empty reply means not yet
            // listening.
            for (int i = 0; i < 100 && HttpRequest.Get(Url + "/pbxmgr/licence") == ""; i++)
            {
                Thread.Sleep(100);
            }
            // This wait has no limit.
            while (App.appID == "")
            {
                Thread.Sleep(100);
            }
        }

        public string Get(string route)
        {
            return HttpRequest.Get(Url + "/pbxmgr/" + route);
        }

        public string Post(string route, string body)
        {
            return HttpRequest.Post(Url + "/pbxmgr/" + route, body);
        }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            // Checks once more after the deadline, so a late success still passes.
            Assert.True(done());
        }
    }

    [CollectionDefinition("pbxmgr")]
    public class MgrCollection : ICollectionFixture<MgrFixture>
    {
    }
}
