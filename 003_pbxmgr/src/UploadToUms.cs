/*
 * Zips one day's log files into the temp folder and sends the zip with FSPDown.fspput, deleting
 * the zip afterwards in every case. The result is true only when the transfer's reply contains
 * "ok" and does not contain "Failed". Any exception is logged and gives false.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace pbxmgr
{
    /// <summary>
    /// Zips one day's log files and puts the zip to a server through fspClientDemo.
    /// </summary>
    public class UploadToUms
    {
        private readonly string logFolder;

        public UploadToUms(string logFolder)
        {
            this.logFolder = logFolder;
        }

        /// <summary>
        /// The day's files are those written that day or named with its date (yyyyMMdd).
        /// </summary>
        public bool UploadLog(string toServer, DateTime day)
        {
            string stamp = day.ToString("yyyyMMdd");
            // For example, appID plus the day gives "<appID>_log_<yyyyMMdd>.zip", which is both
            // the temp file and the remote name.
            string name = string.Format("{0}_log_{1}.zip", App.appID, stamp);
            string zipFile = Path.Combine(Path.GetTempPath(), name);
            try
            {
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipFile)))
                {
                    foreach (string file in Directory.GetFiles(logFolder))
                    {
                        // A file is taken when its name contains the stamp or when it was last
                        // written on that day; files matching neither are skipped.
                        if (!Path.GetFileName(file).Contains(stamp) && File.GetLastWriteTime(file).Date != day.Date)
                        {
                            continue;
                        }
                        zip.PutNextEntry(new ZipEntry(Path.GetFileName(file)));
                        // FileShare.ReadWrite lets a log that is still open for writing be read
                        // into the zip.
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            fs.CopyTo(zip);
                        }
                    }
                }
                string result = FSPDown.fspput(toServer, zipFile, name);
                App.log.Debug("upload log {0} to {1}: {2}", name, toServer, result);
                return result.Contains("ok") && !result.Contains("Failed");
            }
            catch (Exception e)
            {
                App.log.Warn("upload log {0} fail {1}", name, e.Message);
                return false;
            }
            finally
            {
                // Runs after success, failure or an exception, so no zip is left in the temp
                // folder.
                File.Delete(zipFile);
            }
        }
    }
}
