/*
 * Serves a small HTTP API for local clients. A background thread accepts requests and hands each
 * one to the thread pool. There, Reply reads the body, strips the /pbxmgr/ prefix to get a route,
 * and calls Handle. Handle merges the query and, for most POSTs, the url-encoded body into one
 * form, then dispatches on the route to user, organization, person, token, licence, device and
 * records operations, mostly in OtherdbManage and DeviceManage. Every answer is plain UTF-8 text:
 * "ok", "fail", a token, '&'-joined fields or XML. Any exception thrown by Handle becomes "fail".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using pbxcommon;
using pbxmgr.Utils;

namespace pbxmgr
{
    /// <summary>
    /// The HTTP API of pbxmgr at http://*:LOCAL_PORT/pbxmgr/, for pbxstart and the other clients.
    /// Parameters come from the query string and, for the form routes, from the body.
    /// </summary>
    public class HttpProcess
    {
        /// <summary>
        /// Started in the constructor; Listen keeps accepting only while this listener is
        /// listening, so stopping it ends the accept loop.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The listener is started before the thread, so Listen's IsListening check passes on its
        /// first turn. The thread is a background thread, so it does not keep the process alive.
        /// </summary>
        public HttpProcess()
        {
            listener.Prefixes.Add(string.Format("http://*:{0}/pbxmgr/", App.localRecordPort));
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// GetContext blocks until one request arrives, and the work is queued on the thread pool,
        /// so a slow handler does not hold up accepting the next request. An exception is only
        /// logged and the loop goes on.
        /// </summary>
        void Listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Reply(context));
                }
                catch (Exception e)
                {
                    App.log.Warn("http listen fail {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread per request. The whole body is read before routing, for GET as
        /// well, because Handle needs it as a string.
        /// </summary>
        void Reply(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            // The listener prefix guarantees the path starts with /pbxmgr/; for example
            // "/pbxmgr/records/" gives the route "records".
            string route = context.Request.Url.AbsolutePath.Substring("/pbxmgr/".Length).Trim('/');
            string resp;
            try
            {
                resp = Handle(context.Request.HttpMethod, route, HttpUtility.ParseQueryString(context.Request.Url.Query), body);
            }
            catch (Exception e)
            {
                App.log.Warn("http {0} {1} fail {2}", context.Request.HttpMethod, context.Request.Url, e.Message);
                resp = "fail";
            }
            // The reply has no content type; clients read it as UTF-8 text. A client that has gone
            // away makes the write fail, which is only logged.
            byte[] data = Encoding.UTF8.GetBytes(resp);
            try
            {
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                App.log.Warn("http reply fail {0}", e.Message);
            }
        }

        static string OkFail(bool ok)
        {
            return ok ? "ok" : "fail";
        }

        /// <summary>
        /// Takes no HttpListener types, so it can be driven directly with a method, route, query
        /// and body.
        /// </summary>
        public string Handle(string method, string route, NameValueCollection query, string body)
        {
            // Copies the query, so body values are added to the copy. A key present in both places
            // is joined with a comma by the indexer: action=add in both gives "add,add", which
            // matches no action.
            NameValueCollection form = new NameValueCollection(query);
            // The device and records routes carry an XML body, read later by DeviceInfo and
            // RecordRequest, so it is not parsed as form fields.
            if (method == "POST" && route != "device" && route != "records")
            {
                form.Add(HttpUtility.ParseQueryString(body));
            }
            // A missing action becomes "", so the comparisons below never meet null.
            string action = form["action"] ?? "";
            // Local time in this text form, handed to the login and token checks.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            switch (route)
            {
                case "licence":
                    // Import reruns the licence check, logs its errors only at debug level, and
                    // answers "ok" either way.
                    if (method == "POST" && action == "import")
                    {
                        try
                        {
                            App.local_license_check();
                        }
                        catch (Exception e)
                        {
                            App.log.Debug("license.dll fail :{0}", e.Message);
                        }
                        return "ok";
                    }
                    // Any other licence request gets the licence flag as 1 or 0, then the
                    // application code, expiry time and connection limit, joined by '&'.
                    return string.Format("{0}&{1}&{2}&{3}", App.checkLicense ? 1 : 0, App.applicationCode, App.expireTime, App.Config.MAX_CONN);
                case "login":
                    return OkFail(OtherdbManage.CheckUserInfo(form["userAccount"], form["userPassword"]));
                case "token":
                    return Token(action, form, now);
                case "user":
                    // GET lists; any other method picks by action. An unknown action gives "fail"
                    // because the && below short-circuits before any delete.
                    if (method == "GET")
                    {
                        return OtherdbManage.GetUserInfo();
                    }
                    if (action == "add")
                    {
                        return OkFail(OtherdbManage.AddUserInfo(form["userName"], form["userPassword"], form["extAccountManage"]));
                    }
                    if (action == "update")
                    {
                        return OkFail(OtherdbManage.UpdateUserInfo(form["userName"], form["userPassword"], form["extAccountManage"], form["oldUserName"]));
                    }
                    return OkFail(action == "delete" && OtherdbManage.DeleteUserInfo(form["userName"]));
                case "organization":
                    if (method == "GET")
                    {
                        return OtherdbManage.GetOrganizationInfo();
                    }
                    if (action == "add")
                    {
                        return OkFail(OtherdbManage.AddClassInfo(form["className"]));
                    }
                    if (action == "update")
                    {
                        return OkFail(OtherdbManage.UpdateClassInfo(form["oldClassName"], form["newClassName"]));
                    }
                    return OkFail(action == "delete" && OtherdbManage.DeleteClassInfo(form["className"]));
                case "person":
                    if (method == "GET")
                    {
                        // For GET the action value is passed to the lookup as its argument.
                        return OtherdbManage.GetPersonInfo(action);
                    }
                    if (action == "add")
                    {
                        return OkFail(OtherdbManage.AddPersonInfo(form["extAccount"], form["personName"], form["personPhone"], form["personRemark"], form["className"], form["personPosition"]));
                    }
                    if (action == "update")
                    {
                        return OkFail(OtherdbManage.UpdatePersonInfo(form["oldPersonName"], form["extAccount"], form["personName"], form["personPhone"], form["personRemark"], form["personPosition"]));
                    }
                    return OkFail(action == "delete" && OtherdbManage.DeletePersonInfo(form["personName"]));
                case "device":
                    return DeviceRequest(action, form, body);
                case "records":
                    return Records(method, action, form, body);
                case "event":
                    // Only the ipchange event is handled; it moves device records from origin_ip
                    // to new_ip.
                    if (form["name"] == "ipchange")
                    {
                        DeviceManage.DoResetDeviceRecordIP(form["origin_ip"], form["new_ip"]);
                        return "ok";
                    }
                    return "fail";
            }
            return "fail";
        }

        /// <summary>
        /// Login checks the password and then CheckUserLogin at the current time. On success it
        /// stores and returns a new 32-hex-digit GUID token. Logout answers ok/fail from
        /// CheckUserLogOut.
        /// </summary>
        string Token(string action, NameValueCollection form, string now)
        {
            string user = form["userAccount"];
            if (action == "login")
            {
                if (!OtherdbManage.CheckUserInfo(user, form["userPassword"]) || !OtherdbManage.CheckUserLogin(user, now))
                {
                    return "fail";
                }
                string token = Guid.NewGuid().ToString("N");
                OtherdbManage.SetUserLoginToken(user, token, now);
                return token;
            }
            if (action == "logout")
            {
                return OkFail(OtherdbManage.CheckUserLogOut(user, form["token"]));
            }
            if (action == "records")
            {
                string token = form["token"] ?? "";
                // The token must pass GetToken at the current time before its authority is read;
                // an empty authority means refusal.
                string authority = OtherdbManage.GetToken(token, now) ? OtherdbManage.GetAuthority(token) : "";
                if (authority == "")
                {
                    return "fail";
                }
                // type=voicemail picks the voicemail list; any other type picks the records list.
                bool voicemail = form["type"] == "voicemail";
                if (authority == "all")
                {
                    return voicemail ? OtherdbManage.GetVoicemailInfo() : OtherdbManage.GetRecordInfo();
                }
                // Any authority other than "all" is a ';'-separated list of extensions with empty
                // entries dropped; "801;802;" gives ["801", "802"].
                List<string> exts = authority.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                return voicemail ? OtherdbManage.GetVoicemailInfo(exts) : OtherdbManage.GetRecordInfo(exts);
            }
            return "fail";
        }

        string DeviceRequest(string action, NameValueCollection form, string body)
        {
            if (action == "list")
            {
                using (StringWriter writer = new StringWriter())
                {
                    // ToList serializes a copied list of the current devices, so the XML shows the
                    // set as it was at that moment.
                    new XmlSerializer(typeof(List<Device>)).Serialize(writer, DeviceManage.allDevices.ToList());
                    return writer.ToString();
                }
            }
            // Every action except list needs a DeviceInfo read from the XML body; when it cannot
            // be read, the answer is "fail".
            DeviceInfo info = DeviceInfo.ReadFromXML(body);
            if (info == null)
            {
                return "fail";
            }
            switch (action)
            {
                case "add":
                    DeviceManage.NewDevice(info);
                    return "ok";
                case "modify":
                    DeviceManage.ModifyDevice(info);
                    return "ok";
                case "delete":
                    DeviceManage.DeleteDevice(DeviceManage.FindDevice(info));
                    return "ok";
                case "download_records":
                    Device dev = DeviceManage.FindDevice(info);
                    if (dev == null)
                    {
                        return "fail";
                    }
                    // Separators are removed, so yyyy-MM-dd or yyyy/MM/dd becomes yyyyMMdd. An
                    // absent date keeps the device's previous Downdate.
                    string date = (form["date"] ?? "").Replace("/", "").Replace("-", "");
                    if (date != "")
                    {
                        dev.Downdate = date;
                    }
                    App.StartOrQueue(dev);
                    return "ok";
            }
            return "fail";
        }

        /// <summary>
        /// Import (GET reports state, other methods start one) and stat use form fields. List,
        /// count and delete take a RecordRequest from the XML body and run its sqlQuery as given.
        /// </summary>
        string Records(string method, string action, NameValueCollection form, string body)
        {
            if (action == "import")
            {
                return method == "GET" ? RecordImport.State() : OkFail(RecordImport.StartImport(form["device"], form["path"]));
            }
            if (action == "stat")
            {
                long from, to;
                // A missing or unparsable bound stays 0. The range is half-open, from <= time <
                // to.
                long.TryParse(form["from"], out from);
                long.TryParse(form["to"], out to);
                DataTable stat = DbHelperSQLite.Query("select * from record_count where time >= @from and time < @to;",
                    new SQLiteParameter("@from", from), new SQLiteParameter("@to", to)).Tables[0];
                // Start and count 0 return every row.
                return RowsXml("REC_COUNT", stat, 0, 0);
            }
            RecordRequest req = RecordRequest.ReadFromXML(body);
            if (action == "list")
            {
                DataTable rows;
                try
                {
                    rows = DbHelperSQLite.Query(req.sqlQuery).Tables[0];
                }
                catch (Exception e)
                {
                    App.log.Warn("records list {0} fail {1}", req.sqlQuery, e.Message);
                    // A failing query still answers with a well-formed empty ArrayOfRecords.
                    rows = new DataTable();
                }
                return RowsXml("Records", rows, req.start, req.count);
            }
            // The reply echoes sqlQuery and start, with count set to the matched rows or the rows
            // deleted. It stays 0 on error or for any other action.
            RecordRequest result = new RecordRequest(req.sqlQuery, req.start, 0);
            try
            {
                if (action == "count")
                {
                    result.count = DbHelperSQLite.Query(req.sqlQuery).Tables[0].Rows.Count;
                }
                else if (action == "delete")
                {
                    // Deletes take App.dblock, the lock the cleanup jobs also hold when they
                    // write.
                    lock (App.dblock)
                    {
                        result.count = DbHelperSQLite.ExecuteSql(req.sqlQuery);
                    }
                }
            }
            catch (Exception e)
            {
                App.log.Warn("records {0} {1} fail {2}", action, req.sqlQuery, e.Message);
            }
            return result.GetXMLString();
        }

        /// <summary>
        /// The rows from start, at most count (0 = all), as XmlSerializer writes a List of a class
        /// named element whose members are the columns.
        /// </summary>
        static string RowsXml(string element, DataTable table, int start, int count)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                writer.WriteStartElement("ArrayOf" + element);
                // With count > 0 the window ends at start+count, capped at the row total: 10 rows,
                // start 4, count 3 yields rows 4, 5 and 6. With count 0 it runs to the last row.
                int end = count > 0 ? Math.Min(table.Rows.Count, start + count) : table.Rows.Count;
                // A negative start is raised to 0; a start past the end writes an empty array.
                for (int i = Math.Max(start, 0); i < end; i++)
                {
                    writer.WriteStartElement(element);
                    foreach (DataColumn col in table.Columns)
                    {
                        // NULL columns are omitted, so they read back as missing members rather
                        // than empty strings.
                        if (!(table.Rows[i][col] is DBNull))
                        {
                            // EncodeLocalName makes any column name a legal element name; count(*)
                            // becomes count_x0028__x002A__x0029_. Values use Convert.ToString with
                            // the current culture.
                            writer.WriteElementString(XmlConvert.EncodeLocalName(col.ColumnName), Convert.ToString(table.Rows[i][col]));
                        }
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return sb.ToString();
        }
    }
}
