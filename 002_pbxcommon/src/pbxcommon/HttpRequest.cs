/*
 * Sends one synchronous HTTP request through HttpWebRequest and returns the reply body as text.
 * Errors are not thrown to the caller. They go to a warning callback that does nothing until
 * SetWarn installs one.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace pbxcommon
{
    /// <summary>
    /// Plain HTTP client used by every part. Each call returns the reply body, or "" after a warning
    /// when anything fails, never null.
    /// </summary>
    public static class HttpRequest
    {
        /// <summary>
        /// The no-op default lets warn be called before SetWarn.
        /// </summary>
        private static LogDebug warnLog = delegate (string format, object[] args) { };

        public static void SetWarn(LogDebug log)
        {
            warnLog = log;
        }

        public static void warn(string format, params object[] args)
        {
            warnLog(format, args);
        }

        public static string Get(string url)
        {
            return SendHttpRequest(url, "GET", null);
        }

        public static string Post(string url, string data)
        {
            return SendHttpRequest(url, "POST", data);
        }

        public static string SendHttpRequest(string url, string method, string body)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // A body is sent only for methods other than GET, as form-encoded UTF-8; Post with
                // null data sends none.
                if (body != null && method != "GET")
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                // HttpWebRequest throws WebException for error status codes such as 404 or 500, so
                // those replies also end in the catch and yield "".
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // The body is read as UTF-8 whatever charset the reply declares.
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                warn("HttpRequest {0} {1} fail {2}", method, url, e.Message);
                return "";
            }
        }
    }
}
