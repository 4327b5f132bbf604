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
