/*
 * Keeps one static device list in sync with the pbx manager HTTP service. LoadDevices downloads
 * the XML device list and merges it into allDevices in place, so bound views keep the same
 * collection and Device objects. Add, modify and delete post DeviceInfo XML to the matching
 * action. Only delete reloads afterwards. GetHostAddr splits an endpoint string into address, port
 * and scheme type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using pbxcommon;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows;

namespace pbxstart
{
    class DeviceManage
    {
        /// <summary>
        /// Shared, static and updated in place. Code bound to this collection sees additions and
        /// removals as LoadDevices makes them.
        /// </summary>
        public static ObservableCollection<Device> allDevices = new ObservableCollection<Device>();

        /// <summary>
        /// Chooses the identity rule in FindDevice(Device): true matches on MAC, name and type, and
        /// false matches on name and type only.
        /// </summary>
        public static bool FromSQLite = true;

        public DeviceManage()
        {
            
        }

        public static int GetHostAddr(string endpoint, out string addr, ref int port)
        {
            int type = 1;
            addr = "";

            if (endpoint.StartsWith("http://"))
            {
                port = 80;
                endpoint = endpoint.Replace("http://", "");
                type = 2;
            }
            else if (endpoint.StartsWith("https://"))
            {
                port = 443;
                endpoint = endpoint.Replace("https://", "");
                type = 3;
            }
            if (endpoint.Contains(":"))
            {
                addr = endpoint.Split(new char[] { ':' })[0];
                int.TryParse(endpoint.Split(new char[] { ':' })[1], out port);
            }
            else
                addr = endpoint;

            IPAddress ip;
            if (IPAddress.TryParse(addr, out ip))
            {
                addr = ip.ToString();
            }
            else type = 0;

            return type;
        }

        /// <summary>
        /// Any failure, whether an empty reply or a deserialization error, sets
        /// App.loadDeviceSuccess false and leaves allDevices untouched.
        /// </summary>
        public static void LoadDevices()
        {
            List<Device> removed;
            List<Device> received;
            int num = 0;
            Device exist;
   
            string ret = HttpRequest.Get(string.Format("{0}/pbxmgr/device?action=list",App.pbxMgrURL));
            if (string.IsNullOrEmpty(ret))
            {
                App.loadDeviceSuccess = false;
                return;
            }
            try
            {
                //Deserialize 设备
                XmlSerializer serializer = new XmlSerializer(typeof(List<Device>));
                TextReader textReader = new StringReader(ret);
                // XmlSerializer builds fresh Device objects; these are never added to the list
                // themselves, only copied into kept or new instances.
                received = (List<Device>)serializer.Deserialize(textReader);
            }
            catch (Exception ee)
            {
                App.log.DebugFormat("LoadDevices fail {0} {1}", ret, ee.Message);
                App.loadDeviceSuccess = false;
                return;
            }
            foreach (var item in received)
            {
                
                // An existing match is updated in place so its bindings stay live. If two received
                // items match the same device, the later one's values win.
                exist = FindDevice(item);
                if (exist == null)
                {
                    exist = new Device();
                    exist.FillInfo(item);
                    exist.RefreshLoad = true;
                    allDevices.Add(exist);
                }
                else
                {
                    exist.FillInfo(item);
                    exist.RefreshLoad = true;
                }
            }

            // Removals are collected first and done after the loop, because changing an
            // ObservableCollection during foreach throws InvalidOperationException.
            removed = new List<Device>();
            foreach (var item in allDevices)
            {
                if (item.RefreshLoad == false)
                {
                    removed.Add(item);
                    continue;
                }
                num++;
                item.Num = num;
                item.RefreshLoad = false;
                // Turns resource-key statuses into display text, the lookup FillInfo(Device)
                // skips.
                if (item.Status.StartsWith("strRemd"))
                {
                    item.Status = System.Windows.Application.Current.FindResource(item.Status).ToString();
                }
                else item.Status = item.Status;
            }

            foreach (var item in removed)
            {
                allDevices.Remove(item);
            }
             


            App.loadDeviceSuccess = true;
        }

        public static string ListDevices(bool dump)
        {
            return "no used";
        }

        /// <summary>
        /// Exact match on MAC, name and type. It returns the first such device, or null.
        /// </summary>
        public static Device FindDevice(string deviceMAC, string deviceName, int deviceType)
        {
            return allDevices.FirstOrDefault<Device>(d => d.ServerMAC == deviceMAC && d.ServerName == deviceName && d.dectype == deviceType);
        }
        //设备查找 MAC（or name） type
        private static Device FindDevice(Device device)
        {
            if (FromSQLite)
            {
                return allDevices.FirstOrDefault<Device>(d => (d.ServerMAC == device.ServerMAC && d.ServerName == device.ServerName && d.dectype == device.dectype));
            }
            else
            {
                return allDevices.FirstOrDefault<Device>(d => (d.ServerName == device.ServerName && d.dectype == device.dectype));
            }
        }

        private static bool IsDeviceExist(Device device)
        {
            Device other = FindDevice(device);
            if (other == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="device"></param>
        public static void DeleteDevice(Device device)
        {
            if (device == null)
            {
                return;
            }
            DeviceInfo deviceInfo = device.GetDeviceInfo();
            HttpRequest.Post(string.Format("{0}/pbxmgr/device?action=delete",App.pbxMgrURL), deviceInfo.GetXMLString());

            //need refresh
            LoadDevices();
        }

        /// <summary>
        /// No reload follows; the local object already holds the new values. A null device is
        /// ignored.
        /// </summary>
        public static void ModifyDevice(Device device)
        {
            if (device == null)
            {
                return;
            }
            DeviceInfo deviceInfo = device.GetDeviceInfo();
            HttpRequest.Post(string.Format("{0}/pbxmgr/device?action=modify", App.pbxMgrURL), deviceInfo.GetXMLString());
        }

        /// <summary>
        /// The query is appended after "?", for example "action=list". Unlike the other calls, the
        /// body is the whole Device serialized by XmlSerializer, not DeviceInfo. With a null device
        /// the body is empty.
        /// </summary>
        public static string SendRequest(string method, string query,Device device)
        {
            string str = "";
            string path = string.Format("{0}/pbxmgr/device?{1}", App.pbxMgrURL, query);
            if (device != null)
            {

                var sb = new StringBuilder();
                var xs = new XmlSerializer(typeof(Device));
                TextWriter textWriter = new StringWriter(sb);
                xs.Serialize(textWriter, device);

                str = sb.ToString();
                
            }
            App.log.DebugFormat("send request {0} ==> {1}", path,str);
            return HttpRequest.SendHttpRequest(path, method, str);
        }


          /// <summary>
        /// 新增设备
        /// </summary>
        /// <param name="device"></param>
        public static void NewDevice( Device device)
        {
            if (device == null)
            {
                return;
            }
            DeviceInfo deviceInfo = device.GetDeviceInfo();
            HttpRequest.Post(string.Format("{0}/pbxmgr/device?action=add", App.pbxMgrURL), deviceInfo.GetXMLString());

            
        }
    }
}
