/*
 * Runs two maintenance jobs over the SQLite store. ScanDeleteRecord ages out recording files and
 * their rows. StartDownloadFailRecord, shaped as a System.Timers elapsed handler, retries
 * downloads listed in failrecord. Both do their writes under App.dblock, the lock HttpProcess also
 * takes for record deletes.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using pbxmgr.Utils;

namespace pbxmgr
{
    /// <summary>
    /// Removal of old recordings and retry of failed device downloads.
    /// </summary>
    public class RecordManage
    {
        /// <summary>
        /// Deletes the rows and files of records and voicemail older than SaveRecordDays days;
        /// nothing when it is "none" or not a number.
        /// </summary>
        public void ScanDeleteRecord()
        {
            int days;
            // "none", empty or any other non-number makes the scan do nothing.
            if (!int.TryParse(App.Config.SaveRecordDays, out days))
            {
                return;
            }
            // The cutoff is midnight today minus days; with 30, rows older than 30 days before
            // today's midnight go. retime is compared as text, so rows order correctly only when
            // stored in this same format. The '/' is the current culture's date separator.
            string cut = DateTime.Today.AddDays(-days).ToString("yyyy/MM/dd HH:mm:ss");
            foreach (string table in new string[] { "records", "voicemail" })
            {
                try
                {
                    // Files are deleted before their rows. If a File.Delete throws, that table's
                    // rows stay and the error is logged; the next table is still scanned.
                    lock (App.dblock)
                    {
                        DataTable old = DbHelperSQLite.Query(string.Format("select fullpath from {0} where retime < @cut;", table),
                            new SQLiteParameter("@cut", cut)).Tables[0];
                        foreach (DataRow row in old.Rows)
                        {
                            File.Delete(row[0].ToString());
                        }
                        int n = DbHelperSQLite.ExecuteSql(string.Format("delete from {0} where retime < @cut;", table), new SQLiteParameter("@cut", cut));
                        App.log.Debug("ScanDeleteRecord {0} before {1}: {2}", table, cut, n);
                    }
                }
                catch (Exception e)
                {
                    App.log.Warn("ScanDeleteRecord {0} fail {1}", table, e.Message);
                }
            }
        }

        /// <summary>
        /// Downloads each failrecord folder again; a row goes when its folder comes down, else its
        /// downcount grows.
        /// </summary>
        public void StartDownloadFailRecord(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // All rows are read first. Each download then runs outside the lock, and only the
                // delete or update below takes it.
                DataTable rows = DbHelperSQLite.Query("select rowid, device, date from failrecord;").Tables[0];
                foreach (DataRow row in rows.Rows)
                {
                    // Rows whose device is not loaded are skipped and left as they are.
                    Device dev = DeviceManage.allDevices.FirstOrDefault(d => d.ServerMAC == row["device"].ToString());
                    if (dev == null)
                    {
                        continue;
                    }
                    // A successful download removes the row; a failed one adds 1 to downcount. An
                    // exception ends the whole pass.
                    string sql = dev.DownFolder(row["date"].ToString())
                        ? "delete from failrecord where rowid=@id;"
                        : "update failrecord set downcount=downcount+1 where rowid=@id;";
                    lock (App.dblock)
                    {
                        DbHelperSQLite.ExecuteSql(sql, new SQLiteParameter("@id", row["rowid"]));
                    }
                }
            }
            catch (Exception ex)
            {
                App.log.Warn("StartDownloadFailRecord fail {0}", ex.Message);
            }
        }
    }
}
