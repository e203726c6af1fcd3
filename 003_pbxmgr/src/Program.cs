/*
 * Entry point of the manager. With first argument "http" it prints what a pbxcommon RecordRequest
 * returns, and with "n" it prints a sorted list of folder-style names. Otherwise it creates the
 * shared App instance and runs it. The remaining static methods are console checks for the
 * configuration, XML and MD5 helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;

using pbxcommon;
using pbxmgr;
using pbxmgr.Utils;
using System.Linq;

namespace pbxmgr
{
    class Program
    {
        //App对象
        public static App appOne;

        /// <summary>
        /// STAThread puts the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both test branches return before App is created, so appOne stays null in those
            // modes.
            if (args.Length > 0 && args[0].Equals("http"))
            {
                System.Console.WriteLine("test http");
                testHttp();
                return;
            }

            if (args.Length > 0 && args[0].Equals("n"))
            {
                testRecord(args.Length > 1 ? args[1] : "");
                return;
            }

            appOne = new App();
            appOne.Run();
        }
        
        /// <summary>
        /// Ordinal sorting of yyyyMMdd strings matches date order. The format prints the count
        /// first and the name second because it uses {1} before {0}.
        /// </summary>
        public static void testRecord(String fileName)
        {
            List<String> files = new List<string>();
            files.Add("20181221");
            files.Add("20181224");
            files.Add("20190107");
            files.Add("20181228");
            files.Add("20181225");
            files.Add("20190110");
            files.Add("20190115");

            files.Sort();
            foreach(String file in files)
            {
                System.Console.WriteLine("dir {1} {0}", file, files.Count);
            }
        }

		/// <summary>
		/// Builds a request from an SQL text and two integers, then prints its XML result and its
		/// count.
		/// </summary>
		public static void testHttp()
		{
            
            pbxcommon.RecordRequest req = new RecordRequest("select * from records", 0, 2);
            String recordsXML = req.GetRecordsXML();
            System.Console.WriteLine("get {0} records", recordsXML);
            System.Console.WriteLine("get count {0}", req.GetCount());
		}

        /// <summary>
        /// Any failure, such as a missing a.txt or an existing b.txt, is caught and only its
        /// message is printed.
        /// </summary>
        public static void testMoveFile()
        {
            try
            {
                System.IO.File.Move("a.txt", "b.txt");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("move file fail {0}", ex.Message);
            }
        }

        /// <summary>
        /// Writes keys in two sections, reads one back with the fallback "vvv", then writes an
        /// empty section and prints the return value.
        /// </summary>
        private static void testConfig()
        {
            pbxcommon.AppConfig cfg = new AppConfig();
            cfg.WriteProfileString("sec1", "cfg1", "val1");
            cfg.WriteProfileString("sec1", "cfg2", "val2");
            cfg.WriteProfileString("sec1", "cfg3", "val3");

            cfg.WriteProfileString("sec2", "cfg1", "val1");
            cfg.WriteProfileString("sec2", "cfg2", "val2");
            cfg.WriteProfileString("sec2", "cfg3", "val3");

            Console.WriteLine("get sec2 cfg2 {0}", cfg.ReadProfileString( "sec2", "cfg2", "vvv") );
            Console.WriteLine("get sec2 {0}", cfg.ReadProfileSection("sec2"));

            cfg.WriteProfileString("sec2", "cfg3", "");
            string data = String.Join("\0", new string[] { "c1=v1", "c2=v2" });
            data = "";
            Console.WriteLine("write section {0}", cfg.WriteProfileSection("sec1", data));
        }

        /// <summary>
        /// Round trip: serializes the request to XML and prints the sqlQuery parsed back from it.
        /// </summary>
        private static void testRecordRequest()
        {
            RecordRequest rt_req = new RecordRequest("select * from records", 2, 3);
            string xml = rt_req.GetXMLString();
            Console.WriteLine(xml);
            Console.WriteLine(RecordRequest.ReadFromXML(xml).sqlQuery);
        }

        /// <summary>
        /// Prints the MD5 from FingerPrint.GetFileMD5 and the channel count it returns through the
        /// out parameter.
        /// </summary>
        private static void testMd5()
        {
            int i = 0;
            string file = "G:\\pbxrecord\\229_123_20210506-003001_28693.wav_recv.pcm";
            file = "G:\\pbxrecord\\pbxrecord\\000EA93D209C\\20181105\\232_273_20181105-161421_53253.wav";
            Console.WriteLine("file {0} md5 {1}", file, FingerPrint.GetFileMD5(file, out i));
            Console.WriteLine("file channels {0}", i);
        }

    }
}
