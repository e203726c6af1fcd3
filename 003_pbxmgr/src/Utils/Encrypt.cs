using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace pbxmgr.Utils
{
    /// <summary>
    /// DES of the stored device passwords, as Base64; the first 8 characters of the key are the
    /// key and the IV.
    /// </summary>
    public static class Encrypt
    {
        static ICryptoTransform Transform(string key, bool encrypt)
        {
            byte[] k = Encoding.UTF8.GetBytes(key.Substring(0, 8));
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            return encrypt ? des.CreateEncryptor(k, k) : des.CreateDecryptor(k, k);
        }

        static byte[] Run(ICryptoTransform transform, byte[] input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    cs.Write(input, 0, input.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns the text unchanged when it cannot be encrypted (null included).
        /// </summary>
        public static string EncryptDES(string text, string key)
        {
            try
            {
                return Convert.ToBase64String(Run(Transform(key, true), Encoding.UTF8.GetBytes(text)));
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Returns the text unchanged when it is not a value EncryptDES wrote with this key.
        /// </summary>
        public static string DecryptDES(string text, string key)
        {
            try
            {
                return Encoding.UTF8.GetString(Run(Transform(key, false), Convert.FromBase64String(text)));
            }
            catch (Exception)
            {
                return text;
            }
        }
    }
}
