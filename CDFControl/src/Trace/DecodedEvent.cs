using System;

namespace CDFControl.Trace
{
    /// <summary>
    /// One event as decoded: the columns its TMF gives, and what the consumer adds from the event.
    /// </summary>
    public struct DecodedEvent
    {
        public long Index;
        public int CPU;
        public DateTime Time;
        public uint ThreadId;
        public uint ProcessId;
        public string Module;
        public string Source;
        public int Line;
        public string Function;
        public string Level;
        public string Class;
        public string Message;
    }
}
