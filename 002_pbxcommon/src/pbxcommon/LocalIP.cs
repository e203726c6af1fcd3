/*
 * Lists the machine's IPv4 unicast addresses with the MAC of their interface and keeps the last
 * list for later lookups.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace pbxcommon
{
    public class IPInfo
    {
        public string IP { get; set; }
        public string Mac { get; set; }
    }

    /// <summary>
    /// The IPv4 addresses of this machine with the MAC of their interface.
    /// </summary>
    public class LocalIP
    {
        /// <summary>
        /// Filled only by GetAllIPs; GetIPMac reads it, so every address gives "" until GetAllIPs
        /// has run.
        /// </summary>
        public List<IPInfo> ipList = new List<IPInfo>();

        public List<IPInfo> GetAllIPs()
        {
            List<IPInfo> found = new List<IPInfo>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // PhysicalAddress.ToString gives hex digits with no separators, or "" for
                        // interfaces without a hardware address such as loopback; two addresses on
                        // one interface give two entries with the same MAC.
                        found.Add(new IPInfo { IP = addr.Address.ToString(), Mac = ni.GetPhysicalAddress().ToString() });
                    }
                }
            }
            // Replaces the cached list as a whole.
            ipList = found;
            return found;
        }

        public string GetIPMac(string ip)
        {
            IPInfo info = ipList.Find(i => i.IP == ip);
            return info == null ? "" : info.Mac;
        }
    }
}
