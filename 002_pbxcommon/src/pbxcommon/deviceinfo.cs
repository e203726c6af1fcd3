/*
 * Lets BinaryFormatter restore only one named type, and defines DeviceInfo, a serializable device
 * record that converts to and from Base64 binary text and XML. DeviceInfo's readers return null
 * for empty input and also for any parse failure; they log the failure through HttpRequest.warn
 * with only the input length and the error message. An overload of ReadFromXML reads a whole XML
 * list of devices. RecordRequest uses the same binder for its own binary reader.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Xml;

namespace pbxcommon
{
    /// <summary>
    /// Set as BinaryFormatter.Binder before Deserialize, so that every type named in the stream
    /// must pass through BindToType.
    /// </summary>
    internal sealed class SingleTypeBinder : SerializationBinder
    {
        private readonly Type allowedType;

        public SingleTypeBinder(Type type)
        {
            allowedType = type;
        }

        /// <summary>
        /// Only the full type name is compared and assemblyName is ignored, so the same name from
        /// another assembly still binds to the allowed type; any other name throws, which aborts
        /// the whole Deserialize call.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == allowedType.FullName)
            {
                return allowedType;
            }
            throw new SerializationException("type not allowed: " + typeName);
        }
    }

     [Serializable()]
    public class DeviceInfo
    {
       
        public int ID;
        public int Num;
 
        public string DeviceMAC;
        public string DeviceName;
        public string DeviceDomain;
        public string DeviceID;
        public string InviteCode;
        public string DeviceAddress;
        public string DeviceIP;
        public string FSPPassword;
        public string DevicePassword;
        public string DownDate;
        public string UpDBDate;
        public int TimeSpan;
        public string NamePwd;
        public int DeviceType;
        public string SavePath;
   

        public string ShowIP;
        public string Status;
        public bool   IsDowning;
        public int    DownPercent;

        /// <summary>
        /// Required by XmlSerializer; all fields start at null, 0 or false.
        /// </summary>
        public DeviceInfo()
        {
            
        }
        /// <summary>
        /// Binary form is returned as Base64 text; ReadFromBinary reverses it, so both sides must
        /// keep this encoding.
        /// </summary>
        public string  GetBinaryString()
        {
           string  outStr = "";
            
             using (MemoryStream ms = new MemoryStream())
             {
                 BinaryFormatter bf = new BinaryFormatter();

                
                bf.Serialize(ms, this);
                // Base64 turns the formatter's raw bytes into text that can be carried in strings.
                outStr = Convert.ToBase64String(ms.ToArray());
                ms.Close();
                }
                return outStr;
        }

        public string GetXMLString()
        {
            string outStr = "";
            using (MemoryStream ms = new MemoryStream()) 
            {   

                // With a null encoding the writer emits UTF-8, matching the UTF-8 StreamReader
                // below.
                XmlTextWriter writer = new XmlTextWriter(ms, null);
                XmlSerializer xm = new XmlSerializer(typeof(DeviceInfo));            
                xm.Serialize(writer, this);
                writer.Formatting = Formatting.Indented;
                using (StreamReader sReader = new StreamReader(ms, Encoding.UTF8))
                {
                    // Rewinds the stream so the reader starts from the first written byte instead
                    // of from the end.
                    ms.Position = 0;
                    outStr = sReader.ReadToEnd();
                    sReader.Close();
                }
                ms.Close();
            }
            return outStr;
        }


        static public DeviceInfo ReadFromBinary(string binary)
        {
            DeviceInfo outData = null;
            if (string.IsNullOrEmpty(binary))
            { return outData; }
            // Bad Base64, a stream that names a disallowed type, or corrupt data all end in the
            // catch below, so callers see null rather than an exception.
            try
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(binary)))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new SingleTypeBinder(typeof(DeviceInfo));
                    outData = (DeviceInfo)bf.Deserialize(ms);
                }
            }
            catch (Exception e) {
                // Logs the input length rather than the input itself.
                HttpRequest.warn("DeviceInfo ReadFromBinary fail {0} {1}", binary.Length, e.Message);
            
            }
            return outData;
        }
        static public DeviceInfo ReadFromXML(string xml)
        {
            DeviceInfo outData = null;
            if (string.IsNullOrEmpty(xml))
            { return outData; }
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {                    
                    // Expects a root element for a single DeviceInfo; list XML fails here and is
                    // logged.
                    XmlSerializer bf = new XmlSerializer(typeof(DeviceInfo));
                    outData = (DeviceInfo)bf.Deserialize(ms);
                }
            }
            catch (Exception e)
            {
                HttpRequest.warn("DeviceInfo ReadFromXML fail {0} {1}", xml.Length, e.Message);

            }
            return outData;
        }
        /// <summary>
        /// The bool only selects this overload; its value is never read. The XML must use
        /// XmlSerializer's List form, whose default root element is ArrayOfDeviceInfo.
        /// </summary>
        static public List<DeviceInfo> ReadFromXML(string xml, bool list)
        {
            List<DeviceInfo> outData = null;
            if (string.IsNullOrEmpty(xml))
            { return outData; }
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {                    
                    XmlSerializer bf = new XmlSerializer(typeof(List<DeviceInfo>));
                    outData = (List<DeviceInfo>)bf.Deserialize(ms);
                }
            }
            catch (Exception e)
            {
                HttpRequest.warn("DeviceInfo ReadFromXML fail {0} {1}", xml.Length, e.Message);
           
            }
            return outData;
        }
    }
}
