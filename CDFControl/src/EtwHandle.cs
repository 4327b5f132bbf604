/*
 * Holds a native trace-GUID registration handle and unregisters it in its finalizer; deriving from
 * CriticalFinalizerObject makes the runtime treat that finalizer as critical.
 */
using CDFControl.Trace;
using System;
using System.Runtime.ConstrainedExecution;

namespace CDFControl
{
    public class EtwHandle : CriticalFinalizerObject
    {
        UInt64 traceHandle;

        /// <summary>
        /// Registers one GUID entry with the given callback and returns a wrapper, or null when the
        /// native status is non-zero, so a failed registration never gets a wrapper.
        /// </summary>
        internal unsafe static EtwHandle RegisterTraceGuids(
            EtwNativeMethods.EtwTraceCallback cbFunc,
            Guid controlGuid,
            EtwNativeMethods.TraceGuidRegistration registration)
        {
            EtwHandle regHandle = null;
            UInt32 operationStatus;
            UInt64 tmpRegHandle = 0;

            operationStatus = EtwNativeMethods.RegisterTraceGuids(
              cbFunc,
              null,
              ref controlGuid,
              1,
              ref registration,
              null,
              null,
              out tmpRegHandle);

            if (operationStatus == 0)
            {
                regHandle = new EtwHandle(tmpRegHandle);
            }
            return regHandle;
        }

        EtwHandle(UInt64 traceHandle)
        {
            this.traceHandle = traceHandle;
        }

        ~EtwHandle()
        {
            EtwNativeMethods.UnregisterTraceGuids(traceHandle);
        }
    }
}
