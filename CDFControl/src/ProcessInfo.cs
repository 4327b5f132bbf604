namespace CDFControl
{
    /// <summary>
    /// One process of a capture, with the Win32_Process properties in the column order of the
    /// process-monitor file.
    /// </summary>
    public struct ProcessInfo
    {
        public string Caption;
        public string CommandLine;
        public string CreationClassName;
        public string CreationDate;
        public string CSCreationClassName;
        public string CSName;
        public string Description;
        public string ExecutablePath;
        public uint ExecutionState;
        public string Handle;
        public uint HandleCount;
        public string InstallDate;
        public ulong KernelModeTime;
        public uint MaximumWorkingSetSize;
        public uint MinimumWorkingSetSize;
        public string Name;
        public string OSCreationClassName;
        public string OSName;
        public ulong OtherOperationCount;
        public ulong OtherTransferCount;
        public uint PageFaults;
        public uint PageFileUsage;
        public uint ParentProcessId;
        public uint PeakPageFileUsage;
        public ulong PeakVirtualSize;
        public uint PeakWorkingSetSize;
        public uint Priority;
        public ulong PrivatePageCount;
        public uint ProcessId;
        public uint QuotaNonPagedPoolUsage;
        public uint QuotaPagedPoolUsage;
        public uint QuotaPeakNonPagedPoolUsage;
        public uint QuotaPeakPagedPoolUsage;
        public ulong ReadOperationCount;
        public ulong ReadTransferCount;
        public uint SessionId;
        public uint Status;
        public string TerminationDate;
        public uint ThreadCount;
        public ulong UserModeTime;
        public ulong VirtualSize;
        public string WindowsVersion;
        public ulong WorkingSetSize;
        public ulong WriteOperationCount;
        public ulong WriteTransferCount;

        /// <summary>
        /// Loaded modules as ProcessUtil.GetModules writes them.
        /// </summary>
        public string Modules;

        /// <summary>
        /// Set once a trace event of this process has been looked up.
        /// </summary>
        public bool isTracingProcess;
    }
}
