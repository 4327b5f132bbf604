using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CDFControl.Trace
{
    /// <summary>
    /// Trace-session helpers shared by the controller and the command line.
    /// </summary>
    public static class EtwMethods
    {
        // Room for each of the two names that follow EVENT_TRACE_PROPERTIES in its buffer.
        private const int MaxNameBytes = 1024 * sizeof(char);

        /// <summary>
        /// The names of the running trace sessions. Throws Win32Exception when the query fails.
        /// </summary>
        public static List<string> ListETWSession()
        {
            List<string> sessions = new List<string>();
            IntPtr[] buffers = new IntPtr[EtwNativeMethods.EtwConstants.MAXIMUM_LOGGERS];
            try
            {
                for (int i = 0; i < buffers.Length; i++)
                {
                    buffers[i] = NewTraceProperties();
                }

                uint count;
                uint status = EtwNativeMethods.QueryAllTraces(buffers, (uint)buffers.Length, out count);
                if (status != 0)
                {
                    throw new Win32Exception((int)status);
                }

                for (int i = 0; i < count; i++)
                {
                    EtwNativeMethods.EVENT_TRACE_PROPERTIES properties = ReadTraceProperties(buffers[i]);
                    sessions.Add(Marshal.PtrToStringUni(buffers[i] + (int)properties.LoggerNameOffset));
                }
            }
            finally
            {
                foreach (IntPtr buffer in buffers)
                {
                    if (buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            return sessions;
        }

        /// <summary>
        /// A zeroed EVENT_TRACE_PROPERTIES buffer with room for the logger name and the log file
        /// name after it, its size and name offsets set. Free it with Marshal.FreeHGlobal.
        /// </summary>
        internal static IntPtr NewTraceProperties()
        {
            int size = Marshal.SizeOf(typeof(EtwNativeMethods.EVENT_TRACE_PROPERTIES));
            int total = size + 2 * MaxNameBytes;
            IntPtr buffer = Marshal.AllocHGlobal(total);
            Marshal.Copy(new byte[total], 0, buffer, total);

            EtwNativeMethods.EVENT_TRACE_PROPERTIES properties = new EtwNativeMethods.EVENT_TRACE_PROPERTIES();
            properties.Wnode.BufferSize = (uint)total;
            properties.Wnode.Flags = WnodeFlags.WnodeFlagTracedGuid;
            properties.LoggerNameOffset = (uint)size;
            properties.LogFileNameOffset = (uint)(size + MaxNameBytes);
            Marshal.StructureToPtr(properties, buffer, false);
            return buffer;
        }

        internal static EtwNativeMethods.EVENT_TRACE_PROPERTIES ReadTraceProperties(IntPtr buffer)
        {
            return (EtwNativeMethods.EVENT_TRACE_PROPERTIES)Marshal.PtrToStructure(
                buffer, typeof(EtwNativeMethods.EVENT_TRACE_PROPERTIES));
        }

        /// <summary>
        /// Writes the log file name into a buffer from NewTraceProperties (cut to the room there).
        /// </summary>
        internal static void WriteLogFileName(IntPtr buffer, string logFileName)
        {
            EtwNativeMethods.EVENT_TRACE_PROPERTIES properties = ReadTraceProperties(buffer);
            char[] name = logFileName.ToCharArray();
            Marshal.Copy(name, 0, buffer + (int)properties.LogFileNameOffset,
                         Math.Min(name.Length, MaxNameBytes / sizeof(char) - 1));
        }
    }
}
