/*
 * Keeps the in-memory device list in step with two database tables, writes device edits back as
 * SQL, and pushes a new recording server address to devices. LoadDevices is the hub: it reads the
 * "devices" table and then the "p2pdevices" table, matches each row to an existing Device in
 * allDevices or adds a new one, and drops and stops any device whose row was not read. Every add,
 * modify, delete and import method runs its SQL under App.dblock and then calls LoadDevices, so
 * the list always comes back from the database rather than being edited in place.
 * DoResetDeviceRecordIP starts a background thread that queries each gateway device over HTTP and
 * rewrites its recording server setting to the new IP and port.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using System.Threading;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Net;
using System.Data.Common;
using System.Xml;
using System.Windows;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;

using pbxcommon;
using pbxmgr.Utils;


namespace pbxmgr
{
    /// <summary>
    /// All members are static, so allDevices is one shared list for the whole process: loading,
    /// lookups, ID allocation and the IP reset thread all read it. FromSQLite decides which fields
    /// identify a device in FindDevice and whether LoadDevice works out the device type from the
    /// table.
    /// </summary>
    public class DeviceManage
    {
        /// <summary>
        /// 设备列表
        /// </summary>
        public static ObservableCollection<Device> allDevices = new ObservableCollection<Device>();
        /// <summary>
        /// 查看对象下拉列表使用的设备列表
        /// </summary>
        public static ObservableCollection<string> viewDevices = new ObservableCollection<string>();
        /// <summary>
        /// true:使用sqlite数据库，其它 MS access 数据库
        /// </summary>
        public static bool FromSQLite = true;

        /// <summary>
        /// The constructor does nothing; no member needs an instance.
        /// </summary>
        public DeviceManage()
        {
        }
        /// <summary>
        /// 是否IP地址
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        public static bool IsIPAddress(string addr)
        {
            IPAddress ip;
            // Only reports whether the text parses as an IP address. NewImportDevice uses it to
            // choose whether a name is stored in the address column or the domain column.
            return IPAddress.TryParse(addr, out ip);
        }
        /// <summary>
        /// 解析地址和端口
        /// </summary>
        /// <param name="endpoint">http://10.8.30.90:8080/[%#$%]%#$</param>
        /// <param name="addr">hostname或IP地址</param>
        /// <param name="port">端口</param>
        /// <returns>1:地址 2:描述类型 3:带http或https</returns>
        public static int GetHostAddr(string endpoint,out string addr, ref int port)
        {
            // The return value starts at 1 for a bare address and becomes 2 or 3 when a scheme is
            // stripped; the scheme also sets the default port, 80 or 443. The port is only written
            // here, before the colon split, so a bare address with no colon leaves the caller's
            // port unchanged.
            int addrType = 1;
            addr = "";
            if (endpoint.StartsWith("http://"))
            {
                port = 80;
                endpoint = endpoint.Replace("http://", "");
                addrType = 2;
            }
            else if (endpoint.StartsWith("https://"))
            {
                port = 443;
                endpoint = endpoint.Replace("https://", "");
                addrType = 3;
            }
            if (endpoint.Contains(":"))
            {
                addr = endpoint.Split(':')[0];
                int.TryParse(endpoint.Split(':')[1], out port);
            }
            else
            {
                addr = endpoint;
            }
            IPAddress ip;
            if (IPAddress.TryParse(addr, out ip))
            {
                addr = ip.ToString();
            }else
            {
                addrType = 0;
            }
            return addrType;
            
        }
        /// <summary>
        /// SQL文本值转义
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL literal; "O'Brien"
            // becomes "O''Brien". A null stays null, and string.Format writes it as an empty
            // string, so the SQL gets ''.
            return value == null ? null : value.ToString().Replace("'", "''");
        }
        /// <summary>
        /// 日志中隐藏密码
        /// </summary>
        private static string MaskPassword(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            // Replaces everything from "pass=" up to the next '&' or the end of the string, so
            // "...&pass=abc&x=1" is logged as "...&pass=***&x=1".
            return Regex.Replace(url, "pass=[^&]*", "pass=***");
        }
        /// <summary>
        /// 读取一条设备记录，区别是从SQLite还是MS Access数据库
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        static bool LoadDevice(string tbl, Device device, DbDataReader reader)
        {
            //读取字段
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // NULL values and unnamed columns are skipped, so the matching property keeps
                // whatever it already held. This matters when LoadDeviceTable reads the same row a
                // second time into an existing Device.
                string name = reader.GetName(i);
                if (reader.IsDBNull(i) || name == null)
                    continue;
                // Column names are matched exactly and case-sensitively; "Namepwd" must come back
                // with a capital N, and any unlisted column is ignored.
                switch (name)
                {
                    case "id":
                        device.ServerID = reader.GetInt32(i);
                        break;
                    case "name":
                        device.ServerName = reader.GetString(i);
                        break;
                    case "ip":
                        device.IP = reader.GetString(i);
                        break;
                    case "deviceid":
                        device.Deviceid = reader.GetString(i);
                        break;
                    case "invitecode":
                        device.Invitecode = reader.GetString(i);
                        break;
                    case "fsppassword":
                        device.Fsppassword = reader.GetString(i); ;
                        break;
                    case "timespan":
                        device.Timespan = reader.GetInt32(i);
                        break;
                    case "updbdate":
                        device.Updbdate = reader.GetString(i);
                        break;
                    case "downdate":
                        device.Downdate = reader.GetString(i);
                        break;
                    case "address":
                        int port = 0;
                        string host = "";
                        // The raw address is kept as it is. IP is replaced only when the address
                        // holds an IP literal, with or without a scheme and port; a host name
                        // leaves IP untouched.
                        device.ServerAddress = reader.GetString(i);
                        if (GetHostAddr(device.ServerAddress, out host, ref port) > 0)
                        {
                            device.IP = host;
                        }
                        break;
                    case "domain":
                        device.ServerDomain = reader.GetString(i);
                        break;
                    case "password":
                        // Inside the switch, continue moves on to the next column, so an empty
                        // password leaves ServerPassword unchanged.
                        string password = reader.GetString(i);
                        if (string.IsNullOrEmpty(password))
                            continue;
                        // The stored password is decrypted with Encrypt.DecryptDES and the fixed
                        // key; NewDevice stores it with the matching EncryptDES call.
                        device.ServerPassword = Encrypt.DecryptDES(password, "CHANGEME");
                        break;
                    case "mac":
                        string mac = reader.GetString(i);
                        if (string.IsNullOrEmpty(mac))
                            continue;
                        // The MAC is stored without colons and in upper case, so
                        // "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF". If that differs from the
                        // stored text and a table name was given, an UPDATE that rewrites the
                        // stored MAC is queued.
                        device.ServerMAC = mac.Replace(":", "").ToUpper();
                        if (mac.Equals(device.ServerMAC) || string.IsNullOrEmpty(tbl))
                            continue;
                        string updateSql = string.Format("UPDATE {0} SET mac='{1}' WHERE mac ='{2}';", tbl, SqlText(device.ServerMAC), SqlText(mac));
                        MyDB.ToDoSql.Add(updateSql);
                        break;
                    case "Namepwd":
                        device.Namepwd = reader.GetString(i);
                        break;
                    case "dectype":
                        device.dectype = reader.GetInt32(i);
                        break;
                    case "savepath":
                        device.SavePath = reader.GetString(i);
                        break;
                }
            }
            // DeleteDevice uses TableName to pick which table to delete from for devices stored in
            // "devices".
            device.TableName = tbl;
            //兼容处理自定义录音文件名保存路径
            if (!FromSQLite)
            {
                // With an Access database the type is not read from the row but worked out:
                // "devices" rows get 1, and other rows get FINGER when Namepwd is set or
                // DLINK_DWS1008 when it is empty. The save path falls back to the device name.
                if (string.Compare(tbl, "devices") == 0)
                {
                    device.dectype = 1;
                }else
                    device.dectype = string.IsNullOrEmpty(device.Namepwd) ? (int)DeviceType.DLINK_DWS1008 : (int)DeviceType.FINGER;
                if (string.IsNullOrEmpty(device.SavePath))
                    device.SavePath = device.ServerName;
            }
            // The last fallback for the save path is the normalized MAC, so SQLite rows with no
            // savepath record into a folder named after their MAC.
            if (string.IsNullOrEmpty(device.SavePath))
                device.SavePath = device.ServerMAC;
            // A device with no address column value shows its IP, or its Deviceid if it has no IP.
            if (string.IsNullOrEmpty(device.ServerAddress))
                device.ServerAddress = (string.IsNullOrEmpty(device.IP)) ? device.Deviceid : device.IP;
            //刷新配置ini对应节点
            if (string.Compare(tbl, "devices") == 0)
            {
                // Rows from "devices" get placeholder "--" text for Downdate and Status and a zero
                // Timespan. Their MAC, name and path are written into the config; the IP mapping
                // is skipped when App.RMS is set. LoadDevices clears the "Devices" section first,
                // so this rebuilds it on each load.
                device.Downdate = "--";
                device.Status = "--";
                device.Timespan = 0;
                App.Config.AddDeviceMACNamePath(device.ServerMAC, device.ServerName, device.SavePath);
                if (!App.RMS)
                {
                    App.Config.AddDeviceIPNamePath(device.IP, device.ServerName, device.SavePath);
                }
            }
            else
            {
                // Rows from other tables get an empty Status when they have no download date, and
                // the fixed string otherwise.
                device.Status = (string.IsNullOrEmpty(device.Downdate)) ? "" : "strRemd82";
            }
            // Always returns true; callers do not check the result.
            return true;
        }
        private static void LoadDeviceTable(string tbl)
        {
            // Clears any queued statements so that only MAC corrections from this table are run
            // below.
            MyDB.ToDoSql.Clear();
            Device newDevice, oldDevice;
            DbDataReader reader = MyDB.ExecuteReader(string.Format("select * from {0}", tbl));
            while (reader.Read())
            {
                newDevice = new Device();
                LoadDevice(tbl, newDevice, reader);
                // The row is first read into a new Device only so that FindDevice can match it
                // against the list by its identity fields.
                oldDevice = FindDevice(newDevice);
                if (oldDevice == null)
                {
                    newDevice.RefreshLoad = true;
                    allDevices.Add(newDevice);
                }else
                {
                    // On a match the same current row is read again into the existing object, so
                    // the object already in allDevices is kept and updated rather than replaced.
                    LoadDevice(tbl, oldDevice, reader);
                    oldDevice.RefreshLoad = true;
                }
            }
            // The reader is closed before the queued MAC updates run as one transaction on the
            // same database.
            reader.Close();
            //返写原始数据库不符合MAC地址规则的
            if (MyDB.ToDoSql.Count > 0)
            {
                MyDB.ExecuteSqlTran(MyDB.ToDoSql);
                MyDB.ToDoSql.Clear();
            }
        }
        

        /// <summary>
        /// 从数据库读取设备
        /// </summary>
        public static void LoadDevices()
        {
            
            // Sets the shared MP3 conversion flag from the config, where only the value "1" turns
            // it on.
            Device.IsConvertMP3 = App.Config.CONVERT2MP3.Equals("1");
            List<Device> removed = new List<Device>();
            int num = 0;
            // Clears the config section before reloading, so entries for deleted devices go away.
            App.Config.CleanSection("Devices");
            // "devices" is read before "p2pdevices", and this order sets the order that Num values
            // follow for newly added devices.
            LoadDeviceTable("devices");
            LoadDeviceTable("p2pdevices");

            //比对本轮没有读取的设备记录，说明是删除的，把录音程序停掉
            foreach (Device dev in allDevices)
            {
                // Mark and sweep: a device still flagged has had its row read, so it gets the next
                // Num and its flag is reset for the next load. If devices A, B and C are in the
                // list and B was not read, A gets 1, C gets 2 and B is removed.
                if(dev.RefreshLoad)
                {
                    num++;
                    dev.Num = num;
                    dev.RefreshLoad = false;
                    
                }
                else
                    removed.Add(dev);
                
            }
            // Removals are collected first and applied here, because removing from allDevices
            // inside the foreach above would break the enumeration. Each removed device has its
            // recorder stopped before it leaves the list.
            foreach (Device dev in removed)
            {
                dev.StopDownRecorder();
                allDevices.Remove(dev);
            }
            // readConfig is set by DeleteDevice and by the "devices" branch of NewDevice; the
            // notice is sent once per load and the flag is then cleared.
            if (App.readConfig)
            {
                //发送通知Parse程序更新设备配置
                App.healthStatus.SendToPbxRecord("pbxrecord&readConifg");
                App.readConfig = false;
            }


        }
        /// <summary>
        /// load devices for view 
        /// </summary>
        public static void LoadViewDevices()
        {
            string deviceName;
            // A new collection is assigned each time, so code still holding the old viewDevices
            // instance keeps the old list.
            viewDevices = new ObservableCollection<string>();
            for (int i = 0; i < allDevices.Count; i++)
            {
                deviceName = allDevices[i].ServerName;
                // Empty names are skipped and each name is added once, even when two devices share
                // it.
                if (!String.IsNullOrEmpty(deviceName) && !viewDevices.Contains(deviceName))
                    viewDevices.Add(deviceName);
            }

        }
        /// <summary>
        /// show all devices in SQLite 
        /// </summary>
        public static void ListDevices()
        {
            // Asks each loaded device to show its own status.
            foreach (Device dev in allDevices)
            {
                dev.ShowStatus();
            }
        }
        /// <summary>
        /// 设备数量
        /// </summary>
        /// <returns>设备数量</returns>
        public static int DeviceCount()
        {
            int count=0;
            // Counts rows in both tables directly from the database, not from allDevices. If a
            // query throws, the count reached so far is returned: 0, or only the "devices" count.
            try
            {
                count = Convert.ToInt32(MyDB.GetSingle("select count(0) from devices"));
                count += Convert.ToInt32(MyDB.GetSingle("select count(0) from p2pdevices"));
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// 新设备ID
        /// </summary>
        /// <returns>新设备ID</returns>
        private static int NewID()
        {
            int max = 0;
            // Returns one more than the highest ServerID across both tables' devices in memory, or
            // 0 when the list is empty. With IDs 3 and 7 it returns 8.
            for (int i=0;i<allDevices.Count;i++)
            {
                if (allDevices[i].ServerID >= max)
                    max = allDevices[i].ServerID + 1;
            }
            return max;
        }
        /// <summary>
        /// 查找设备
        /// </summary>
        /// <param name="device">设备</param>
        /// <returns>找到的设备，null:查不到</returns>
        public static Device FindDevice(Device device)
        {
            Device findDevice = null;
            // With SQLite a device is matched by MAC, name and type together; with Access the MAC
            // is not compared, so two Access devices with the same name and type count as one.
            if (FromSQLite)
                findDevice = allDevices.FirstOrDefault(d => ((d.ServerMAC == device.ServerMAC) && (d.ServerName == device.ServerName) && (d.dectype == device.dectype)));
            else
                findDevice = allDevices.FirstOrDefault(d => ((d.ServerName == device.ServerName) && (d.dectype == device.dectype)));
            return findDevice;

        }
        /// <summary>
        /// 根据设备信息查找设备记录
        /// </summary>
        /// <param name="info">设备信息</param>
        /// <returns></returns>
        public static Device FindDevice(DeviceInfo info)
        {
            Device findDevice = null;
            // Same identity rule as the Device overload, using the DeviceInfo fields.
            if (FromSQLite)
                findDevice = allDevices.FirstOrDefault(d => ((d.ServerMAC == info.DeviceMAC) && (d.ServerName == info.DeviceName) && (d.dectype == info.DeviceType)));
            else
                findDevice = allDevices.FirstOrDefault(d => ((d.ServerName == info.DeviceName) && (d.dectype == info.DeviceType)));
            return findDevice;

        }
        private static bool IsDeviceExist(Device device)
        {
            // True when FindDevice finds a match under the current identity rule.
            if (FindDevice(device) == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="device"></param>
        public static void DeleteDevice(Device device)
        {
            string sql;

            if (device != null)
            {
                // Type 1 and FINGER devices are deleted from the table they were loaded from;
                // every other type is deleted from "p2pdevices" by id.
                if (device.dectype == 1 || device.dectype == (int)DeviceType.FINGER)
                    sql = string.Format("DELETE FROM {0} WHERE id={1};", device.TableName, device.ServerID);
                else
                    sql = string.Format("DELETE FROM p2pdevices WHERE id={0};", device.ServerID);
                // App.dblock serializes database writes with the other writers in this class.
                lock (App.dblock)
                {
                    MyDB.ExecuteSql(sql);
                }
                // Set before the reload so that LoadDevices sends the config update notice.
                App.readConfig = true;
                LoadDevices();
            }

        }
        /// <summary>
        /// 修改设备
        /// </summary>
        /// <param name="device"></param>
        public static void ModifyDevice(Device device)
        {
            string sql = "";
            // Only DLINK_DWS1008 devices produce an UPDATE; for any other type the method returns
            // without writing or reloading. The row's dectype is written as the literal 2,
            // whatever value the device holds.
            if(device.dectype == (int)DeviceType.DLINK_DWS1008)
            sql = string.Format("UPDATE p2pdevices SET ip='{0}',deviceid='{1}',invitecode='{2}',fsppassword='{3}',name='{4}',timespan={5},dectype=2,savepath='{6}',mac='{7}' WHERE id ='{8}';",
                    SqlText(device.IP), SqlText(device.Deviceid), SqlText(device.Invitecode), SqlText(device.Fsppassword), SqlText(device.ServerName), device.Timespan, SqlText(device.SavePath), SqlText(device.ServerMAC),device.ServerID);
            
            if (string.IsNullOrEmpty(sql))
                return;
            lock (App.dblock)
            {
                MyDB.ExecuteSql(sql);
            }
            // Reloads so that allDevices reflects the updated row.
            LoadDevices();
        }
        /// <summary>
        /// 根据设备信息修改设备
        /// </summary>
        /// <param name="info">设备信息</param>
        public static void ModifyDevice(DeviceInfo info)
        {
            string sql = "";
            // Same rule as the Device overload: only DLINK_DWS1008 is updated, matched by info.ID,
            // with dectype written as 2.
            if (info.DeviceType == (int)DeviceType.DLINK_DWS1008)
                sql = string.Format("UPDATE p2pdevices SET ip='{0}',deviceid='{1}',invitecode='{2}',fsppassword='{3}',name='{4}',timespan={5},dectype=2,savepath='{6}',mac='{7}' WHERE id ='{8}';",
                    SqlText(info.DeviceIP), SqlText(info.DeviceID), SqlText(info.InviteCode), SqlText(info.FSPPassword), SqlText(info.DeviceName), info.TimeSpan, SqlText(info.SavePath), SqlText(info.DeviceMAC), info.ID);

            if (string.IsNullOrEmpty(sql))
                return;
            lock (App.dblock)
            {
                MyDB.ExecuteSql(sql);
            }
            LoadDevices();
        }

        public static void NewDevice(DeviceInfo device)
        {
            string sql = "";
            Device dev = null;
            // Upsert for type 1 and FINGER devices into "devices": first match by MAC, then by IP,
            // and insert only when neither matches. Other types go to "p2pdevices", matched by MAC
            // only.
            if (device.DeviceType == 1 || device.DeviceType == (int)DeviceType.FINGER)
            {
                // A MAC match updates the existing row in place, found by its MAC, with the
                // password encrypted again.
                dev = allDevices.FirstOrDefault(d => ((d.ServerMAC == device.DeviceMAC) && ((d.dectype == 1) || (d.dectype == (int)DeviceType.FINGER))));
                
                if (dev != null)
                {
                    sql = string.Format("UPDATE devices SET name='{0}',address='{1}',password='{2}',dectype={3},savepath='{4}' WHERE mac ='{5}';",
                    SqlText(device.DeviceName), SqlText(device.DeviceAddress), SqlText(Encrypt.EncryptDES(device.DevicePassword, "CHANGEME")), device.DeviceType, SqlText(device.SavePath), SqlText(device.DeviceMAC));

                }
                else
                {
                    // With no MAC match, an existing device with the same IP is taken as the same
                    // unit. Its row is found by its current address and given the new MAC.
                    if (!string.IsNullOrEmpty(device.DeviceIP)) {
                        dev = allDevices.FirstOrDefault(d => ((d.IP == device.DeviceIP) && ((d.dectype == 1) || (d.dectype == (int)DeviceType.FINGER))));
                    }
                    if (dev != null)
                    {
                        sql = string.Format("UPDATE devices SET name='{0}',address='{1}',password='{2}',dectype={3},savepath='{4}',mac ='{5}' WHERE address='{6}';",
                            SqlText(device.DeviceName), SqlText(device.DeviceAddress), SqlText(Encrypt.EncryptDES(device.DevicePassword, "CHANGEME")), device.DeviceType, SqlText(device.SavePath), SqlText(device.DeviceMAC), SqlText(dev.ServerAddress));
                    }else
                    {
                        // A new "devices" row gets its id from NewID, so the list must be loaded
                        // first or the id may repeat.
                        sql = string.Format("INSERT INTO devices (name,address,password,mac,dectype,savepath,id,domain) VALUES('{0}','{1}','{2}','{3}',{4},'{5}',{6},'{7}');",
                        SqlText(device.DeviceName), SqlText(device.DeviceAddress), SqlText(Encrypt.EncryptDES(device.DevicePassword, "CHANGEME")), SqlText(device.DeviceMAC), device.DeviceType, SqlText(device.SavePath), NewID(), SqlText(device.DeviceDomain));
                    }
                    
                }
                // Only changes to "devices" set readConfig, so only they make LoadDevices send the
                // config notice.
                App.readConfig = true;
            }
            else
            {
                // For other types, a loaded DLINK_DWS1008 device with the same MAC turns the call
                // into an UPDATE by MAC.
                dev = allDevices.FirstOrDefault(d => ((d.ServerMAC == device.DeviceMAC) && (d.dectype == (int)DeviceType.DLINK_DWS1008)));
                if (dev != null)
                {
                    sql = string.Format("UPDATE p2pdevices SET ip='{0}',deviceid='{1}',invitecode='{2}',fsppassword='{3}',name='{4}',timespan={5},dectype=2,savepath='{6}' WHERE mac ='{7}';",
                    SqlText(device.DeviceIP), SqlText(device.DeviceID), SqlText(device.InviteCode), SqlText(device.FSPPassword), SqlText(device.DeviceName), device.TimeSpan, SqlText(device.SavePath), SqlText(device.DeviceMAC));
                }
                else
                {
                    // The insert into "p2pdevices" gives no id column, so the id comes from the
                    // table itself; the type is stored as passed in.
                    sql = string.Format("INSERT INTO p2pdevices(ip, deviceid,invitecode, fsppassword, mac,name,downdate,timespan,updbdate,dectype,savepath) VALUES('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', {7}, '{8}',{9},'{10}'); ",
                    SqlText(device.DeviceIP), SqlText(device.DeviceID), SqlText(device.InviteCode), SqlText(device.FSPPassword), SqlText(device.DeviceMAC), SqlText(device.DeviceName), SqlText(device.DownDate), device.TimeSpan, SqlText(device.UpDBDate), device.DeviceType, SqlText(device.SavePath));
                }
                
            }
            // The single statement built above runs under the shared lock, and a reload follows so
            // that allDevices includes the change.
            lock (App.dblock)
            {
                MyDB.ExecuteSql(sql);
            }
            LoadDevices();

        }

        public static void NewDevice(Device device)
        {
            string sql = "";
            Device dev = null;
            // Same upsert flow as the DeviceInfo overload, reading the fields from a Device
            // instead.
            if (device.dectype == 1 || device.dectype == (int)DeviceType.FINGER)
            {
                dev = allDevices.FirstOrDefault(d => ((d.ServerMAC == device.ServerMAC)&& ((d.dectype == 1) || (d.dectype == (int)DeviceType.FINGER))));
                if (dev != null)
                {
                    sql = string.Format("UPDATE devices SET name='{0}',address='{1}',password='{2}',dectype={3},savepath='{4}' WHERE mac ='{5}';",
                        SqlText(device.ServerName), SqlText(device.ServerAddress), SqlText(Encrypt.EncryptDES(device.ServerPassword, "CHANGEME")), device.dectype, SqlText(device.SavePath), SqlText(device.ServerMAC));

                }
                else
                {
                    if (!string.IsNullOrEmpty(device.IP)) {
                        dev = allDevices.FirstOrDefault(d => ((d.IP == device.IP) && ((d.dectype == 1) || (d.dectype == (int)DeviceType.FINGER))));
                    }
                    if (dev != null)
                    {
                        sql = string.Format("UPDATE devices SET name='{0}',address='{1}',password='{2}',dectype={3},savepath='{4}',mac ='{5}' WHERE address='{6}';",
                            SqlText(device.ServerName), SqlText(device.ServerAddress), SqlText(Encrypt.EncryptDES(device.ServerPassword, "CHANGEME")), device.dectype, SqlText(device.SavePath), SqlText(device.ServerMAC),SqlText(dev.ServerAddress));
                    }else
                    {
                        sql = string.Format("INSERT INTO devices (name,address,password,mac,dectype,savepath,id,domain) VALUES('{0}','{1}','{2}','{3}',{4},'{5}',{6},'{7}');",
                        SqlText(device.ServerName), SqlText(device.ServerAddress), SqlText(Encrypt.EncryptDES(device.ServerPassword, "CHANGEME")), SqlText(device.ServerMAC), device.dectype, SqlText(device.SavePath), NewID(), SqlText(device.ServerDomain));
                    }
                    
                }
                App.readConfig = true;
            }
            else
            {
                dev = allDevices.FirstOrDefault(d => ((d.ServerMAC == device.ServerMAC) && (d.dectype == (int)DeviceType.DLINK_DWS1008)));
                if (dev != null)
                {
                    sql = string.Format("UPDATE p2pdevices SET ip='{0}',deviceid='{1}',invitecode='{2}',fsppassword='{3}',name='{4}',timespan={5},dectype=2,savepath='{6}' WHERE mac ='{7}';",
                    SqlText(device.IP), SqlText(device.Deviceid), SqlText(device.Invitecode), SqlText(device.Fsppassword), SqlText(device.ServerName), device.Timespan, SqlText(device.SavePath), SqlText(device.ServerMAC));
                }
                else
                {
                    sql = string.Format("INSERT INTO p2pdevices(ip, deviceid,invitecode, fsppassword, mac,name,downdate,timespan,updbdate,dectype,savepath) VALUES('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', {7}, '{8}',{9},'{10}'); ",
                    SqlText(device.IP), SqlText(device.Deviceid), SqlText(device.Invitecode), SqlText(device.Fsppassword), SqlText(device.ServerMAC), SqlText(device.ServerName), SqlText(device.Downdate), device.Timespan, SqlText(device.Updbdate), device.dectype, SqlText(device.SavePath));
                }
                
            }
            lock (App.dblock)
            {
                MyDB.ExecuteSql(sql);
            }
            LoadDevices();

        }
        
        public static void NewImportDevice(string deviceName)
        {
            string sql;
            LoadViewDevices();
            // The view list is rebuilt first so the duplicate check sees the current names; a name
            // that is already present is not imported.
            if (!viewDevices.Contains(deviceName))
            {
                // An IP address is stored as both name and address; anything else is stored as
                // name and domain, with the address left empty.
                if (IsIPAddress(deviceName))

                    sql = string.Format("INSERT INTO devices (id,name,address,domain,password,mac,Namepwd) VALUES({0},'{1}','{1}','','','','');",
                                            NewID(), SqlText(deviceName));
                else
                {
                    sql = string.Format("INSERT INTO devices (id,name,address,domain,password,mac,Namepwd) VALUES({0},'{1}','','{1}','','','');",
                                            NewID(), SqlText(deviceName));
                }
                lock (App.dblock)
                {
                    MyDB.ExecuteSql(sql);
                }
                LoadDevices();
            }
            
        }

        public static void DoResetDeviceRecordIP(string oldIP, string newIP)
        {
            // The reset runs on a background thread, so the caller is not blocked by the delay and
            // the HTTP calls, and the thread does not keep the process alive.
            Thread thread = new Thread(new ParameterizedThreadStart(ResetDeviceRecord));
            thread.IsBackground = true;
            thread.Start(new IPChangeInfo(oldIP, newIP));
        }
        private static string SendRequest(string strContent)
        {
            // The URL is logged with its password masked, and the response body is logged in full.
            App.log.Debug(MaskPassword(strContent), null);
            HttpWebRequest request = WebRequest.Create(strContent) as HttpWebRequest;
            request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((d, c, ch, sslerror) => { return true; });
            request.Method = "GET";
            request.Accept = "application/xml, text/xml, */*";
            request.KeepAlive = true;
            // The timeout is 10000 ms. Errors from GetResponse are not caught here, so they reach
            // the caller's catch in ResetDeviceRecord.
            request.Timeout = 10000;

            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            string result;
            using (WebResponse response = request.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }
                App.log.Debug(result, null);
            }
            return result;
            
        }
        //修改设备的录音保存地址为新的IP和端口
        private static void ResetDeviceRecord(object state)
        {
            IPChangeInfo info = (IPChangeInfo)state;
            string newIP = info.newIP;
            string oldIP = info.oldIP;
            // An empty new IP ends the reset without changes, and LastUsePort is not updated.
            if (string.IsNullOrEmpty(newIP))
                return;
            App.log.Warn("LocalIP or LOCAL_PORT is changed,From {0}:{1} to {2}:{3},reset devices Recording Address", oldIP, App.Config.LastUsePort, newIP, App.Config.LOCAL_PORT);
            // Waits 10 seconds only when the IP itself changed; a change of port alone proceeds at
            // once.
            if (newIP != oldIP)
                Thread.Sleep(10000);
            
            string cmd="";
            if (allDevices.Count > 0)
            {
                // Works on a copy of the list so that a LoadDevices on another thread cannot break
                // this loop.
                foreach(Device dev in allDevices.ToList())
                {
                    if (dev.dectype == 1 || dev.dectype == (int)DeviceType.FINGER)
                    {
                        // Only type 1 and FINGER devices with both an address and a password are
                        // contacted; the password is escaped for the query string.
                        if (!String.IsNullOrEmpty(dev.ServerAddress) && !String.IsNullOrEmpty(dev.ServerPassword))
                        {
                            try
                            {
                                cmd = string.Format("{0}/xml?method=gw.config.get&name_id=48&name_id=698&name_id=398&name_id=603&name_id=597&pass={1}", dev.ServerAddress, Uri.EscapeDataString(dev.ServerPassword));
                                App.log.Debug(MaskPassword(cmd), null);
                                
                                HttpWebRequest request = WebRequest.Create(cmd) as HttpWebRequest;
                                request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((d, c, ch, sslerror) => { return true; });
                                request.Method = "GET";
                                request.Accept = "application/xml, text/xml, */*";
                                request.KeepAlive = true;
                                request.Timeout = 10000;

                                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                                string result;
                                using (WebResponse response = request.GetResponse())
                                {
                                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                                    {
                                        result = sr.ReadToEnd();
                                    }
                                    App.log.Debug(result, null);
                                }


                                XmlDocument xd = new XmlDocument();
                                xd.LoadXml(result);
                                // A response without an rsp element, or with stat ok but no config
                                // element, throws when it is read here and falls into the catch
                                // below, where it is logged as a failure for that device.
                                XmlNode node = xd.SelectSingleNode("/rsp");
                                XmlAttribute att = node.Attributes["stat"];
                                if ((att == null ? "" : att.Value).Equals("ok"))
                                {
                                    // isPBX starts as true and only the id 48 entry clears it, so
                                    // entries for 603 or 597 that come before 48 in the response
                                    // are judged as if isPBX were still true.
                                    bool isPBX = true;
                                    XmlNodeList nodeList = node.SelectSingleNode("config").ChildNodes;
                                    if (nodeList != null)
                                    {
                                        foreach (XmlNode xe in nodeList)
                                        {
                                            string id = XmlExtend.GetAttribute(xe, "id", "").Trim();
                                            string value = XmlExtend.GetAttribute(xe, "value", "").Trim();
                                            // An id 48 value of exactly "MX", after trimming,
                                            // marks the device as not being the PBX kind for the
                                            // entries that follow.
                                            if (id.Equals("48"))
                                            {
                                                if (value.Equals("MX"))
                                                {
                                                    isPBX = false;
                                                }

                                            }
                                            else if (id.Equals("398") || id.Equals("698"))
                                            {
                                                // Ids 398 and 698 are requested but their values are
                                                // not used.
                                                continue;
                                            }
                                            else if (id.Equals("603"))
                                            {
                                                // Id 603 is rewritten only for the PBX kind, and
                                                // only when its value contains the old IP. When only
                                                // the port changed, oldIP equals newIP, so the value
                                                // still matches and gets the new port.
                                                if (isPBX && value.Contains(oldIP))
                                                {
                                                    string server = string.Format("{0}:{1}", newIP, App.Config.LOCAL_PORT);
                                                    cmd = string.Format("{0}/xml?method=gw.config.set&id603={1}&pass={2}", dev.ServerAddress, server, Uri.EscapeDataString(dev.ServerPassword));
                                                    SendRequest(cmd);
                                                }
                                            }
                                            else if (id.Equals("597"))
                                            {
                                                // Rewritten only when the device is not the PBX kind
                                                // and the value contains the old IP; the condition
                                                // is the same as !isPBX && value.Contains(oldIP).
                                                if (!(isPBX || !value.Contains(oldIP)))
                                                {
                                                    string server = string.Format("{0}:{1}", newIP, App.Config.LOCAL_PORT);
                                                    cmd = string.Format("{0}/xml?method=gw.config.set&id597={1}&pass={2}", dev.ServerAddress, server, Uri.EscapeDataString(dev.ServerPassword));
                                                    SendRequest(cmd);
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one device is logged with its MAC and the loop
                                // moves on to the next device.
                                App.log.Warn("reset device {0} record server ip fail {1}", dev.ServerMAC, ex.Message);
                            }
                        }


                    }
                }
            }
            // Records the current port as the last used one after all devices have been tried,
            // whether or not each update succeeded.
            if (String.Compare(App.Config.LOCAL_PORT, App.Config.LastUsePort) != 0)
                App.Config.LastUsePort = App.Config.LOCAL_PORT;
        }
    }
}
