using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using CDFControl.Properties;

namespace CDFControl.Trace
{
    /// <summary>
    /// Starts a trace session that logs into the capture folder, enables providers into it, and
    /// stops sessions by name.
    /// </summary>
    public class EtwController
    {
        private ControllerOption mOption;
        private string mSessionName;
        private ulong mSessionHandle;

        public EtwController(ControllerOption option, string sessionName)
        {
            mOption = option;
            mSessionName = sessionName;
        }

        /// <summary>
        /// Starts the session, logging to LogEtlFile in the capture folder ("%d" before the
        /// extension in NEWFILE mode, for the file number). A failure throws Win32Exception with
        /// the native code: 183 when a session of this name runs already.
        /// </summary>
        public void Start()
        {
            string logName = mOption.LogEtlFile;
            if (mOption.LogFileMode == LogFileModes.EVENT_TRACE_FILE_MODE_NEWFILE)
            {
                logName = logName.Insert(logName.Length - Path.GetExtension(logName).Length, "%d");
            }
            string logFile = Path.Combine(FileUtil.Instance.GetPathName(mOption.LogPath, false), logName);
            Logger.Instance.Debug("EtwController: Start " + mSessionName + " log:" + logFile);

            IntPtr buffer = EtwMethods.NewTraceProperties();
            try
            {
                EtwNativeMethods.EVENT_TRACE_PROPERTIES properties = EtwMethods.ReadTraceProperties(buffer);
                properties.MaximumFileSize = mOption.MaxLogSize;
                properties.LogFileMode = (uint)mOption.LogFileMode;
                if (mOption.EnableRealTime)
                {
                    properties.LogFileMode |= EtwNativeMethods.EtwConstants.EVENT_TRACE_REAL_TIME_MODE;
                }
                properties.FlushTimer = mOption.FlushTimer;
                // Zero sizes let the tracing service choose its defaults.
                if (!mOption.UseDefBufSettings)
                {
                    properties.BufferSize = mOption.EventBufferSize;
                    properties.MinimumBuffers = mOption.MinimumBuffers;
                    properties.MaximumBuffers = mOption.MaximumBuffers;
                }
                Marshal.StructureToPtr(properties, buffer, false);
                EtwMethods.WriteLogFileName(buffer, logFile);

                uint status = EtwNativeMethods.StartTrace(out mSessionHandle, mSessionName, buffer);
                if (status != 0)
                {
                    Logger.Instance.ErrorFormat("EtwController: StartTrace {0} failed: {1}", mSessionName, status);
                    throw new Win32Exception((int)status);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Enables one provider into the session with the option's flags and level; true on
        /// success.
        /// </summary>
        public bool EnableModule(Guid guid)
        {
            uint status = EtwNativeMethods.EnableTrace(1, mOption.Flags, mOption.Level, ref guid, mSessionHandle);
            if (status != 0)
            {
                Logger.Instance.ErrorFormat("EtwController: EnableTrace {0} failed: {1}", guid, status);
            }
            return status == 0;
        }

        /// <summary>
        /// Enables the marker provider, so that markers land in every capture.
        /// </summary>
        public void EnableDefaultModule()
        {
            EnableModule(CDFMarkerUtil.TraceGuid);
        }

        /// <summary>
        /// Stops the named session; a failure throws Win32Exception (4201 for an unknown name).
        /// When path is not null, appends the stop time to the session info file in path's
        /// CaptureInfo folder.
        /// </summary>
        public static void StopExistingSession(string name, string path, ControllerOption option)
        {
            Logger.Instance.Debug("EtwController: StopExistingSession " + name + " path:" + path);
            IntPtr buffer = EtwMethods.NewTraceProperties();
            uint status;
            try
            {
                status = EtwNativeMethods.ControlTrace(0, name, buffer, EtwNativeMethods.EtwConstants.EVENT_TRACE_CONTROL_STOP);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            if (status != 0)
            {
                throw new Win32Exception((int)status);
            }

            if (path != null)
            {
                string infoFile = Path.Combine(
                    Path.Combine(path, Resources.FolderName_CaptureInfo),
                    Resources.FileName_StartTraceSessionInfo);
                using (StreamWriter writer = new StreamWriter(infoFile, true))
                {
                    writer.WriteLine(string.Format(
                                         "{0,-25} {1,-25}",
                                         "CDF Capture Stop Time", FormMain.mTraceStopTime));
                }
            }
        }
    }
}
