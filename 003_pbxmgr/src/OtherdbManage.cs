/*
 * Static helpers that read and write the userinfo, organizationinfo, personinfo, devices, records
 * and voicemail tables of a SQLite database, plus one routine that splits a host endpoint into
 * address and port. Most writers follow one pattern: a MyDB.Exist query decides the bool result,
 * and only then does the change run through MyDB.ExecuteSql inside lock(App.dblock), while reads
 * go through DbHelperSQLite without that lock. Login state lives in the userinfo Token and
 * LoginTime columns: SetUserLoginToken stamps them, CheckUserLogin and GetToken test them against
 * a ten-minute window, and CheckUserLogOut blanks them. Query results come back as flat strings,
 * with fields joined by commas and rows joined by '=' or '&'.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using pbxmgr.Utils;
using System.Net.NetworkInformation;

using System.Data;
using System.Data.SQLite;

namespace pbxmgr
{
	/// <summary>
	/// Every member is static and the class holds no instance state, so an instance carries
	/// nothing.
	/// </summary>
	public class OtherdbManage
	{
		public OtherdbManage()
		{
		}
	
		/// <summary>
		/// Accepts any text IPAddress.TryParse accepts, IPv4 or IPv6; a host name such as
		/// "pbx.local" gives false.
		/// </summary>
		public static bool IsIPAddress(string addr)
		{
			IPAddress result;
			return IPAddress.TryParse(addr, out result);
		}

		public static int GetHostAddr(string endpoint, out string addr, ref int port)
		{
			// Starts as "no scheme" and is overwritten by the scheme branches below and by the IP
			// check at the end.
			int result = 1;
			addr = "";
			if (endpoint.StartsWith("http://")) {
				port = 80;
				endpoint = endpoint.Replace("http://", "");
				result = 2;
			} else if (endpoint.StartsWith("https://")) {
				port = 443;
				endpoint = endpoint.Replace("https://", "");
				result = 3;
			}
			// Only the first two ':' pieces are used. A non-numeric port makes int.TryParse write
			// 0 into port, replacing the scheme default.
			if (endpoint.Contains(":")) {
				addr = endpoint.Split(':')[0];
				int.TryParse(endpoint.Split(':')[1], out port);
			} else {
				addr = endpoint;
			}
			IPAddress addr2;
			// A successful parse replaces addr with IPAddress.ToString(), so the caller gets the
			// parser's normalized text rather than the raw input.
			if (IPAddress.TryParse(addr, out addr2)) {
				addr = addr2.ToString();
			} else {
				result = 0;
			}
			return result;
		}

        /// <summary>
        /// Doubles every single quote so the value can sit between quotes in SQL text, e.g. O'Neil
        /// becomes O''Neil. Null stays null, and String.Format renders it as an empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns false without writing when a device with this exact name exists. Otherwise it
        /// inserts the row under App.dblock and returns true.
        /// </summary>
        public static bool AddUploadDeviceInfo(string devicename)
        {
            SQLiteParameter name = new SQLiteParameter("@name", devicename);
            String SQL = "select name from devices where name=@name;";
            if (MyDB.Exist(SQL, name))
            {
                return false;
            }
            SQL = "insert into devices (name) values (@name);";
            lock(App.dblock) {
                MyDB.ExecuteSql(SQL, name);
            }
            return true;
        }
        //检测是否存在此用户名和密码的记录
        public static bool CheckUserInfo(string userAccount, string userPassword)
        {
            // True only when the first selected column, UserName, equals userAccount, meaning a
            // row matched both name and password. The second query's ExtensionInfo goes only to
            // the debug log and has no effect on the result.
            App.log.Debug("user:{0}", userAccount);
            SQLiteParameter user = new SQLiteParameter("@user", userAccount), pass = new SQLiteParameter("@pass", userPassword);
            object obj = DbHelperSQLite.GetSingle("select UserName,UserPassword from userinfo where UserName=@user and UserPassword=@pass;", user, pass);
            App.log.Debug("result:{0}", (string)obj);
            if ((string)obj == userAccount)
            {
                object authorityobj = DbHelperSQLite.GetSingle("select ExtensionInfo from userinfo where UserName=@user and UserPassword=@pass;", user, pass);
                App.log.Debug("authority_result:{0}", (string)authorityobj);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Decides whether a new login may proceed. It returns true when the user has no stored
        /// token (never logged in, logged out, or no such user). It also returns true when the
        /// stored LoginTime is not later than nowTime minus ten minutes. It returns false while a
        /// login from the last ten minutes is on record. Example: nowTime 12:30:00 gives a cutoff
        /// of 12:20:00. A LoginTime of 12:25:00 matches the query and blocks the login, while
        /// 12:15:00 does not match and allows it.
        /// </summary>
        public static bool CheckUserLogin(string userAccount, string nowTime)
        {
            SQLiteParameter user = new SQLiteParameter("@user", userAccount);
            string sqls = "select Token from userinfo where UserName=@user;";
            // An empty Token, as written by CheckUserLogOut, counts the same as a missing row
            // here.
            object resultExist = DbHelperSQLite.GetSingle(sqls, user);
            App.log.Debug("resultExist :{0}", !string.IsNullOrEmpty((string)resultExist));
            if (string.IsNullOrEmpty((string)resultExist))
            {
                //用户没有上次的访问记录
                return true;
            }
            // Convert.ToDateTime throws FormatException when nowTime is not parseable date-time
            // text, so callers must pass a real timestamp.
            DateTime dt = Convert.ToDateTime(nowTime);
            Double addTime = -10;   //延时限制

            DateTime beforeDT = dt.AddMinutes(addTime);
            // The cutoff is written as yyyy-MM-dd HH:mm:ss and compared with LoginTime using SQL
            // '>'. The ordering follows time only if LoginTime is stored as text in this same
            // layout, which SetUserLoginToken leaves to its caller.
            string endTime = beforeDT.ToString("yyyy-MM-dd HH:mm:ss");

            sqls = "select Token from userinfo where UserName=@user and LoginTime > @time;";
            App.log.Debug("test CheckUserLogin sqls :{0}", sqls);
            object result = DbHelperSQLite.GetSingle(sqls, user, new SQLiteParameter("@time", endTime));
            if (string.IsNullOrEmpty((string)result))
            {
                //用户最近登录时间大于保存的时间
                return true;
            }
            return false;   //默认不能登陆

        }
        /// <summary>
        /// Ends a session only when the token belongs to this user. Blanking Token and LoginTime
        /// makes a later CheckUserLogin return true and makes GetToken reject the old token. A
        /// mismatched token leaves the row untouched and returns false.
        /// </summary>
        public static bool CheckUserLogOut(string userAccount,string token)
        {
            SQLiteParameter user = new SQLiteParameter("@user", userAccount);
            string sqls = "select UserName from userinfo where UserName=@user and Token=@token;";
         
            object obj = DbHelperSQLite.GetSingle(sqls, user, new SQLiteParameter("@token", token));
            App.log.Debug("result:{0}", (string)obj);
            if ((string)obj == userAccount)
            {
                sqls = "update userinfo set Token='',LoginTime='' where UserName=@user;";
                lock (App.dblock)
                {
                    MyDB.ExecuteSql(sqls, user);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Overwrites token and time with no existence check and returns true once ExecuteSql
        /// returns, even if no row has that UserName. loginTime should follow the yyyy-MM-dd
        /// HH:mm:ss layout used for the cutoffs in CheckUserLogin and GetToken.
        /// </summary>
        public static bool SetUserLoginToken(string userAccount, string token,string loginTime)
        {
            string sqls = "update userinfo set Token=@token,LoginTime=@time where UserName=@user;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(sqls, new SQLiteParameter("@token", token), new SQLiteParameter("@time", loginTime), new SQLiteParameter("@user", userAccount));
            }
            return true;
        }
        /// <summary>
        /// Builds "names=counts" with both lists in the same order. Classes A and B with 3 and 0
        /// people give "A,B=3,0"; with no classes the result is "". The first reader is closed
        /// before the per-class count queries run.
        /// </summary>
        public static string GetOrganizationInfo()
        {
            string result = "";
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader("select ClassName from organizationinfo;");
            List<string> classNamelist = new List<string>();
            while (reader.Read())
            {
                string className = reader["ClassName"].ToString();
                classNamelist.Add(className);
            }
            reader.Close();
            if (classNamelist.Count == 0)
            {
                return result;
            }
            List<int> personNumsList = new List<int>();
            foreach(string t in classNamelist)
            {
                SQLiteDataReader reader_tmp = DbHelperSQLite.ExecuteReader("select count(ClassName) from personinfo where ClassName=@class;", new SQLiteParameter("@class", t));
                // count() always yields exactly one row, even for a class with no people, so a
                // single Read followed by GetInt32(0) is enough.
                reader_tmp.Read();
                personNumsList.Add(reader_tmp.GetInt32(0));
                reader_tmp.Close();
            }
            
            string t1 = String.Join(",", classNamelist.ToArray());
            string t2 = String.Join(",", personNumsList.ToArray());
            result = t1 + "=" + t2;
            return result;
        }
        /// <summary>
        /// The duplicate check looks at ClassName alone, across every OrganizationName. The new row
        /// is tagged with the configured App.Config.CompanyName.
        /// </summary>
        public static bool AddClassInfo(string classname)
        {
            SQLiteParameter name = new SQLiteParameter("@class", classname);
            String SQL = "select ClassName from organizationinfo where ClassName=@class;";
            if (MyDB.Exist(SQL, name))
            {
                return false;
            }
            SQL = "insert into organizationinfo (OrganizationName,ClassName) values (@company,@class);";
            lock(App.dblock) {
                MyDB.ExecuteSql(SQL, new SQLiteParameter("@company", App.Config.CompanyName), name);
            }
            return true;
        }
        /// <summary>
        /// Removes only the organizationinfo row. People in personinfo that still name this class
        /// are not changed here.
        /// </summary>
        public static bool DeleteClassInfo(string classname)
        {
            SQLiteParameter name = new SQLiteParameter("@class", classname);
            String SQL = "select ClassName from organizationinfo where ClassName=@class;";
            if (!MyDB.Exist(SQL, name))
            {
                return false;
            }
            SQL = "delete from organizationinfo where ClassName=@class;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, name);
            }
            return true;
        }
        /// <summary>
        /// Only the old name is checked before the rename. personinfo rows keep the old ClassName
        /// text.
        /// </summary>
        public static bool UpdateClassInfo(string oldclassname,string newclassname)
        {
            SQLiteParameter oldname = new SQLiteParameter("@old", oldclassname);
            String SQL = "select ClassName from organizationinfo where ClassName=@old;";
            if (!MyDB.Exist(SQL, oldname))
            {
                return false;
            }
            SQL = "update organizationinfo set ClassName=@new where ClassName=@old;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, new SQLiteParameter("@new", newclassname), oldname);
            }
            return true;
        }

        //具体班级内的人信息
        public static string GetPersonInfo(string classname)
        {
            // Each person becomes "name,ext,position,phone,remark", and persons are joined with
            // '='. An unknown or empty class returns "".
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader("select PersonName,ExtAccount,Position,PersonPhone,Remark from personinfo where ClassName=@class;", new SQLiteParameter("@class", classname));
            List<string> perinfolist = new List<string>();
            while (reader.Read())
            {
                string personName = reader["PersonName"].ToString();
                string extAccount = reader["ExtAccount"].ToString();
                string personPosition = reader["Position"].ToString();
                string personPhone = reader["PersonPhone"].ToString();
                string personRemark = reader["Remark"].ToString();
                string perinfo = personName + "," + extAccount + "," + personPosition + "," + personPhone + "," + personRemark;
                perinfolist.Add(perinfo);
                
            }
            reader.Close();
            if (perinfolist.Count == 0)
            {
                return "";
            }
            string result = String.Join("=", perinfolist.ToArray());
            return result;
        }

        /// <summary>
        /// PersonName is the key here, so every person row with this name is deleted together.
        /// </summary>
        public static bool DeletePersonInfo(string personname)
        {
            SQLiteParameter name = new SQLiteParameter("@name", personname);
            String SQL = "select PersonName from personinfo where PersonName=@name;";
            if (!MyDB.Exist(SQL, name))
            {
                return false;
            }
            SQL = "delete from personinfo where PersonName=@name;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, name);
            }
            return true;
        }
        /// <summary>
        /// Matches on the old name and rewrites every column except ClassName and OrganizationName.
        /// The parameters are bound by name, so their order in the ExecuteSql call does not matter.
        /// </summary>
        public static bool UpdatePersonInfo(string oldpersonname,string extaccount, string personname, string personphone, string personremark,string personposition)
        {
            SQLiteParameter oldname = new SQLiteParameter("@old", oldpersonname);
            String SQL = "select PersonName from personinfo where PersonName=@old;";
            if (!MyDB.Exist(SQL, oldname))
            {
                return false;
            }
            SQL = "update personinfo set ExtAccount=@ext,PersonName=@name,PersonPhone=@phone,Remark=@remark,Position=@position  where PersonName=@old;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, new SQLiteParameter("@ext", extaccount), new SQLiteParameter("@name", personname), new SQLiteParameter("@phone", personphone),
                                new SQLiteParameter("@remark", personremark), oldname, new SQLiteParameter("@position", personposition));
            }
            return true;
        }
        /// <summary>
        /// The existence check makes a person name unique across all classes, not just within
        /// classname. A name that exists anywhere returns false and inserts nothing.
        /// </summary>
        public static bool AddPersonInfo(string extaccount, string personname, string personphone, string personremark,string classname,string personposition)
        {
            SQLiteParameter name = new SQLiteParameter("@name", personname);
            String SQL = "select PersonName from personinfo where PersonName=@name;";
            App.log.Debug("{0}", SQL);
            if (MyDB.Exist(SQL, name))
            {
                return false;
            }
            App.log.Debug("AddPersonInfo className;{0}", classname);
            SQL = "insert into personinfo (ExtAccount,PersonName,PersonPhone,Position,OrganizationName,ClassName,Remark) values (@ext,@name,@phone,@position,@company,@class,@remark);";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, new SQLiteParameter("@ext", extaccount), name, new SQLiteParameter("@phone", personphone), new SQLiteParameter("@position", personposition),
                                new SQLiteParameter("@company", App.Config.CompanyName), new SQLiteParameter("@class", classname), new SQLiteParameter("@remark", personremark));
            }
            return true;
        }
        /// <summary>
        /// Returns false when the user name exists. Otherwise it stores the name, password and
        /// extension text as given and returns true.
        /// </summary>
        public static bool AddUserInfo(string username, string password, string extaccountmanage)
        {
            SQLiteParameter name = new SQLiteParameter("@name", username);
            String SQL = "select UserName from userinfo where UserName=@name;";
            if (MyDB.Exist(SQL, name))
            {
                return false;
            }
            SQL = "insert into userinfo (UserName,UserPassword,ExtensionInfo) values (@name,@pass,@ext);";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, name, new SQLiteParameter("@pass", password), new SQLiteParameter("@ext", extaccountmanage));
            }
            return true;
        }
        /// <summary>
        /// Fails when oldusername is missing or when a rename would land on another existing user.
        /// The second check is skipped when the name is unchanged. Example: renaming "a" to "b"
        /// while "b" exists returns false; saving "a" as "a" with a new password returns true.
        /// </summary>
        public static bool UpdateUserInfo(string username, string password, string extaccountmanage,string oldusername)
        {
            SQLiteParameter name = new SQLiteParameter("@name", username), oldname = new SQLiteParameter("@old", oldusername);
            String SQL = "select UserName from userinfo where UserName=@old;";
            if (!MyDB.Exist(SQL, oldname) || (username != oldusername && MyDB.Exist("select UserName from userinfo where UserName=@name;", name)))
            {
                return false;
            }
            SQL = "update userinfo set UserName=@name,UserPassword=@pass,ExtensionInfo=@ext where UserName=@old;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, name, new SQLiteParameter("@pass", password), new SQLiteParameter("@ext", extaccountmanage), oldname);
            }
            return true;
        }
        public static string GetUserInfo()
        {
            // Rows come back as "user,password,ext" joined with '&'; with no users the Join yields
            // "".
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader("select UserName,UserPassword,ExtensionInfo from userinfo;");
            List<string> userList = new List<string>();
            while (reader.Read())
            {
                string userName = reader["UserName"].ToString();
                string userPassword = reader["UserPassword"].ToString();
                string extensionAccount = reader["ExtensionInfo"].ToString();
                string userinfoTmp = userName + "," + userPassword + "," + extensionAccount;
                userList.Add(userinfoTmp);
            }
            reader.Close();
            return String.Join("&", userList.ToArray());
        }

        /// <summary>
        /// Returns false for an unknown user; otherwise it deletes the row and its login token with
        /// it.
        /// </summary>
        public static bool DeleteUserInfo(string username)
        {
            SQLiteParameter name = new SQLiteParameter("@name", username);
            String SQL = "select UserName from userinfo where UserName=@name;";
            if (!MyDB.Exist(SQL, name))
            {
                return false;
            }
            SQL = "delete from userinfo where UserName=@name;";
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL, name);
            }
            return true;
        }

        /// <summary>
        /// Returns records where any listed extension is caller (cpn) or callee (cdpn). An empty
        /// list returns "" without querying. Each row is
        /// "device,cpn,cdpn,retime,duration,filename,fullpath", and rows are joined with '&amp;'.
        /// </summary>
        public static string GetRecordInfo(List<string> extinfos)
        {
            string result = "";
            string tmpContent = "";
            if (extinfos.Count == 0)
            {
                return result;
            }
            foreach (string t in extinfos)
            {
                // The extension is inlined as a quoted literal after SqlLiteral, e.g. "201" gives
                // cpn='201' or cdpn='201'. The pieces are chained with " or ".
                string content = String.Format("cpn='{0}' or cdpn='{0}'", SqlLiteral(t));
                if (string.IsNullOrEmpty(tmpContent))
                {
                    tmpContent = content;
                }
                tmpContent = tmpContent + " or " + content;
            }
            App.log.Debug("tmpContent:{0}", tmpContent);
            string sqls = String.Format("select device,cpn,cdpn,retime,duration,filename,fullpath from records where {0};",tmpContent);
            App.log.Debug("sqls:{0}", sqls);
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader(sqls);
            List<string> recordlist = new List<string>();
            while (reader.Read())
            {
                string device = reader["device"].ToString();
                string cpn = reader["cpn"].ToString();
                string cdpn = reader["cdpn"].ToString();
                string retime = reader["retime"].ToString();
                string duration = reader["duration"].ToString();
                string filename = reader["filename"].ToString();
                string fullpath = reader["fullpath"].ToString();
                
                string record = device + "," + cpn + "," + cdpn + "," + retime + "," + duration + "," + filename + "," + fullpath;
                recordlist.Add(record);

            }
            reader.Close();
            result = String.Join("&", recordlist.ToArray());
            return result;
        }
        /// <summary>
        /// Same row format as the filtered overload, but covers the whole records table.
        /// </summary>
        public static string GetRecordInfo()
        {
            string sqls = "select device,cpn,cdpn,retime,duration,filename,fullpath from records;";
            
            App.log.Debug("GetRecordInfo()sqls:{0}", sqls);
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader(sqls);
            List<string> recordlist = new List<string>();
            while (reader.Read())
            {
                string device = reader["device"].ToString();
                string cpn = reader["cpn"].ToString();
                string cdpn = reader["cdpn"].ToString();
                string retime = reader["retime"].ToString();
                string duration = reader["duration"].ToString();
                string filename = reader["filename"].ToString();
                string fullpath = reader["fullpath"].ToString();

                string record = device + "," + cpn + "," + cdpn + "," + retime + "," + duration + "," + filename + "," + fullpath;
                recordlist.Add(record);

            }
            reader.Close();
            string result = String.Join("&", recordlist.ToArray());
            return result;
        }
        /// <summary>
        /// Mirrors the filtered GetRecordInfo against the voicemail table, with the same WHERE
        /// building and the same '&amp;'-joined rows.
        /// </summary>
        public static string GetVoicemailInfo(List<string> extinfos)
        {
            string result = "";
            string tmpContent = "";
            if (extinfos.Count == 0)
            {
                return result;
            }
            foreach (string t in extinfos)
            {
                string content = String.Format("cpn='{0}' or cdpn='{0}'", SqlLiteral(t));
                if (string.IsNullOrEmpty(tmpContent))
                {
                    tmpContent = content;
                }
                tmpContent = tmpContent + " or " + content;
            }
            App.log.Debug("tmpContent:{0}", tmpContent);
            string sqls = String.Format("select device,cpn,cdpn,retime,duration,filename,fullpath from voicemail where {0};", tmpContent);
            App.log.Debug("sqls:{0}", sqls);
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader(sqls);
            List<string> recordlist = new List<string>();
            while (reader.Read())
            {
                string device = reader["device"].ToString();
                string cpn = reader["cpn"].ToString();
                string cdpn = reader["cdpn"].ToString();
                string retime = reader["retime"].ToString();
                string duration = reader["duration"].ToString();
                string filename = reader["filename"].ToString();
                string fullpath = reader["fullpath"].ToString();

                string record = device + "," + cpn + "," + cdpn + "," + retime + "," + duration + "," + filename + "," + fullpath;
                recordlist.Add(record);

            }
            reader.Close();
            result = String.Join("&", recordlist.ToArray());
            return result;
        }
        /// <summary>
        /// Returns every voicemail row in the same seven-field, '&amp;'-joined format.
        /// </summary>
        public static string GetVoicemailInfo()
        {
            string sqls = "select device,cpn,cdpn,retime,duration,filename,fullpath from voicemail;";

            App.log.Debug("GetRecordInfo()sqls:{0}", sqls);
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader(sqls);
            List<string> recordlist = new List<string>();
            while (reader.Read())
            {
                string device = reader["device"].ToString();
                string cpn = reader["cpn"].ToString();
                string cdpn = reader["cdpn"].ToString();
                string retime = reader["retime"].ToString();
                string duration = reader["duration"].ToString();
                string filename = reader["filename"].ToString();
                string fullpath = reader["fullpath"].ToString();

                string record = device + "," + cpn + "," + cdpn + "," + retime + "," + duration + "," + filename + "," + fullpath;
                recordlist.Add(record);

            }
            reader.Close();
            string result = String.Join("&", recordlist.ToArray());
            return result;
        }

        /// <summary>
        /// True only when the token is stored and its LoginTime is later than nowTime minus ten
        /// minutes. This is the same window that makes CheckUserLogin refuse a fresh login. An
        /// unknown, blanked or older token gives false.
        /// </summary>
        public static bool GetToken(string token,string nowTime)
        {
            
            SQLiteParameter tokenParam = new SQLiteParameter("@token", token);
            if (MyDB.Exist("select Token from userinfo where Token=@token;", tokenParam))
            {
                DateTime dt = Convert.ToDateTime(nowTime);
                Double addTime = -10;   //延时限制

                DateTime beforeDT = dt.AddMinutes(addTime);
                string endTime = beforeDT.ToString("yyyy-MM-dd HH:mm:ss");
                object obj = DbHelperSQLite.GetSingle("select Token from userinfo where Token=@token and LoginTime > @time;", tokenParam, new SQLiteParameter("@time", endTime));
                App.log.Debug("object result :{0}", !string.IsNullOrEmpty((string)obj));

                if (string.IsNullOrEmpty((string)obj))
                {
                    return false;  //最近一次登录时间超出了 默认设置的时间
                }
                return true;    //默认通过

            }
            
            return false;   //默认没找到不能通过
        }
        
        /// <summary>
        /// Returns the ExtensionInfo text of the user holding this token, or string.Empty when none
        /// matches or the column is empty.
        /// </summary>
        public static string GetAuthority(string token)
        {
            object result = DbHelperSQLite.GetSingle("select ExtensionInfo from userinfo where Token=@token;", new SQLiteParameter("@token", token));
            if (string.IsNullOrEmpty((string)result))
            {
                return string.Empty;
            }
            return (string)result;
        }


		public static bool FromSQLite = true;
	}
}
