// Stand-in for the Cassini web server library that pbxmgr hosts: a small static-file server on
// HttpListener. It serves the files under the physical path at http://*:port/ (GET only, 404 when
// a file is missing, nothing outside the folder).
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Cassini
{
    public class Server
    {
        readonly int port;
        readonly string virtualPath;
        readonly string physicalPath;
        HttpListener listener;

        public Server(int port, string virtualPath, string physicalPath)
        {
            this.port = port;
            this.virtualPath = virtualPath;
            this.physicalPath = Path.GetFullPath(physicalPath);
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://*:{0}{1}", port, virtualPath.EndsWith("/") ? virtualPath : virtualPath + "/"));
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Reply(context);
                }
                catch (Exception)
                {
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        void Reply(HttpListenerContext context)
        {
            string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Substring(virtualPath.Length).TrimStart('/');
            string file = Path.GetFullPath(Path.Combine(physicalPath, relative));
            string root = physicalPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (context.Request.HttpMethod != "GET" || !file.StartsWith(root) || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(file);
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
