using System;
using System.IO;

namespace CDFControl.Trace
{
    /// <summary>
    /// The messages of one message GUID, read from a .tmf file. Placeholder until the decoding
    /// issue (#6) lands.
    /// </summary>
    public class TMF
    {
        public TMF(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; private set; }
        public int PointerSize { get; set; }
        public string LocalFilePath { get; private set; }
        public int Count { get { return 0; } }

        public void LoadFromPath(string path) { throw new NotImplementedException("issue #6: decoding"); }
        public void LoadFromFile(string fileName) { throw new NotImplementedException("issue #6: decoding"); }
        public void LoadFromStream(Stream stream) { throw new NotImplementedException("issue #6: decoding"); }
        public void LoadFromString(string text) { throw new NotImplementedException("issue #6: decoding"); }

        public void Parse(int index, IntPtr data, uint length, ref DecodedEvent decodedEvent)
        {
            throw new NotImplementedException("issue #6: decoding");
        }

        public static bool IsEventEmpty(DecodedEvent decodedEvent)
        {
            throw new NotImplementedException("issue #6: decoding");
        }
    }
}
