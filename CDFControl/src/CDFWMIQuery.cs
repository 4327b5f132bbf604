using System;
using System.IO;
using System.Management;
using System.Text;
using CDFControl.Properties;

namespace CDFControl
{
    /// <summary>
    /// Writes the process-monitor file of a capture, which SessionParse reads back: a snapshot of
    /// the running processes, then the processes created and ended while it runs, from WMI's
    /// Win32_Process.
    /// </summary>
    public class CDFWMIQuery
    {
        /// <summary>
        /// The ProcessInfo fields in the column order ProcessUtil.parseFiletoProcessInfo reads,
        /// after the "p" and kind columns.
        /// </summary>
        private static readonly string[] ColumnFields =
        {
            "Caption", "CommandLine", "CreationClassName", "CreationDate", "CSCreationClassName", "CSName",
            "Description", "ExecutablePath", "ExecutionState", "Handle", "HandleCount", "InstallDate",
            "KernelModeTime", "MaximumWorkingSetSize", "MinimumWorkingSetSize", "Name", "OSCreationClassName",
            "OSName", "OtherOperationCount", "OtherTransferCount", "PageFaults", "PageFileUsage",
            "ParentProcessId", "PeakPageFileUsage", "PeakVirtualSize", "PeakWorkingSetSize", "Priority",
            "PrivatePageCount", "ProcessId", "QuotaNonPagedPoolUsage", "QuotaPagedPoolUsage",
            "QuotaPeakNonPagedPoolUsage", "QuotaPeakPagedPoolUsage", "ReadOperationCount", "ReadTransferCount",
            "SessionId", "Status", "TerminationDate", "ThreadCount", "UserModeTime", "VirtualSize",
            "WindowsVersion", "WorkingSetSize", "WriteOperationCount", "WriteTransferCount", "Modules"
        };

        private ControllerOption mOption;
        private object mLock = new object();
        private StreamWriter mWriter;
        private ManagementEventWatcher mCreationWatcher;
        private ManagementEventWatcher mDeletionWatcher;

        public CDFWMIQuery(ControllerOption option)
        {
            mOption = option;
        }

        /// <summary>
        /// True from start() until stop().
        /// </summary>
        public bool isRunning { get; private set; }

        /// <summary>
        /// Writes the header and a Snapshot record per running process to the capture folder's
        /// process-monitor file, then keeps adding Create and Delete records from WMI's process
        /// events on a background thread until stop().
        /// </summary>
        public void start()
        {
            string folder = Path.Combine(FileUtil.Instance.GetPathName(mOption.LogPath, false), Resources.FolderName_CaptureInfo);
            FileUtil.TryCreateFolder(folder);
            mWriter = new StreamWriter(Path.Combine(folder, Resources.Trace_ProcessMonitorFile), false);
            mWriter.AutoFlush = true;
            // The header has as many columns as a record, with ProcessCreateDeleteHeader as its
            // kind, which SessionParse skips.
            mWriter.WriteLine("p" + Constants.ProcessFileSeparator + Constants.ProcessCreateDeleteHeader
                + Constants.ProcessFileSeparator + string.Join(Constants.ProcessFileSeparator, ColumnFields));

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
            using (ManagementObjectCollection processes = searcher.Get())
            {
                foreach (ManagementBaseObject process in processes)
                {
                    WriteRecord(Constants.ProcessSnapshot, process);
                }
            }

            mCreationWatcher = StartWatcher("__InstanceCreationEvent", Constants.ProcessCreation);
            mDeletionWatcher = StartWatcher("__InstanceDeletionEvent", Constants.ProcessDeletion);
            isRunning = true;
            Logger.Instance.Debug("CDFWMIQuery: started");
        }

        /// <summary>
        /// Stops the process events and closes the file.
        /// </summary>
        public void stop()
        {
            mCreationWatcher.Stop();
            mDeletionWatcher.Stop();
            lock (mLock)
            {
                mWriter.Close();
                mWriter = null;
            }
            isRunning = false;
            Logger.Instance.Debug("CDFWMIQuery: stopped");
        }

        /// <summary>
        /// Watches one kind of Win32_Process event and writes a record of the given kind for each.
        /// </summary>
        private ManagementEventWatcher StartWatcher(string eventClass, string kind)
        {
            ManagementEventWatcher watcher = new ManagementEventWatcher(
                "SELECT * FROM " + eventClass + " WITHIN 1 WHERE TargetInstance ISA 'Win32_Process'");
            watcher.EventArrived += (sender, e) =>
            {
                // The handler runs on WMI's thread, so a failure is logged rather than thrown.
                try
                {
                    WriteRecord(kind, (ManagementBaseObject)e.NewEvent["TargetInstance"]);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("CDFWMIQuery: " + kind + " record failed", ex);
                }
            };
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// Writes one record: "p", the kind, the process's fields and its loaded modules; tabs and
        /// line breaks inside values become spaces. Nothing is written once the file is closed.
        /// </summary>
        private void WriteRecord(string kind, ManagementBaseObject process)
        {
            DictionaryWithDefault<string, object> properties = new DictionaryWithDefault<string, object>(null);
            foreach (PropertyData property in process.Properties)
            {
                properties[property.Name] = property.Value;
            }
            ProcessInfo info = ProcessUtil.convertToProcessInfo(properties);
            info.Modules = ProcessUtil.GetModules(info.ProcessId);

            StringBuilder record = new StringBuilder("p").Append(Constants.ProcessFileSeparator).Append(kind);
            foreach (string field in ColumnFields)
            {
                string value = string.Format("{0}", typeof(ProcessInfo).GetField(field).GetValue(info));
                record.Append(Constants.ProcessFileSeparator).Append(value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
            }

            lock (mLock)
            {
                if (mWriter != null)
                {
                    mWriter.WriteLine(record.ToString());
                }
            }
        }
    }
}
