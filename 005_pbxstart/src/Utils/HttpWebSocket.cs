using System;
using System.Threading;
using pbxcommon;

namespace pbxstart.Utils
{
    /// <summary>
    /// Requests to a device's web API on a background thread; the reply goes to ReceiveDone, a
    /// failure to ReceiveError.
    /// </summary>
    public class HttpWebSocket
    {
        public Action<string> ReceiveDone;
        public Action<string> ReceiveError;

        /// <summary>
        /// GET, or POST of postData when it is not null.
        /// </summary>
        public void GetHtmlUseSocket(string url, string postData = null)
        {
            Thread thread = new Thread(() =>
            {
                string reply = HttpRequest.SendHttpRequest(url, postData == null ? "GET" : "POST", postData);
                if (string.IsNullOrEmpty(reply))
                {
                    ReceiveError?.Invoke(url);
                }
                else
                {
                    ReceiveDone?.Invoke(reply);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
