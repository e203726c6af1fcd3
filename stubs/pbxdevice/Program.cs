// Stand-in for a PBX device's web API, the one pbxmgr and pbxstart talk to:
//   mono pbxdevice.exe PORT PASSWORD [id=value ...]
// It keeps a map id -> value. /xml?method=gw.config.get&name_id=ID...&pass=P answers the asked
// ids that it has; gw.config.set stores each idNNN=value and prints the change; gw.system.reboot
// answers ok. A wrong pass gets <rsp stat="fail"><Error code="3"/></rsp>.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security;
using System.Text;
using System.Web;

namespace pbxdevice
{
    class Program
    {
        static readonly Dictionary<string, string> config = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            string password = args[1];
            for (int i = 2; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                config[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://*:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("pbxdevice listening on {0}", args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] data = Encoding.UTF8.GetBytes(Answer(HttpUtility.ParseQueryString(context.Request.Url.Query), password));
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        static string Answer(NameValueCollection query, string password)
        {
            if (query["pass"] != password)
            {
                return "<rsp stat=\"fail\"><Error code=\"3\"/></rsp>";
            }
            StringBuilder sb = new StringBuilder("<rsp stat=\"ok\">");
            string method = query["method"];
            if (method == "gw.config.get")
            {
                sb.Append("<config>");
                foreach (string id in query.GetValues("name_id") ?? new string[0])
                {
                    if (config.ContainsKey(id))
                    {
                        sb.AppendFormat("<item id=\"{0}\" value=\"{1}\"/>", SecurityElement.Escape(id), SecurityElement.Escape(config[id]));
                    }
                }
                sb.Append("</config>");
            }
            else if (method == "gw.config.set")
            {
                foreach (string key in query.AllKeys)
                {
                    if (key != null && key.StartsWith("id"))
                    {
                        config[key.Substring(2)] = query[key];
                        Console.WriteLine("{0}={1}", key, query[key]);
                    }
                }
            }
            return sb.Append("</rsp>").ToString();
        }
    }
}
