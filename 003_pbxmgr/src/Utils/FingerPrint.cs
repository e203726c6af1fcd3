using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace pbxmgr.Utils
{
    /// <summary>
    /// Machine id from the MAC addresses and the host name, and file hashes.
    /// </summary>
    public static class FingerPrint
    {
        static string Hex(byte[] hash)
        {
            return string.Concat(hash.Select(b => b.ToString("X2")).ToArray());
        }

        /// <summary>
        /// MD5 of the sorted MACs and the host name as "XXXX-XXXX-XXXX-XXXX"; never throws.
        /// </summary>
        public static string Value()
        {
            string source = "";
            try
            {
                source = Environment.MachineName + string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                    .Select(n => n.GetPhysicalAddress().ToString()).Where(m => m.Length > 0).OrderBy(m => m).ToArray());
            }
            catch (Exception)
            {
            }
            using (MD5 md5 = MD5.Create())
            {
                string hex = Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(source)));
                return string.Format("{0}-{1}-{2}-{3}", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
            }
        }

        /// <summary>
        /// MD5 hex of the file; channels is read from the WAV header (0 when the file is too
        /// short).
        /// </summary>
        public static string GetFileMD5(string file, out int channels)
        {
            byte[] data = File.ReadAllBytes(file);
            channels = data.Length >= 24 ? BitConverter.ToInt16(data, 22) : 0;
            using (MD5 md5 = MD5.Create())
            {
                return Hex(md5.ComputeHash(data));
            }
        }
    }
}
