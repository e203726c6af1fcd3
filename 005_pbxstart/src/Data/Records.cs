/*
 * Holds one entry of seven strings plus an Id, exposes a playback flag that bound views can watch
 * through PropertyChanged, and builds a list of entries from an XML string with XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace pbxstart.Data
{
    public class Records : INotifyPropertyChanged
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create each list item.
        /// </summary>
        public Records() { }
        /// <summary>
        /// Copies the seven strings in order; Id is not set here and stays 0.
        /// </summary>
        public Records(string dev,
                        string cp,
                        string cd,
                        string ret,
                        string dur,
                        string file,
                        string ful)
        {
            device = dev;
            cpn = cp;
            cdpn = cd;
            retime = ret;
            duration = dur;
            filename = file;
            fullpath = ful;

        }
        public string device { get; set; }
        public string cpn { get; set; }
        public string cdpn { get; set; }
        public string retime { get; set; }
        public string duration { get; set; }
        public string filename { get; set; }
        public string fullpath { get; set; }
        public int Id { get; set; }
        private bool isPlay;
        public bool IsPlay 
        { 
            get
            {
                return isPlay;
            }
            // Raises the event on every set, even when the value is unchanged.
            set
            {
                isPlay = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsPlay"));
                }
            }
        }
        /// <summary>
        /// Never returns null: any failure yields an empty list, so callers see bad XML the same as
        /// a list with no entries.
        /// </summary>
        public static List<Records> GetRecordsFromXML(string xml)
        {
            List<Records> data = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<Records>));
                TextReader reader = new StringReader(xml);
                XmlReaderSettings settings = new XmlReaderSettings();
                // Input containing a DTD makes the reader throw, which lands in the catch and
                // returns an empty list.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                XmlReader xmlReader = XmlReader.Create(reader, settings);
                data = (List<Records>)serializer.Deserialize(xmlReader);
            }
            catch (Exception e)
            {
                App.log.DebugFormat("GetRecordsFromXML {0} fail {1}",xml, e.Message);
                data = new List<Records>();
            }
            return data;
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Stays null until a listener subscribes, hence the null check in the setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
