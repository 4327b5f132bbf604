using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using CDFControl.HPC;

namespace CDFControl
{
    /// <summary>
    /// The predefined HPC format table: key (uint) to TraceMessage.
    /// </summary>
    public class HPCFormatOption : XmlSetting
    {
        private Hashtable _HPCFormatTable = new Hashtable();

        [XmlIgnore]
        public Hashtable HPCFormatTable
        {
            get
            {
                return _HPCFormatTable;
            }
            set
            {
                _HPCFormatTable = value;
                IsDirt = true;
            }
        }

        /// <summary>
        /// XmlSerializer cannot write a Hashtable, so the entries are saved through this array and
        /// the table is rebuilt from it on load.
        /// </summary>
        [XmlArray("HPCFormatTable")]
        [XmlArrayItem("Entry")]
        public Entry[] Entries
        {
            get
            {
                List<Entry> entries = new List<Entry>();
                foreach (DictionaryEntry item in _HPCFormatTable)
                {
                    entries.Add(new Entry { Key = (uint)item.Key, Message = (TraceMessage)item.Value });
                }
                entries.Sort((a, b) => a.Key.CompareTo(b.Key));
                return entries.ToArray();
            }
            set
            {
                _HPCFormatTable = new Hashtable();
                foreach (Entry entry in value)
                {
                    _HPCFormatTable[entry.Key] = entry.Message;
                }
            }
        }

        public class Entry
        {
            [XmlAttribute]
            public uint Key;
            public TraceMessage Message;
        }
    }
}
