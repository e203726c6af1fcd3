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
	public class OtherdbManage
	{
		public OtherdbManage()
		{
		}
	
		public static bool IsIPAddress(string addr)
		{
			IPAddress result;
			return IPAddress.TryParse(addr, out result);
		}

		public static int GetHostAddr(string endpoint, out string addr, ref int port)
		{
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
			if (endpoint.Contains(":")) {
				addr = endpoint.Split(':')[0];
				int.TryParse(endpoint.Split(':')[1], out port);
			} else {
				addr = endpoint;
			}
			IPAddress addr2;
			if (IPAddress.TryParse(addr, out addr2)) {
				addr = addr2.ToString();
			} else {
				result = 0;
			}
			return result;
		}

        private static string SqlValue(string value)
        {
            return value == null ? null : value.Replace("\"", "\"\"");
        }

        private static string SqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public static bool AddUploadDevicenfo(string devicename)
        {
            String SQL = String.Format("select name from devices where name=\"{0}\";", SqlValue(devicename));
            if (MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("insert into devices (name) values (\"{0}\");", SqlValue(devicename));
            lock(App.dblock) {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        //检测是否存在此用户名和密码的记录
        public static bool CheckUserInfo(string userAccount, string userPassword)
        {
            App.log.Debug("user:{0}", userAccount);
            object obj = DbHelperSQLite.GetSingle(String.Format("select UserName,UserPassword from userinfo where UserName=\"{0}\" and UserPassword=\"{1}\";", SqlValue(userAccount), SqlValue(userPassword)));
            App.log.Debug("result:{0}", (string)obj);
            if ((string)obj == userAccount)
            {
                object authorityobj = DbHelperSQLite.GetSingle(String.Format("select ExtensionInfo from userinfo where UserName=\"{0}\" and UserPassword=\"{1}\";", SqlValue(userAccount), SqlValue(userPassword)));
                App.log.Debug("authority_result:{0}", (string)authorityobj);
                return true;
            }
            return false;
        }
        public static bool CheckUserLogin(string userAccount, string nowTime)
        {
            string sqls = String.Format("select Token from userinfo where UserName=\"{0}\";", SqlValue(userAccount));
            object resultExist = DbHelperSQLite.GetSingle(sqls);
            App.log.Debug("resultExist :{0}", !string.IsNullOrEmpty((string)resultExist));
            if (string.IsNullOrEmpty((string)resultExist))
            {
                //用户没有上次的访问记录
                return true;
            }
            DateTime dt = Convert.ToDateTime(nowTime);
            Double addTime = -10;   //延时限制

            DateTime beforeDT = dt.AddMinutes(addTime);
            string endTime = beforeDT.ToString("yyyy-MM-dd HH:mm:ss");

            sqls = String.Format("select Token from userinfo where UserName=\"{0}\" and LoginTime > \"{1}\";", SqlValue(userAccount), endTime);
            App.log.Debug("test CheckUserLogin sqls :{0}", sqls);
            object result = DbHelperSQLite.GetSingle(sqls);
            if (string.IsNullOrEmpty((string)result))
            {
                //用户最近登录时间大于保存的时间
                return true;
            }
            return false;   //默认不能登陆

        }
        public static bool CheckUserLogOut(string userAccount,string token)
        {
            string sqls = String.Format("select UserName from userinfo where UserName=\"{0}\" and Token=\"{1}\";", SqlValue(userAccount), SqlValue(token));
         
            object obj = DbHelperSQLite.GetSingle(sqls);
            App.log.Debug("result:{0}", (string)obj);
            if ((string)obj == userAccount)
            {
                sqls = String.Format("update userinfo set Token=\"{0}\",LoginTime=\"{1}\" where UserName=\"{2}\";", String.Empty,string.Empty,SqlValue(userAccount));
                lock (App.dblock)
                {
                    MyDB.ExecuteSql(sqls);
                }
                return true;
            }
            return false;
        }
        public static bool SetUserLoginToken(string userAccount, string token,string loginTime)
        {
            string sqls = String.Format("update userinfo set Token=\"{0}\",LoginTime=\"{1}\" where UserName=\"{2}\";",SqlValue(token),SqlValue(loginTime),SqlValue(userAccount));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(sqls);
            }
            return true;
        }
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
                SQLiteDataReader reader_tmp = DbHelperSQLite.ExecuteReader(string.Format("select count(ClassName) from personinfo where ClassName=\"{0}\";", SqlValue(t)));
                reader_tmp.Read();
                personNumsList.Add(reader_tmp.GetInt32(0));
                reader_tmp.Close();
            }
            
            string t1 = String.Join(",", classNamelist.ToArray());
            string t2 = String.Join(",", personNumsList.ToArray());
            result = t1 + "=" + t2;
            return result;
        }
        public static bool AddClassInfo(string classname)
        {
            String SQL = String.Format("select ClassName from organizationinfo where ClassName=\"{0}\";", SqlValue(classname));
            if (MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("insert into organizationinfo (OrganizationName,ClassName) values (\"{0}\",\"{1}\");", App.Config.CompanyName,  SqlValue(classname));
            lock(App.dblock) {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static bool DeleteClassInfo(string classname)
        {
            String SQL = String.Format("select ClassName from organizationinfo where ClassName=\"{0}\";", SqlValue(classname));
            if (!MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("delete from organizationinfo where ClassName=\"{0}\";", SqlValue(classname));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static bool UpdateClassInfo(string oldclassname,string newclassname)
        {
            String SQL = String.Format("select ClassName from organizationinfo where ClassName=\"{0}\";", SqlValue(oldclassname));
            if (!MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("update organizationinfo set ClassName=\"{0}\" where ClassName=\"{1}\";", SqlValue(newclassname),SqlValue(oldclassname));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }

        //具体班级内的人信息
        public static string GetPersonInfo(string classname)
        {
            SQLiteDataReader reader = DbHelperSQLite.ExecuteReader(String.Format("select PersonName,ExtAccount,Position,PersonPhone,Remark from personinfo where ClassName=\"{0}\";", SqlValue(classname)));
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

        public static bool DeletePersonInfo(string personname)
        {
            String SQL = String.Format("select PersonName from personinfo where PersonName=\"{0}\";", SqlValue(personname));
            if (!MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("delete from personinfo where PersonName=\"{0}\";", SqlValue(personname));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static bool UpdatePersonInfo(string oldpersonname,string extaccount, string personname, string personphone, string personremark,string personposition)
        {
            String SQL = String.Format("select PersonName from personinfo where PersonName=\"{0}\";", SqlValue(oldpersonname));
            if (!MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("update personinfo set ExtAccount=\"{0}\",PersonName=\"{1}\",PersonPhone=\"{2}\",Remark=\"{3}\",Position=\"{5}\"  where PersonName=\"{4}\";", SqlValue(extaccount),SqlValue(personname),SqlValue(personphone),SqlValue(personremark),SqlValue(oldpersonname),SqlValue(personposition));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static bool AddPersonInfo(string extaccount, string personname, string personphone, string personremark,string classname,string personposition)
        {
            String SQL = String.Format("select PersonName from personinfo where PersonName=\"{0}\";", SqlValue(personname));
            App.log.Debug("{0}", SQL);
            if (MyDB.Exist(SQL))
            {
                return false;
            }
            App.log.Debug("AddPersonInfo className;{0}", classname);
            SQL = String.Format("insert into personinfo (ExtAccount,PersonName,PersonPhone,Position,OrganizationName,ClassName,Remark) values (\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\");", SqlValue(extaccount), SqlValue(personname), SqlValue(personphone),SqlValue(personposition),App.Config.CompanyName, SqlValue(classname), SqlValue(personremark));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static bool AddUserInfo(string username, string password, string extaccountmanage)
        {
            String SQL = String.Format("select UserName from userinfo where UserName=\"{0}\";", SqlValue(username));
            if (MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("insert into userinfo (UserName,UserPassword,ExtensionInfo) values (\"{0}\",\"{1}\",\"{2}\");", SqlValue(username), SqlValue(password), SqlValue(extaccountmanage));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static bool UpdateUserInfo(string username, string password, string extaccountmanage,string oldusername)
        {
            String SQL = String.Format("select UserName from userinfo where UserName=\"{0}\";", SqlValue(oldusername));
            if (!MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("update userinfo set UserName=\"{0}\",UserPassword=\"{1}\",ExtensionInfo=\"{2}\" where UserName=\"{3}\";", SqlValue(username), SqlValue(password), SqlValue(extaccountmanage),SqlValue(oldusername));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }
        public static string GetUserInfo()
        {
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

        public static bool DeleteUserInfo(string username)
        {
            String SQL = String.Format("select UserName from userinfo where UserName=\"{0}\";", SqlValue(username));
            if (!MyDB.Exist(SQL))
            {
                return false;
            }
            SQL = String.Format("delete from userinfo where UserName=\"{0}\";", SqlValue(username));
            lock (App.dblock)
            {
                MyDB.ExecuteSql(SQL);
            }
            return true;
        }

        public static string GetRecordInfo(List<string> extinfos)
        {
            string result = "";
            string tmpContent = "";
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
        public static string GetRecordInfo()
        {
            string sqls = String.Format("select device,cpn,cdpn,retime,duration,filename,fullpath from records;");
            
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
        public static string GetVoicemailInfo(List<string> extinfos)
        {
            string result = "";
            string tmpContent = "";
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
        public static string GetVoicemailInfo()
        {
            string sqls = String.Format("select device,cpn,cdpn,retime,duration,filename,fullpath from voicemail;");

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

        public static bool GetToken(string token,string nowTime)
        {
            
            if (MyDB.Exist(String.Format("select Token from userinfo where Token=\"{0}\";",SqlValue(token))))
            {
                DateTime dt = Convert.ToDateTime(nowTime);
                Double addTime = -10;   //延时限制

                DateTime beforeDT = dt.AddMinutes(addTime);
                string endTime = beforeDT.ToString("yyyy-MM-dd HH:mm:ss");
                object obj = DbHelperSQLite.GetSingle(String.Format("select Token from userinfo where Token=\"{0}\" and LoginTime > \"{1}\";", SqlValue(token), endTime));
                App.log.Debug("object result :{0}", !string.IsNullOrEmpty((string)obj));

                if (string.IsNullOrEmpty((string)obj))
                {
                    return false;  //最近一次登录时间超出了 默认设置的时间
                }
                return true;    //默认通过

            }
            
            return false;   //默认没找到不能通过
        }
        
        public static string GetAuthority(string token)
        {
            object result = DbHelperSQLite.GetSingle(String.Format("select ExtensionInfo from userinfo where Token=\"{0}\";",SqlValue(token)));
            if (string.IsNullOrEmpty((string)result))
            {
                return string.Empty;
            }
            return (string)result;
        }


		public static bool FromSQLite = true;
	}
}
