using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CDFControl.Properties;

namespace CDFControl
{
    /// <summary>
    /// Starts and stops a trace on another machine: this program is copied into a folder of the
    /// machine's admin share and its own command line is run there through WMI.
    /// </summary>
    public class RemoteTracingService
    {
        /// <summary>
        /// The folder under the remote folder that receives the captures. Lower case, because the
        /// command line on the machine lower-cases the path it is given.
        /// </summary>
        private const string LogsFolder = "logs";

        public delegate void UpdateStatusDelegate(string server, string status);

        /// <summary>
        /// Told the machine's new status after a start or a stop; may be null.
        /// </summary>
        public UpdateStatusDelegate UpdateStatus;
        /// <summary>
        /// When set, TearDown copies the machine's captures to LogPath\machine.
        /// </summary>
        public bool CollectFiles;

        private string mMachine;
        private Dictionary<string, Guid> mModules;
        private ControllerOption mOption;
        private IWin32Window mOwner;
        /// <summary>
        /// The remote folder as this machine reaches it (\\machine\share\folder).
        /// </summary>
        private string mShareFolder;
        /// <summary>
        /// The same folder as a path on the machine itself.
        /// </summary>
        private string mMachineFolder;

        /// <summary>
        /// owner owns the share's credential prompt (null on the command line).
        /// </summary>
        public RemoteTracingService(string machine, Dictionary<string, Guid> modules, ControllerOption option, IWin32Window owner)
        {
            mMachine = machine;
            mModules = modules;
            mOption = option;
            mOwner = owner;
        }

        /// <summary>
        /// The executable of this program as a path on the machine.
        /// </summary>
        private string RemoteExecutable
        {
            get
            {
                return Path.Combine(mMachineFolder, Path.GetFileName(typeof(RemoteTracingService).Assembly.Location));
            }
        }

        /// <summary>
        /// Copies this program and the modules (as a ctl file) to the machine and starts the trace
        /// there. Throws with Remote_Trace_Start_Fail when it fails or no capture was written.
        /// </summary>
        public void Setup(BackgroundWorker worker)
        {
            bool captured;
            try
            {
                Connect();
                Progress(worker, 25);
                CopyFolder(Path.GetDirectoryName(typeof(RemoteTracingService).Assembly.Location), mShareFolder, false);
                // Lower case for the same reason as LogsFolder.
                string ctlFile = Constants.RemoteCtlFile.ToLower();
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Guid> module in mModules)
                {
                    lines.Add(module.Value.ToString("B") + " " + module.Key);
                }
                File.WriteAllLines(Path.Combine(mShareFolder, ctlFile), lines.ToArray());
                Progress(worker, 50);

                string logs = Path.Combine(mShareFolder, LogsFolder);
                DateTime before = NewestLog(logs);
                RunAndWait(string.Format("\"{0}\" -start -guids \"{1}\" -path \"{2}\" -noprompt",
                    RemoteExecutable, Path.Combine(mMachineFolder, ctlFile), Path.Combine(mMachineFolder, LogsFolder)));
                captured = NewestLog(logs) > before;
            }
            catch (Exception ex)
            {
                throw Failure(Resources.Remote_Trace_Start_Fail, ex);
            }
            finally
            {
                NetworkNativeMethods.DisconnectTarget(mMachine);
            }

            if (!captured)
            {
                throw new Exception(string.Format(Resources.Remote_Trace_Start_Fail, mMachine));
            }
            Progress(worker, 100);
            Report(Resources.Remote_Trace_Status_Started);
        }

        /// <summary>
        /// Stops the trace on the machine and, when CollectFiles, copies its captures to
        /// LogPath\machine. Throws with Remote_Trace_Stop_Fail when it fails.
        /// </summary>
        public void TearDown(BackgroundWorker worker)
        {
            try
            {
                Connect();
                Progress(worker, 25);
                RunAndWait(string.Format("\"{0}\" -stop -path \"{1}\" -noprompt",
                    RemoteExecutable, Path.Combine(mMachineFolder, LogsFolder)));
                Progress(worker, 50);
                if (CollectFiles)
                {
                    CopyFolder(Path.Combine(mShareFolder, LogsFolder), Path.Combine(mOption.LogPath, mMachine), true);
                }
            }
            catch (Exception ex)
            {
                throw Failure(Resources.Remote_Trace_Stop_Fail, ex);
            }
            finally
            {
                NetworkNativeMethods.DisconnectTarget(mMachine);
            }
            Progress(worker, 100);
            Report(Resources.Remote_Trace_Status_Stopped);
        }

