/*
 * Holds one recorded call or voicemail and moves it between three forms: an audio file on disk, a
 * comma-separated line in the daily Record_yyyyMMdd.log files, and a row in the records or
 * voicemail table. The file constructor reads caller, callee and start time from the file name and
 * the duration from the audio header. The line constructor parses a log line. InsertDB writes
 * either form to the database. GetLastRecord scans the last seven days of logs, oldest first, and
 * uses a binary search over each file's lines to find the last line already in the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace pbxmgr
{
    public class RecordInfo
    {
        /// <summary>
        /// Stays false unless a constructor reaches its end. A missing file, a short file name or a
        /// short log line leaves the object invalid.
        /// </summary>
        public bool valid;
        public bool voiceMail;
        public string device;
        public string cpn;
        public string cdpn;
        public string retime;
        public string duration;
        public string filename;
        public string fullpath;
        /// <summary>
        /// The file constructor sets 1, while the line constructor uses 0 unless the line carries a
        /// ninth field.
        /// </summary>
        public int rectype;  //0 iax2, 1 rtp
        public bool flag;

        /// <summary>
        /// Parses names shaped like cpn_cdpn_stamp_rest, with at least four '_' parts. Example:
        /// "101_202_AAAAMMDD-hhmmss_7.wav" gives cpn 101, cdpn 202 and retime "AAAA/MM/DD
        /// hh:mm:ss". A missing file returns at once. A name with fewer than four parts returns
        /// after duration is set but with valid still false.
        /// </summary>
        public RecordInfo(string deviceName, string fullPath, bool isVoiceMail)
        {
            long file_duration;
            FileInfo fino = new FileInfo(fullPath);
            if ( !fino.Exists )
            {
                return;
            }

            file_duration = audioLen(fino);
            // The hh custom format shows only the hours component, so 3725 seconds prints as
            // "01:02:05", and whole days do not appear.
            duration = new TimeSpan(0, 0, (int)file_duration).ToString("hh':'mm':'ss");

            string[] nameParts = fino.Name.Split('_');
            if (nameParts.Length < 4)
            {
                return;
            }
            cpn = nameParts[0];
            cdpn = nameParts[1];
            // A third part longer than 14 characters holds date and time together, and the
            // substrings skip the separator at index 8. Otherwise the date is the first 8
            // characters and the time comes from the fourth part. Fewer than 8 characters in the
            // third part makes Substring throw ArgumentOutOfRangeException.
            if (nameParts[2].Length > 14)
            {
                retime = string.Format("{0}/{1}/{2} {3}:{4}:{5}", nameParts[2].Substring(0, 4),
                                                    nameParts[2].Substring(4, 2),
                                                    nameParts[2].Substring(6, 2),
                                                    nameParts[2].Substring(9, 2),
                                                    nameParts[2].Substring(11, 2),
                                                    nameParts[2].Substring(13, 2));
            }
            else
            {
                retime = string.Format("{0}/{1}/{2} {3}:{4}:{5}", nameParts[2].Substring(0, 4),
                                                    nameParts[2].Substring(4, 2),
                                                    nameParts[2].Substring(6, 2),
                                                    nameParts[3].Substring(0, 2),
                                                    nameParts[3].Substring(2, 2),
                                                    nameParts[3].Substring(4, 2));
            }

            filename = fino.Name;
            fullpath = fino.FullName;
            device = deviceName;
            rectype = 1;
            flag = true;
            voiceMail = isVoiceMail;
            valid = true;
        }

        /// <summary>
        /// Expects "voicemailFlag,device,cpn,cdpn,retime,duration,filename,fullpath[,rectype]",
        /// with "1" in the first field marking voicemail. Fewer than 8 fields marks the object
        /// invalid, and a non-numeric ninth field leaves rectype 0 through TryParse.
        /// </summary>
        public RecordInfo(string recordLine)
        {
            string[] infos = recordLine.Split(',');

            if ( infos.Length < 8 )
            {
                this.valid = false;
            }
            else
            {
                this.valid = true;
                this.voiceMail = infos[0].Equals("1");
                this.device = infos[1];
                this.cpn = infos[2];
                this.cdpn = infos[3];
                this.retime = infos[4];
                this.duration = infos[5];
                this.filename = infos[6];
                this.fullpath = infos[7];
                this.flag = true;
                this.rectype = 0;
                if ( infos.Length > 8 )
                {
                    int.TryParse(infos[8], out rectype);
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so values can be inlined between quotes in the SQL text built
        /// below.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 计算录音时长
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private int audioLen(FileInfo info)
        {
            // Whole seconds, computed per format: mp3 files use the header byte, and all other
            // files are treated as WAV.
            long FileTime = 0L;
            if (!info.Exists)
            {
                return 0;
            }
            if (info.Extension == ".mp3")
            {
                FileStream fs = null;
                try
                {
                    fs = info.OpenRead();
                    // With 0xFF as the first byte, the high nibble n of the third byte gives a
                    // divisor of n*72. Example: 720000 bytes with n=9 gives 720000/648=1111, times
                    // 72 is 79992, divided by 1000 is 79 s. A nibble of 0 divides by zero, which
                    // is caught and falls back to Length/1000.
                    if (fs.ReadByte() == 0xFF)
                    {
                        fs.ReadByte();
                        int mp3_head4 = (fs.ReadByte() & 0xF0) >> 4;

                        mp3_head4 = mp3_head4 * 8 * 9;
                        FileTime = (int)(info.Length / mp3_head4 * 72) / 1000;
                    }
                    else
                    {
                        FileTime = info.Length / 1000;
                    }
                    fs.Close();
                }catch(Exception ex)
                {
                    App.log.DebugFormat( "audioLen open {0} fail {1}", info.FullName, ex.Message);
                    FileTime = info.Length / 1000;
                    if (fs != null)
                        fs.Close();
                }
            }
            else
            {
                try
                {
                    FileStream ffs = info.OpenRead();
                    // Offset 28 of a canonical 44-byte WAV header holds the little-endian 32-bit
                    // byte rate. Example: a rate of 16000 with 160044 bytes gives
                    // (160044-44)/16000 = 10 s.
                    ffs.Seek(28, SeekOrigin.Begin);
                    int byteRate = ffs.ReadByte() + (ffs.ReadByte() << 8) + (ffs.ReadByte() << 16) + (ffs.ReadByte() << 24);
                    // Reading past the end makes ReadByte return -1, which can push the sum to
                    // zero or below. The default rate of 16000 is then used.
                    if (byteRate <= 0)
                    {
                        App.log.Warn("audioLen file {0} header is invalid", info.FullName);
                        byteRate = 16000;
                    }
                    FileTime = (info.Length - 44) / byteRate;
                    ffs.Close();
                }catch(Exception ex)
                {
                    App.log.DebugFormat("audioLen open {0} fail {1}", info.FullName, ex.Message);
                    FileTime = (info.Length - 44) / 16000;
                }

            }
            return (int)FileTime;
        }

        /// <summary>
        /// Needs at least 7 comma fields. It tests the filename in field 6 against the voicemail or
        /// records table, chosen by field 0 being "1". An empty or short line gives false.
        /// </summary>
        public static bool RecordLineExist(string record)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(record))
            {
                string[] rTmp = record.Split(',');
                if (rTmp.Length >= 7)
                {
                    result = RecordInfo.IsRecordInDB(rTmp[6], "", rTmp[0].Equals("1"));
                }

            }
            return result;
        }

        /// <summary>
        /// 检测数据库中是否有此记录
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileExt"></param>
        /// <param name="isVoiceMail"></param>
        /// <returns></returns>
        public static bool IsRecordInDB(string fileName, string fileExt, bool isVoiceMail)
        {
            // With an extension, every occurrence of it is removed from the name, and the name is
            // tried with .mp3 first and then .wav. Without an extension, the name is matched as
            // given.
            string tmp = fileName;
            string SQL = "";
            if (!String.IsNullOrEmpty(fileExt))
            {
                // take as rdp file name
                tmp = fileName.Replace(fileExt, "");
                SQL = String.Format("select * from {0} where filename like '{1}';", isVoiceMail ? "voicemail" : "records", SqlText(tmp+ ".mp3"));
                if (MyDB.Exist(SQL))
                {
                    return true;
                }
                SQL = String.Format("select * from {0} where filename like '{1}';", isVoiceMail ? "voicemail" : "records", SqlText(tmp + ".wav"));
            }
            else
            {
                SQL = String.Format("select * from {0} where filename like '{1}';", isVoiceMail ? "voicemail" : "records", SqlText(tmp));
            }
            return MyDB.Exist(SQL);

        }

        // get last record line in database
        public static void GetLastRecord(out string lastRecord, out string lastFile)
        {
            // Checks Record_yyyyMMdd.log for six days ago through today, oldest first. A file
            // whose checked lines are all missing from the database becomes lastFile with an empty
            // lastRecord. A hit on a line before the end, or any hit in today's file, becomes
            // lastRecord. A file whose last line is stored is skipped as fully written, and
            // missing or empty files are skipped too. If nothing is chosen, today's log is used.
            String logPath = Path.Combine(App.Config.CUSTOM_PATH, "log");
            List<string> logFiles = new List<string>();

            for (int i = 6; i >= 0; i--)
            {
                String logName = "Record_{0}.log";
                String fileName = String.Format(logName, DateTime.Now.AddDays(-1 * i).ToString("yyyyMMdd"));
                logFiles.Add(Path.Combine(logPath, fileName));
            }

            lastRecord = "";
            lastFile = "";
            foreach (string file in logFiles)
            {
                int foundID = -1;
                List<string> rds = new List<string>();
                App.log.Debug("check last record in {0}", file);
                if (!File.Exists(file))
                {
                    continue;
                }
                using (StreamReader reader = new StreamReader(file, Encoding.UTF8))
                {
                    string lineTxt = reader.ReadLine();
                    // Reading stops at the first empty line, so any lines after a blank one are
                    // ignored for this file.
                    while (!string.IsNullOrEmpty(lineTxt))
                    {
                        rds.Add(lineTxt);
                        lineTxt = reader.ReadLine();
                    }
                }
                if (rds.Count == 0)
                {
                    continue;
                }

                bool found = RecordInfo.MidSearchRecord(rds, ref foundID);
                App.log.Debug("check record in {0} , found {1}, foundID {2}", file, found, foundID);
                if (foundID < 0)
                {
                    lastFile = file;
                    break;
                }

                if (foundID >= 0)
                {
                    // not found your record in your file because others have write your records or destory your file
                    if (foundID < rds.Count - 1 || String.Compare(file, logFiles[logFiles.Count - 1]) == 0)
                    {
                        lastRecord = rds[foundID];
                        lastFile = file;
                        break;
                    }
                    continue;
                }
            }   // foreach file

            if (String.IsNullOrEmpty(lastFile))
            {
                lastFile = logFiles[logFiles.Count - 1];
            }

            return;

        }


        /// <summary>
        /// 二分法查找
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="foundID"></param>
        /// <returns></returns>
        private static bool MidSearchRecord(List<string> lines, ref int foundID)
        {
            int count = 0;
            bool result = false;
            int mid, min = 0, max = lines.Count - 1;

            foundID = -1;
            App.log.Debug("MidSearchRecord search lines {0}", lines.Count);
            if ( RecordInfo.RecordLineExist(lines[max]) )
            {
                //the last record has exist, all record have been wrote
                foundID = max;
                return true;
            }
            
            while (true)
            {
                count = count + 1;
                mid = (min + max) / 2;
                if (mid >= lines.Count)
                {
                    break;
                }
                result = RecordInfo.RecordLineExist(lines[mid]);
                App.log.Debug("found {0}, {1}, {2},  min {3} - {4}", mid, lines[mid], result, min, max);
                if (result)
                {
                    foundID = mid;
                }
                if (min >= max)
                {
                    break;
                }
                // Caps the loop at 100 probes; the min >= max test normally ends it long before
                // that.
                if ( count > 100 )
                {
                    break;
                }

                if (result)
                {
                    min = mid + 1;
                }
                else
                {
                    max = mid - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// 插入录音文件对象到数据库
        /// </summary>
        /// <returns></returns>
        public bool InsertDB()
        {
            // Voicemail rows store flag as the formatted bool text. Records rows get a rectype
            // column only when MyDB.UsingSQLite is set. Any ExecuteSql exception is logged with
            // the SQL and turned into a false return.
            string SQL = "";
            if (this.voiceMail)
            {
                SQL = String.Format("insert into voicemail (device,cpn,cdpn,retime,duration,filename,fullpath,flag)" +
                    " values('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}');",
                    SqlText(this.device),
                    SqlText(this.cpn),
                    SqlText(this.cdpn),
                    SqlText(this.retime),
                    SqlText(this.duration),
                    SqlText(this.filename),
                    SqlText(this.fullpath),
                    this.flag);
            }
            else
            {
                if (MyDB.UsingSQLite)
                {
                    SQL = String.Format("insert into records (device,cpn,cdpn,retime,duration,filename,fullpath,rectype)" +
                        " values('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}');",
                        SqlText(this.device),
                        SqlText(this.cpn),
                        SqlText(this.cdpn),
                        SqlText(this.retime),
                        SqlText(this.duration),
                        SqlText(this.filename),
                        SqlText(this.fullpath),
                        this.rectype);
                }
                else
                {
                    SQL = String.Format("insert into records (device,cpn,cdpn,retime,duration,filename,fullpath)" +
                        " values('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                        SqlText(this.device),
                        SqlText(this.cpn),
                        SqlText(this.cdpn),
                        SqlText(this.retime),
                        SqlText(this.duration),
                        SqlText(this.filename),
                        SqlText(this.fullpath));
                }
            }
            try
            {
                MyDB.ExecuteSql(SQL);
            }catch(Exception ex)
            {
                App.log.Warn("insert record fail:{0}, Error:{1}", SQL, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// One-line dump of every field for log output, including null fields, which format as
        /// empty.
        /// </summary>
        public string PrintString()
        {
            return String.Format("device:{0},cpn:{1},cdpn:{2},retime:{3},duration:{4},filename:{5},fullpath:{6},rectype:{7},flag:{8}, voicemail:{9}",
            device, cpn, cdpn, retime, duration, filename, fullpath, rectype, flag, voiceMail);
        }
    }
}
