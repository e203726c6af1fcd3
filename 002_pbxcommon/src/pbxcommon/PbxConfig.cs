/*
 * Typed access to the shared settings file. Each property maps one key of section [Config] to a
 * string, with a default for when the key is missing. Every get reads the file and every set
 * rewrites it through AppConfig, so values are current but each access costs a file operation.
 * Callers parse numbers and flags themselves. Device entries go to section [Devices] through
 * AddDevice.
 */
using System;

namespace pbxcommon
{
    /// <summary>
    /// The settings every program reads, kept in section [Config] of the one INI file in the
    /// program folder; [Devices] holds "key=name,path" entries for the recorder.
    /// </summary>
    public class PbxConfig : AppConfig
    {
        const string Section = "Config";
        const string DeviceSection = "Devices";

        string Read(string key, string defaultValue)
        {
            return ReadProfileString(Section, key, defaultValue);
        }

        void Write(string key, string value)
        {
            // null is stored as an empty value, and reading that key later returns "" rather than
            // the property's default.
            WriteProfileString(Section, key, value ?? "");
        }

        /// <summary>
        /// A default applies only when the key is absent: with "UploadTime=" in the file,
        /// UploadTime is "", not "120".
        /// </summary>
        public string LOCAL_PORT { get { return Read("LOCAL_PORT", "1311"); } set { Write("LOCAL_PORT", value); } }
        /// <summary>
        /// The default is the program folder; Device and HealthStatus build their pbxrecord and log
        /// paths under this value.
        /// </summary>
        public string CUSTOM_PATH { get { return Read("CUSTOM_PATH", AppDomain.CurrentDomain.BaseDirectory); } set { Write("CUSTOM_PATH", value); } }
        public string LocalIP { get { return Read("LocalIP", ""); } set { Write("LocalIP", value); } }
        public string LocalMAC { get { return Read("LocalMAC", ""); } set { Write("LocalMAC", value); } }
        public string LastUsePort { get { return Read("LastUsePort", ""); } set { Write("LastUsePort", value); } }
        public string MAX_CONN { get { return Read("MAX_CONN", ""); } set { Write("MAX_CONN", value); } }
        public string RemoteIP { get { return Read("RemoteIP", ""); } set { Write("RemoteIP", value); } }
        public string CompanyName { get { return Read("CompanyName", ""); } set { Write("CompanyName", value); } }
        public string AutoRun { get { return Read("AutoRun", ""); } set { Write("AutoRun", value); } }
        public string SaveRecordDays { get { return Read("SaveRecordDays", "none"); } set { Write("SaveRecordDays", value); } }
        public string CONVERT2MP3 { get { return Read("CONVERT2MP3", ""); } set { Write("CONVERT2MP3", value); } }
        public string WAV_CHANNELS { get { return Read("WAV_CHANNELS", ""); } set { Write("WAV_CHANNELS", value); } }
        public string VOLUME { get { return Read("VOLUME", ""); } set { Write("VOLUME", value); } }
        public string DEBUG_LEVEL { get { return Read("DEBUG_LEVEL", ""); } set { Write("DEBUG_LEVEL", value); } }
        public string BACKUP_LOG_DAYS { get { return Read("BACKUP_LOG_DAYS", ""); } set { Write("BACKUP_LOG_DAYS", value); } }
        public string MinimizetoTray { get { return Read("MinimizetoTray", ""); } set { Write("MinimizetoTray", value); } }
        public string OpenHttpServer { get { return Read("OpenHttpServer", ""); } set { Write("OpenHttpServer", value); } }
        public string SSLMail { get { return Read("SSLMail", ""); } set { Write("SSLMail", value); } }
        public string KEEP_UDPFILE { get { return Read("KEEP_UDPFILE", ""); } set { Write("KEEP_UDPFILE", value); } }
        public string OFFNET_INTERVAL { get { return Read("OFFNET_INTERVAL", ""); } set { Write("OFFNET_INTERVAL", value); } }
        public string AutoCheckNew { get { return Read("AutoCheckNew", ""); } set { Write("AutoCheckNew", value); } }
        public string NewDate { get { return Read("NewDate", ""); } set { Write("NewDate", value); } }
        public string UploadTime { get { return Read("UploadTime", "120"); } set { Write("UploadTime", value); } }
        public string CheckTime { get { return Read("CheckTime", "120"); } set { Write("CheckTime", value); } }
        public string FSPUploadRecordID { get { return Read("FSPUploadRecordID", "0"); } set { Write("FSPUploadRecordID", value); } }
        public string FSPUploadVoicemailID { get { return Read("FSPUploadVoicemailID", "0"); } set { Write("FSPUploadVoicemailID", value); } }
        public string P2pStartPort { get { return Read("P2pStartPort", "30172"); } set { Write("P2pStartPort", value); } }
        public string P2pPortNum { get { return Read("P2pPortNum", "10"); } set { Write("P2pPortNum", value); } }
        public string RecordDownloadTask { get { return Read("RecordDownloadTask", "5"); } set { Write("RecordDownloadTask", value); } }
        public string ConnectionString { get { return Read("ConnectionString", ""); } set { Write("ConnectionString", value); } }

        /// <summary>
        /// Keeps the "[section]" header and removes all lines under it; a missing section is
        /// created empty.
        /// </summary>
        public void CleanSection(string section)
        {
            WriteProfileSection(section, "");
        }

        public void AddDeviceMACNamePath(string mac, string name, string path)
        {
            AddDevice(mac, name, path);
        }

        public void AddDeviceIPNamePath(string ip, string name, string path)
        {
            AddDevice(ip, name, path);
        }

        /// <summary>
        /// Both public variants end here, so a MAC key and an IP key for one device make two
        /// entries; keys match without regard to case, so "aabb..." replaces "AABB...".
        /// </summary>
        void AddDevice(string key, string name, string path)
        {
            // A null or empty key writes nothing.
            if (!string.IsNullOrEmpty(key))
            {
                // Key "001122AABBCC", name "Front", path "d1" gives the line
                // "001122AABBCC=Front,d1".
                WriteProfileString(DeviceSection, key, string.Format("{0},{1}", name, path));
            }
        }
    }
}
