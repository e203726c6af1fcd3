/*
 * Scans a device's record folder and passes each file path to Device.NewRecordFileHandle, counting
 * the calls that return 1 as new records. ScanPath starts a FileSystemWatcher and then walks the
 * files already in the folder. Created and renamed events queue paths: a concurrent queue drained
 * by a background thread, or a plain list drained by WaitScanDone. Each event refreshes
 * watchUpdate, and WaitScanDone uses that time to decide the folder is quiet before it stops the
 * watcher and the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Timers;
using System.Management;
using System.Diagnostics;
using System.Collections.Concurrent;
using ICSharpCode.SharpZipLib.Zip;
using pbxmgr;
using pbxcommon;

namespace pbxmgr
{
    public class MiniScan
    {
        string DeviceName;
        string RecordPath;
        /// <summary>
        /// Time of the last watcher event, or of the watch start. WaitScanDone measures its quiet
        /// period from this value.
        /// </summary>
        DateTime watchUpdate;
        FileSystemWatcher watcher;
        string watchPath;
        List<string> pendingList;
        /// <summary>
        /// Incremented with Interlocked from both the calling thread and handleThread, because both
        /// may count records at once.
        /// </summary>
        public int RecordCount;

        /// <summary>
        /// Selects the queue-and-thread path when true or the list path when false. The constructor
        /// sets it to true.
        /// </summary>
        bool Concurrent;
        /// <summary>
        /// True while handleThread holds a dequeued path. This stops WaitScanDone from treating an
        /// empty queue as finished while a file is still being handled.
        /// </summary>
        volatile bool handling;
        Thread handleThread;
        ConcurrentQueue<string> pendingQueue;


        /// <summary>
        /// Runs a one-shot scan and returns the number of new records: it handles the existing files, then keeps handling new ones until
        /// the folder has been quiet for 5 seconds, and then stops watching.
        /// </summary>
        public static int ScanRecordNow(string deviceName, string recordPath)
        {
            var scanner = new MiniScan(deviceName, recordPath);
            scanner.ScanPath(recordPath);
            scanner.WaitScanDone(5);
            App.log.Debug("ScanRecordNow {0} in {1}, found {2} new records", deviceName, recordPath, scanner.RecordCount);
            return scanner.RecordCount;
        }

        public MiniScan(string deviceName, string recordPath)
        {
            this.DeviceName     = deviceName;
            this.RecordPath     = recordPath;
            this.watcher        = null;
            this.pendingList    = new List<string>();
            this.pendingQueue    = new ConcurrentQueue<string>();
            this.RecordCount    = 0;
            this.Concurrent     = true;
        }


        public void DeleteTempFiles(string recordPath)
        {
            try
            {
                foreach(string f in Directory.EnumerateFiles(recordPath, "*.udp"))
                {
                    File.Delete(f);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }


        public void ScanPath(string recordPath) 
        {
            // The watcher starts before the directory listing, so files that arrive during the
            // listing still raise events.
            if (watcher == null)
            {
                WatchRecordFolder();
            }

            if (Directory.Exists(recordPath))
            {
                // Lists only top-level files, although the watcher also reports files in
                // subdirectories.
                foreach(string f in Directory.GetFiles(recordPath))
                {
                    if (Device.NewRecordFileHandle(DeviceName, f) == 1)
                    {
                        Interlocked.Increment(ref RecordCount);
                    }
                }
            }
            else
            {
                App.log.Debug("MiniScan ScanPath {0} directory {1} not exist", DeviceName, recordPath);
            }
        }

        /// <summary>
        /// Drains pendingQueue one path at a time. Any dequeue resets idleTicks, and the thread
        /// exits after 3600 consecutive one-second idle sleeps. On exit it clears handleThread so a
        /// later WatchRecordFolder can start a new thread.
        /// </summary>
        void handleRecord()
        {
            int idleTicks=0;

            do
            {
                if (pendingQueue.Count > 0)
                {
                    string fp;

                    // Set before TryDequeue, so there is no moment where the queue looks empty and
                    // handling is still false while a path is in hand.
                    handling = true;
                    if(pendingQueue.TryDequeue(out fp))
                    {
                        if (Device.NewRecordFileHandle(DeviceName, fp) == 1)
                        {
                            Interlocked.Increment(ref RecordCount);
                        }
                    }
                    handling = false;

                    idleTicks = 0;
                }
                else
                {
                    Thread.Sleep(1000);
                    idleTicks++;
                }

            } while (idleTicks < (3600));

            handleThread = null;
        }

        /// <summary>
        /// Copies the list and replaces it with a new one before handling the copy. Events that
        /// arrive during handling go into the new list, and WaitScanDone picks them up on its next
        /// pass.
        /// </summary>
        void handlePending()
        {
            List<string> fl = new List<string>();
            foreach (string f in pendingList)
            {
                fl.Add(f);

            }
            pendingList = new List<string>();

            App.log.Debug("MiniScan handlePending old pending {0}, now pending {1}", fl.Count, pendingList.Count);          

            foreach (string f in fl)
            {
                if (Device.NewRecordFileHandle(DeviceName, f) == 1)
                {
                    Interlocked.Increment(ref RecordCount);
                }
            }
        }

        public void WaitScanDone(int timeOut)
        {
            WaitScanDone(timeOut, true);
        }

        /// <summary>
        /// Returns only after a one-second sleep in which the list and queue are empty, handling is
        /// false, and more than timeOut seconds (capped at 300) have passed since watchUpdate. For
        /// example, with timeOut 5 and a last event at t=0, the check near t=6 breaks.
        /// </summary>
        public void WaitScanDone(int timeOut, bool stopWatch)
        {
            if (timeOut > 300)
            {
                timeOut = 300;
            }
            while (true)
            {
                // Pending list entries are handled here, on the waiting thread itself.
                if (pendingList.Count > 0)
                {
                    handlePending();
                }
                else if (pendingQueue.Count > 0 || handling)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    Thread.Sleep(1000);
                    if (DateTime.Now.Subtract(watchUpdate).TotalSeconds > (timeOut))
                    {
                        break;
                    }
                }
            }

            // With stopWatch false, the watcher and handleThread keep running after the wait.
            if (stopWatch)
            {
                StopWatchRecord();

                if (handleThread != null)
                {
                    handleThread.Abort();
                    handleThread = null;
                }
            }
        }
        /// <summary>
        /// Resets watchUpdate before the directory check. If the folder is missing, no watcher or
        /// thread is created, but WaitScanDone still gets a quiet period that starts now.
        /// </summary>
        public void WatchRecordFolder()
        {
            watchPath   = this.RecordPath;
            watchUpdate = DateTime.Now;

            if (!Directory.Exists(watchPath))
            {
                App.log.Debug("directory {0} not exist", watchPath);
                
                return;
            }

            // Only one handler thread runs at a time; an existing one is reused.
            if (Concurrent && (handleThread == null))
            {
                handleThread = new Thread(handleRecord);
                handleThread.IsBackground = true;
                handleThread.Start();                
            }

            watcher = new FileSystemWatcher(watchPath);
            watcher.Created += new FileSystemEventHandler(OnChanged);
            watcher.Renamed += new RenamedEventHandler(OnRenamed);

            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;
            // Raises the buffer to 32 KiB so bursts of events are less likely to overflow it. It
            // is set after event raising is enabled.
            watcher.InternalBufferSize = 32*1024;

            App.log.Debug("MiniScan watch {2} {0} start, buffer {1}", watchPath, watcher.InternalBufferSize, DeviceName);

         }

        public void StopWatchRecord()
        {
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }

            App.log.Debug("MiniScan watch {0} stoped", watchPath);
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // Any event counts as activity and extends WaitScanDone's wait, even one that queues
            // nothing.
            watchUpdate = DateTime.Now;

            // Only Created events queue a path; other change types are only logged.
            if (e.ChangeType == WatcherChangeTypes.Created)
            {
                App.log.Debug("MiniScan new File:" + e.FullPath + " " + e.ChangeType.ToString());

                if (Concurrent)
                {
                    pendingQueue.Enqueue(e.FullPath);
                }
                else
                {
                    pendingList.Add(e.FullPath);
                }
            }
            else {
                App.log.Debug("MiniScan File:" + e.FullPath + " " + e.ChangeType.ToString());
            }
        }

        // Define the event handlers.
        private void OnRenamed(object source, RenamedEventArgs e)
        {
            // A rename counts as a new file under its new name; only e.FullPath is queued.
            watchUpdate = DateTime.Now;

            App.log.Debug("MiniScan File:{0} renamed to {1}", e.OldFullPath, e.FullPath);

            if (Concurrent)
            {
                pendingQueue.Enqueue(e.FullPath);
            }
            else {
                pendingList.Add(e.FullPath);                
            }
        }
    }
}
