/*
 * Tracks the UDP ports of pbxrecord, pbxmgr and pbxstart. The side that receives keepalives calls
 * HandleKeepAlive, which records the sender's port and answers with all known ports. The other
 * programs call ParseKeepAlivePort on that answer. A port of 0 means not yet known, and
 * HealthStatus sends nothing to it.
 */
using System;

namespace pbxcommon
{
    /// <summary>
    /// Keepalive between the programs over UDP on loopback. PbxService answers "keepalive:NAME"
    /// with "keepalive:pbxrecord=P&amp;pbxmgr=P&amp;pbxstart=P", the ports it has seen; the others
    /// read that reply to learn where to send.
    /// </summary>
    public class PbxKeepAlive
    {
        public int ServicePort;
        public int DiscoveryCount;
        public int RecordPort;
        public int MgrPort;
        public int StartPort;
        /// <summary>
        /// Set at construction, so ages count from creation until the first keepalive.
        /// </summary>
        public DateTime MgrLastAlive = DateTime.Now;
        public DateTime RecordLastAlive = DateTime.Now;

        public string HandleKeepAlive(string remote, string msg)
        {
            // The name is the text after the first ':'; the port is the text after the last ':' of
            // the remote endpoint.
            string name = msg.Substring(msg.IndexOf(':') + 1).Trim();
            int port;
            // If parsing fails, port stays 0, which then replaces the known port of that name.
            int.TryParse(remote.Substring(remote.LastIndexOf(':') + 1), out port);
            if (name == "pbxmgr")
            {
                MgrPort = port;
                MgrLastAlive = DateTime.Now;
            }
            else if (name == "pbxrecord")
            {
                RecordPort = port;
                RecordLastAlive = DateTime.Now;
            }
            else if (name == "pbxstart")
            {
                StartPort = port;
            }
            return string.Format("keepalive:pbxrecord={0}&pbxmgr={1}&pbxstart={2}", RecordPort, MgrPort, StartPort);
        }

        public void ParseKeepAlivePort(string msg)
        {
            foreach (string item in msg.Substring(msg.IndexOf(':') + 1).Split('&'))
            {
                string[] pair = item.Split('=');
                int port;
                // Items without exactly one '=', or whose port is not a number, are skipped; 0 is
                // accepted, so "pbxrecord=0" clears a known port.
                if (pair.Length != 2 || !int.TryParse(pair[1], out port))
                {
                    continue;
                }
                if (pair[0] == "pbxrecord")
                {
                    RecordPort = port;
                }
                else if (pair[0] == "pbxmgr")
                {
                    MgrPort = port;
                }
                else if (pair[0] == "pbxstart")
                {
                    StartPort = port;
                }
            }
        }

        public string ShowKeepalive()
        {
            return string.Format("service {0}, pbxrecord {1} alive {2}, pbxmgr {3} alive {4}, pbxstart {5}",
                ServicePort, RecordPort, RecordLastAlive.ToString("yyyy-MM-dd HH:mm:ss"),
                MgrPort, MgrLastAlive.ToString("yyyy-MM-dd HH:mm:ss"), StartPort);
        }
    }
}
