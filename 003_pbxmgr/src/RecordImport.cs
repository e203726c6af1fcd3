using System;
using System.Threading;

namespace pbxmgr
{
    /// <summary>
    /// Import of a folder of recordings for a device, one at a time, in the background. pbxstart
    /// is told the number of new records, or the error, at the end.
    /// </summary>
    public static class RecordImport
    {
        private static readonly object importLock = new object();
        private static string importDevice = "";

        public static void InitImport()
        {
            lock (importLock)
            {
                importDevice = "";
            }
        }

        /// <summary>
        /// "no" when no import runs, else the device being imported.
        /// </summary>
        public static string State()
        {
            lock (importLock)
            {
                return importDevice == "" ? "no" : importDevice;
            }
        }

        public static bool StartImport(string device, string path)
        {
            if (string.IsNullOrEmpty(device) || string.IsNullOrEmpty(path))
            {
                return false;
            }
            lock (importLock)
            {
                if (importDevice != "")
                {
                    return false;
                }
                importDevice = device;
            }
            Thread thread = new Thread(() => Import(device, path));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        static void Import(string device, string path)
        {
            string msg;
            try
            {
                DeviceManage.NewImportDevice(device);
                msg = "event:importrecorddone:" + MiniScan.ScanRecordNow(device, path);
            }
            catch (Exception e)
            {
                App.log.Warn("import {0} from {1} fail {2}", device, path, e.Message);
                msg = "event:importrecordfail:" + e.Message;
            }
            InitImport();
            App.healthStatus.SendToPbxStart(msg);
        }
    }
}
