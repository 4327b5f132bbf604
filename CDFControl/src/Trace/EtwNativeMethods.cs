using System;
using System.Runtime.InteropServices;

namespace CDFControl.Trace
{
    /// <summary>
    /// The event-tracing functions of advapi32.dll (Unicode) and the structures they take.
    /// </summary>
    public static class EtwNativeMethods
    {
        public static class EtwConstants
        {
            public const uint WMI_ENABLE_EVENTS = 4;
            public const uint WMI_DISABLE_EVENTS = 5;
            public const uint EVENT_TRACE_CONTROL_STOP = 1;
            public const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
            public const int MAXIMUM_LOGGERS = 64;
            public const ulong INVALID_PROCESSTRACE_HANDLE = ulong.MaxValue;
        }

        #region Provider

        /// <summary>
        /// Called by the tracing service when a session enables or disables the provider; buffer
        /// is the WNODE_HEADER whose HistoricalContext is the session handle.
        /// </summary>
        public unsafe delegate uint EtwTraceCallback(uint requestCode, IntPtr context, IntPtr bufferSize, byte* buffer);

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct TraceGuidRegistration
        {
            public Guid* Guid;
            public void* RegHandle;
        }

        [DllImport("advapi32.dll", EntryPoint = "RegisterTraceGuidsW", CharSet = CharSet.Unicode)]
        internal static extern unsafe uint RegisterTraceGuids(
            EtwTraceCallback requestAddress,
            void* requestContext,
            ref Guid controlGuid,
            uint guidCount,
            ref TraceGuidRegistration guidReg,
            string mofImagePath,
            string mofResourceName,
            out ulong registrationHandle);

        [DllImport("advapi32.dll")]
        internal static extern uint UnregisterTraceGuids(ulong registrationHandle);

        [DllImport("advapi32.dll")]
        internal static extern unsafe uint TraceEvent(ulong traceHandle, char* eventTrace);

        [DllImport("advapi32.dll")]
        internal static extern uint GetTraceEnableFlags(ulong traceHandle);

        [DllImport("advapi32.dll")]
        internal static extern byte GetTraceEnableLevel(ulong traceHandle);

        #endregion

        #region Controller

        /// <summary>
        /// EVENT_TRACE_PROPERTIES (120 bytes). The logger name and the log file name follow it in
        /// the same buffer at LoggerNameOffset and LogFileNameOffset; Wnode.BufferSize is the size
        /// of the whole buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EVENT_TRACE_PROPERTIES
        {
            public EventTraceHeader Wnode;
            public uint BufferSize;
            public uint MinimumBuffers;
            public uint MaximumBuffers;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint FlushTimer;
            public uint EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers;
            public uint FreeBuffers;
            public uint EventsLost;
            public uint BuffersWritten;
            public uint LogBuffersLost;
            public uint RealTimeBuffersLost;
            public IntPtr LoggerThreadId;
            public uint LogFileNameOffset;
            public uint LoggerNameOffset;
        }

        [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode)]
        internal static extern uint StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

        [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
        internal static extern uint ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

        [DllImport("advapi32.dll")]
        internal static extern uint EnableTrace(uint enable, uint enableFlag, uint enableLevel, ref Guid controlGuid, ulong sessionHandle);

        [DllImport("advapi32.dll", EntryPoint = "QueryAllTracesW", CharSet = CharSet.Unicode)]
        internal static extern uint QueryAllTraces(IntPtr[] propertyArray, uint propertyArrayCount, out uint sessionCount);

        #endregion

        #region Consumer

        /// <summary>
        /// Called after each buffer of a log has been delivered; logfile points at the
        /// EVENT_TRACE_LOGFILE. Return 0 to stop ProcessTrace, anything else to go on.
        /// </summary>
        public delegate uint EventTraceBufferCallback(IntPtr logfile);

        /// <summary>
        /// Called for each event of the logs that ProcessTrace reads.
        /// </summary>
        public delegate void EventTraceEventCallback([In] ref EVENT_TRACE eventTrace);

        [StructLayout(LayoutKind.Sequential)]
        public struct ETW_BUFFER_CONTEXT
        {
            public byte ProcessorNumber;
            public byte Alignment;
            public ushort LoggerId;
        }

        /// <summary>
        /// EVENT_TRACE (88 bytes): one event as ProcessTrace delivers it; its data is MofLength
        /// bytes at MofData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EVENT_TRACE
        {
            public EventTraceHeader Header;
            public uint InstanceId;
            public uint ParentInstanceId;
            public Guid ParentGuid;
            public IntPtr MofData;
            public uint MofLength;
            public ETW_BUFFER_CONTEXT BufferContext;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TIME_ZONE_INFORMATION
        {
            public int Bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string StandardName;
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DaylightName;
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        /// <summary>
        /// TRACE_LOGFILE_HEADER (280 bytes): the facts about a log that OpenTrace reads. Times are
        /// FILETIME values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TRACE_LOGFILE_HEADER
        {
            public uint BufferSize;
            public uint Version;
            public uint ProviderVersion;
            public uint NumberOfProcessors;
            public long EndTime;
            public uint TimerResolution;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint BuffersWritten;
            public uint StartBuffers;
            public uint PointerSize;
            public uint EventsLost;
            public uint CpuSpeedInMHz;
            public IntPtr LoggerName;
            public IntPtr LogFileName;
            public TIME_ZONE_INFORMATION TimeZone;
            public long BootTime;
            public long PerfFreq;
            public long StartTime;
            public uint ReservedFlags;
            public uint BuffersLost;
        }

        /// <summary>
        /// EVENT_TRACE_LOGFILE (448 bytes): the log to open and the callbacks ProcessTrace calls.
        /// OpenTrace fills LogfileHeader. Keep the delegates referenced until CloseTrace.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EVENT_TRACE_LOGFILE
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string LogFileName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string LoggerName;
            public long CurrentTime;
            public uint BuffersRead;
            public uint LogFileMode;
            public EVENT_TRACE CurrentEvent;
            public TRACE_LOGFILE_HEADER LogfileHeader;
            public EventTraceBufferCallback BufferCallback;
            public uint BufferSize;
            public uint Filled;
            public uint EventsLost;
            public EventTraceEventCallback EventCallback;
            public uint IsKernelTrace;
            public IntPtr Context;
        }

        /// <summary>
        /// Opens a log; returns EtwConstants.INVALID_PROCESSTRACE_HANDLE on failure.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenTraceW", CharSet = CharSet.Unicode)]
        internal static extern ulong OpenTrace(ref EVENT_TRACE_LOGFILE logfile);

        /// <summary>
        /// Delivers the events of the opened logs, merged by time, to their EventCallback.
        /// startTime and endTime point at FILETIME bounds, or are IntPtr.Zero.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern uint ProcessTrace(ulong[] handleArray, uint handleCount, IntPtr startTime, IntPtr endTime);

        [DllImport("advapi32.dll")]
        internal static extern uint CloseTrace(ulong traceHandle);

        #endregion

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }
    }
}
