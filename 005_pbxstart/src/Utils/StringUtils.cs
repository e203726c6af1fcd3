using System.IO;

namespace pbxstart.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// The rule of DeviceManage.GetHostAddr: 0 for a host name, 1 an IP, 2 with http://, 3
        /// with https://.
        /// </summary>
        public static int IsHostAddr(string addr, ref int port, out string host)
        {
            return DeviceManage.GetHostAddr(addr, out host, ref port);
        }

        /// <summary>
        /// True for a name that can be a file or folder name.
        /// </summary>
        public static bool IsFileName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
