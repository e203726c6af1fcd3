using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// One row of pbxmgr's record_count table (connection and record counts at a time).
    /// </summary>
    public class REC_COUNT
    {
        public int time { get; set; }
        public int avg_conn { get; set; }
        public int max_conn { get; set; }
        public int recv_count { get; set; }
        public int finish_count { get; set; }
        public int record_count { get; set; }

        /// <summary>
        /// pbxmgr's record_count rows with from &lt;= time &lt; to.
        /// </summary>
        public static List<REC_COUNT> GetStat(int from, int to)
        {
            return GetFromXML(HttpRequest.Get(string.Format("{0}/pbxmgr/records?action=stat&from={1}&to={2}", App.pbxMgrURL, from, to)));
        }

        /// <summary>
        /// Rows of a "records?action=stat" reply; an empty list when it cannot be read.
        /// </summary>
        public static List<REC_COUNT> GetFromXML(string xml)
        {
            try
            {
                return (List<REC_COUNT>)new XmlSerializer(typeof(List<REC_COUNT>)).Deserialize(new StringReader(xml));
            }
            catch (Exception e)
            {
                App.log.DebugFormat("REC_COUNT GetFromXML {0} fail {1}", xml, e.Message);
                return new List<REC_COUNT>();
            }
        }
    }
}
