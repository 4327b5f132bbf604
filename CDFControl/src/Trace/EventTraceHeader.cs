using System;
using System.Runtime.InteropServices;

namespace CDFControl.Trace
{
    /// <summary>
    /// EVENT_TRACE_HEADER and WNODE_HEADER at once (48 bytes): BufferSize lies over Size and
    /// FieldTypeFlags, HistoricalContext over ThreadId and ProcessId.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct EventTraceHeader
    {
        [FieldOffset(0)] public ushort Size;
        [FieldOffset(0)] public uint BufferSize;
        [FieldOffset(2)] public ushort FieldTypeFlags;
        [FieldOffset(4)] public byte Type;
        [FieldOffset(5)] public byte Level;
        [FieldOffset(6)] public ushort Version;
        [FieldOffset(8)] public uint ThreadId;
        [FieldOffset(8)] public ulong HistoricalContext;
        [FieldOffset(12)] public uint ProcessId;
        [FieldOffset(16)] public long TimeStamp;
        [FieldOffset(24)] public Guid Guid;
        [FieldOffset(40)] public uint ClientContext;
        [FieldOffset(44)] public uint Flags;
    }

    /// <summary>
    /// MOF_FIELD: a pointer to event data and its length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MofField
    {
        public IntPtr Data;
        public uint Length;
        public uint Type;
    }

    /// <summary>
    /// An event whose data follows the header as two MOF fields (WNODE_FLAG_USE_MOF_PTR).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MofEvent
    {
        public EventTraceHeader Header;
        public MofField Mof1;
        public MofField Mof2;
    }
}