        /// <summary>
        /// Connects the machine's admin share and finds the remote folder's path on the machine:
        /// the share's own path joined with the folder name.
        /// </summary>
        private void Connect()
        {
            NetworkNativeMethods.ConnectTarget(mMachine, mOwner != null ? mOwner.Handle : IntPtr.Zero);
            mShareFolder = string.Format(@"\\{0}\{1}\{2}", mMachine, Resources.RemoteTrace_AdminShare, Resources.Remote_Trace_Log_Folder);

            IntPtr buffer;
            int result = NetworkNativeMethods.NetShareGetInfo(mMachine, Resources.RemoteTrace_AdminShare, 2, out buffer);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            try
            {
                NetworkNativeMethods.SHARE_INFO_2 info = (NetworkNativeMethods.SHARE_INFO_2)Marshal.PtrToStructure(
                    buffer, typeof(NetworkNativeMethods.SHARE_INFO_2));
                mMachineFolder = Path.Combine(info.shi2_path, Resources.Remote_Trace_Log_Folder);
            }
            finally
            {
                NetworkNativeMethods.NetApiBufferFree(buffer);
            }
            Logger.Instance.Debug("RemoteTracingService: " + mShareFolder + " is " + mMachineFolder + " on " + mMachine);
        }

        /// <summary>
        /// Runs the command line on the machine with WMI's Win32_Process.Create and waits until
        /// that process is gone.
        /// </summary>
        private void RunAndWait(string commandLine)
        {
            Logger.Instance.Debug("RemoteTracingService: run on " + mMachine + ": " + commandLine);
            string scope = string.Format(@"\\{0}\root\cimv2", mMachine);
            ManagementClass processClass = new ManagementClass(scope + ":Win32_Process");
            ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
            inParams["CommandLine"] = commandLine;
            ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
            if (returnValue != 0)
            {
                throw new Exception(string.Format(Resources.Remote_Trace_Execute_Cmd_Fail, commandLine, returnValue));
            }

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                string.Format("SELECT * FROM Win32_Process WHERE ProcessId = {0}", outParams["ProcessId"]));
            int count;
            do
            {
                Thread.Sleep(500);
                using (ManagementObjectCollection found = searcher.Get())
                {
                    count = found.Count;
                }
            }
            while (count > 0);
        }

        /// <summary>
        /// The last write time of the newest log under the folder; MinValue when it holds none.
        /// </summary>
        private static DateTime NewestLog(string folder)
        {
            DateTime newest = DateTime.MinValue;
            if (Directory.Exists(folder))
            {
                foreach (string log in Directory.GetFiles(folder, "*.etl", SearchOption.AllDirectories))
                {
                    DateTime written = File.GetLastWriteTimeUtc(log);
                    if (written > newest)
                    {
                        newest = written;
                    }
                }
            }
            return newest;
        }

        /// <summary>
        /// Copies the files of a folder (and, when recursive, its folders) into target, replacing
        /// files of the same name.
        /// </summary>
        private static void CopyFolder(string source, string target, bool recursive)
        {
            FileUtil.TryCreateFolder(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            if (recursive)
            {
                foreach (string folder in Directory.GetDirectories(source))
                {
                    CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)), true);
                }
            }
        }

        /// <summary>
        /// The failure message (a format taking the machine) followed by the cause's message.
        /// </summary>
        private Exception Failure(string format, Exception ex)
        {
            Logger.Instance.Error("RemoteTracingService: " + mMachine, ex);
            return new Exception(string.Format(format, mMachine) + " " + ex.Message, ex);
        }

        private void Report(string status)
        {
            if (UpdateStatus != null)
            {
                UpdateStatus(mMachine, status);
            }
        }

        private static void Progress(BackgroundWorker worker, int percent)
        {
            if (worker != null && worker.WorkerReportsProgress)
            {
                worker.ReportProgress(percent);
            }
        }
    }
}
