/*
 * Reads and writes key=value entries of pbxrecord.ini in the program folder, parsing the file line
 * by line with no cache. Each public call takes the static lock and loads all lines. FindSection
 * then locates the section and FindKey the entry, and writers rewrite the whole file through Save.
 * Section and key names match without regard to case, and lines that are not entries, such as
 * comments, are kept unless a whole section is replaced. The lock is static, so it orders calls
 * from all instances in one process but does nothing between processes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace pbxcommon
{
    /// <summary>
    /// INI file read and written in managed code. The file is read again on every call, so what
    /// another program writes is seen at once.
    /// </summary>
    public class AppConfig
    {
        private static readonly object fileLock = new object();
        private readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbxrecord.ini");

        List<string> ReadLines()
        {
            // A missing file reads as no lines, so reads return their defaults and the first write
            // creates the file.
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
        }

        /// <summary>
        /// Index of the "[section]" line and the index just past the section's last line.
        /// </summary>
        static int FindSection(List<string> lines, string section, out int end)
        {
            int start = -1;
            // end starts at lines.Count, so the last section of the file runs to the end of the
            // file.
            end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (!line.StartsWith("[") || !line.EndsWith("]"))
                {
                    continue;
                }
                // Once the section is found, the next header of any name ends it; a later header
                // with the same name starts a separate section that is never used.
                if (start >= 0)
                {
                    end = i;
                    break;
                }
                // The brackets are cut off and the inner text trimmed, so "[ Config ]" matches
                // "config".
                if (string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                }
            }
            return start;
        }

        static int FindKey(List<string> lines, int start, int end, string key)
        {
            // The scan starts after the header line; eq > 0 skips lines with no '=' or a leading
            // '='; the first matching line wins.
            for (int i = start + 1; i < end; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public string ReadProfileString(string section, string key, string defaultValue)
        {
            lock (fileLock)
            {
                List<string> lines = ReadLines();
                int end;
                int start = FindSection(lines, section, out end);
                int at = start < 0 ? -1 : FindKey(lines, start, end, key);
                // The value is everything after the first '=', trimmed: "LOCAL_PORT = 1311 " gives
                // "1311" and "k=a=b" gives "a=b"; an entry with an empty value returns "", not
                // defaultValue.
                return at < 0 ? defaultValue : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
            }
        }

        public bool WriteProfileString(string section, string key, string value)
        {
            lock (fileLock)
            {
                List<string> lines = ReadLines();
                int end;
                int start = FindSection(lines, section, out end);
                string entry = key + "=" + value;
                if (start < 0)
                {
                    // A missing section is appended at the end of the file, holding just this
                    // entry.
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                else
                {
                    int at = FindKey(lines, start, end, key);
                    if (at < 0)
                    {
                        // end is the index of the next header, so a new key lands after any blank
                        // or comment lines that close the section.
                        lines.Insert(end, entry);
                    }
                    else
                    {
                        lines[at] = entry;
                    }
                }
                // Returns false only when the file cannot be written; the change is then lost.
                return Save(lines);
            }
        }

        /// <summary>
        /// The section's entries as "k=v\0k=v"; "" when the section is missing or empty.
        /// </summary>
        public string ReadProfileSection(string section)
        {
            lock (fileLock)
            {
                List<string> lines = ReadLines();
                int end;
                int start = FindSection(lines, section, out end);
                List<string> entries = new List<string>();
                // The start >= 0 test makes the loop empty for a missing section.
                for (int i = start + 1; start >= 0 && i < end; i++)
                {
                    if (lines[i].IndexOf('=') > 0)
                    {
                        entries.Add(lines[i].Trim());
                    }
                }
                // Lines "a=1" and " b = 2" give "a=1\0b = 2"; lines without a '=' past their first
                // character are left out.
                return string.Join("\0", entries.ToArray());
            }
        }

        /// <summary>
        /// Replaces the section's entries with data ("k=v\0k=v"); "" empties the section.
        /// </summary>
        public bool WriteProfileSection(string section, string data)
        {
            lock (fileLock)
            {
                List<string> lines = ReadLines();
                int end;
                int start = FindSection(lines, section, out end);
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                    end = lines.Count;
                }
                // Removes every line of the section, comments and blank lines included; a newly
                // added section has none to remove.
                lines.RemoveRange(start + 1, end - start - 1);
                if (!string.IsNullOrEmpty(data))
                {
                    // Parts are inserted as given, untrimmed; empty parts from "\0\0" or a
                    // trailing "\0" are dropped.
                    lines.InsertRange(start + 1, data.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
                }
                return Save(lines);
            }
        }

        bool Save(List<string> lines)
        {
            try
            {
                // Writes UTF-8 without a byte order mark; ReadAllLines with UTF8 also accepts a
                // file that has one.
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                // Any write failure, such as a read-only or locked file, becomes false.
                return false;
            }
        }
    }
}
