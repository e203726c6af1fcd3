/*
 * Checks and adds globally open ports of the current Windows Firewall profile, creating its COM
 * objects from their ProgIDs. Both public methods catch every exception and report it through
 * Log4netLog.LWarn.
 */
using System;
using NetFwTypeLib;

namespace pbxcommon
{
    /// <summary>
    /// Opens ports in the Windows Firewall through its COM manager. Where there is no such manager
    /// (Mono) the failure is logged and nothing else happens.
    /// </summary>
    public static class NetFirewall
    {
        static NET_FW_IP_PROTOCOL_ Protocol(string proto)
        {
            // Only the exact text "UDP" selects UDP; anything else, "udp" included, means TCP.
            return proto == "UDP" ? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP : NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
        }

        static INetFwOpenPorts OpenPorts()
        {
            // A new manager is made on each call, so the port list reflects the firewall at that
            // moment.
            INetFwMgr mgr = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            return mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts;
        }

        public static bool NetFwPortExist(int port, string proto)
        {
            try
            {
                foreach (INetFwOpenPort open in OpenPorts())
                {
                    if (open.Port == port && open.Protocol == Protocol(proto))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log4netLog.LWarn("firewall check port {0} {1} fail {2}", port, proto, e.Message);
            }
            // false both when the port is not open and when the check failed.
            return false;
        }

        public static void NetFwAddPorts(string name, int port, string proto)
        {
            try
            {
                // With no such ProgID, GetTypeFromProgID returns null and CreateInstance throws,
                // which the catch logs.
                INetFwOpenPort open = (INetFwOpenPort)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWOpenPort"));
                open.Name = name;
                open.Port = port;
                open.Protocol = Protocol(proto);
                open.Enabled = true;
                OpenPorts().Add(open);
            }
            catch (Exception e)
            {
                Log4netLog.LWarn("firewall add port {0} {1} fail {2}", port, proto, e.Message);
            }
        }
    }
}
