/*
 * Holds a record query made of SQL text, a start index and a count, and sends it as XML over HTTP
 * to the management service. The action field selects the operation: GetCount and DeleteRecord
 * parse the reply back into a RecordRequest and take its count, while GetRecordsXML returns the
 * raw reply. The static pbxMgrURL is shared by all instances and defaults to a loopback address on
 * the first send if it is empty. A Base64 binary form round-trips through GetBinaryString and
 * ReadFromBinary, which admits only this type through SingleTypeBinder.
 */
using System;
using System.Text;

using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Xml;


namespace pbxcommon
{
    [Serializable()]
    public class RecordRequest
    {
        /// <summary>
        /// Static, so setting it on any instance changes the target for every request in the
        /// process.
        /// </summary>
        public static string pbxMgrURL;
        /// <summary>
        /// Set by GetCount, DeleteRecord and GetRecordsXML just before sending; it goes into both
        /// the query string and the serialized XML body.
        /// </summary>
        public string action;
        // start records index
        public string sqlQuery;
        public int start;
        // count number of records
        public int count;

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; action is left null until an operation
        /// sets it.
        /// </summary>
        public RecordRequest()
        {
            sqlQuery = "";          
            start = 0;
            count = 0;
        }
        public RecordRequest(string sql, int s, int c)
        {
            sqlQuery = sql;            
            start = s;
            count = c;
        }
      
        /// <summary>
        /// Binary form as Base64 text, which ReadFromBinary reads back.
        /// </summary>
        public string GetBinaryString()
        {
            string outStr = "";

            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();


                bf.Serialize(ms, this);
                // Base64 lets the binary stream travel as text and is the form that ReadFromBinary
                // expects.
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

                // A null encoding makes XmlTextWriter write UTF-8, which matches the UTF-8 reader
                // used below.
                XmlTextWriter writer = new XmlTextWriter(ms, null);
                XmlSerializer xm = new XmlSerializer(typeof(RecordRequest));
                xm.Serialize(writer, this);
                writer.Formatting = Formatting.Indented;
                using (StreamReader sReader = new StreamReader(ms, Encoding.UTF8))
                {
                    // The stream must be rewound to the start, or ReadToEnd would begin at the end
                    // of the written data and return nothing.
                    ms.Position = 0;
                    outStr = sReader.ReadToEnd();
                    sReader.Close();
                }
                ms.Close();
            }
            return outStr;
        }


        static public RecordRequest ReadFromBinary(string binary)
        {
            RecordRequest outData = null;
            // Null or empty input yields null instead of an exception.
            if (string.IsNullOrEmpty(binary))
            { return outData; }
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(binary)))
            {
                BinaryFormatter bf = new BinaryFormatter();
                // Any type name other than RecordRequest's full name throws
                // SerializationException; this method catches nothing, so that error, or a
                // FormatException from bad Base64, reaches the caller.
                bf.Binder = new SingleTypeBinder(typeof(RecordRequest));
                outData = (RecordRequest)bf.Deserialize(ms);
            }
            return outData;
        }
        /// <summary>
        /// Unlike DeviceInfo's readers, this one lets parse errors propagate, so a malformed reply
        /// makes GetCount or DeleteRecord throw.
        /// </summary>
        static public RecordRequest ReadFromXML(string xml)
        {
            RecordRequest outData = null;
            if (string.IsNullOrEmpty(xml))
            { return outData; }
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {               
                XmlSerializer bf = new XmlSerializer(typeof(RecordRequest));
                outData = (RecordRequest)bf.Deserialize(ms);
            }
            return outData;
        }

        /// <summary>
        /// Changes this instance's action to "count" as a side effect; the service's reply is read
        /// as a RecordRequest and its count field is the result, or 0 when the reply is empty.
        /// </summary>
        public int GetCount()
        {
            action = "count";
            RecordRequest obj = ReadFromXML(sendRequest());
            if (obj != null)
            {
                return obj.count;
            }
            return 0;
        }

        /// <summary>
        /// Same round trip as GetCount with action "delete"; the return value is whatever count the
        /// reply carries, or 0 for an empty reply.
        /// </summary>
        public int DeleteRecord()
        {
            action = "delete";
            RecordRequest obj = ReadFromXML(sendRequest());
            
            if (obj != null)
            {
                return obj.count;
            }
            return 0;
        }

        public string GetRecordsXML()
        {
            action = "list";
            return sendRequest();                
        }
        string sendRequest()
        {
            if (string.IsNullOrEmpty(pbxMgrURL))
            {
                pbxMgrURL = "http://127.0.0.1:1311";
            }
            // For example, with action "list" this appends "/pbxmgr/records?action=list" to the
            // base URL, inserting the action without escaping.
            string url = string.Format("{0}/pbxmgr/records?action={1}", pbxMgrURL,action);

            // The POST body is this object's full XML form, so sqlQuery, start, count and action
            // all travel together.
            string data = GetXMLString();
    
            return HttpRequest.Post(url, data);
            
        }
    }
}
