using System;

namespace CDFControl
{
    using System.ComponentModel;

    /// <summary>
    /// Read-only wrapper that shows one ProcessInfo in a property grid. The class-level
    /// ReadOnly(true) makes the grid show every property as read-only, even though each property
    /// has a setter. DefaultProperty("Name") makes Name the property selected when the grid opens.
    /// The Category strings decide the grouping in the grid, so properties with the same string are
    /// listed together.
    /// </summary>
    [DefaultProperty("Name")]
    [ReadOnly(true)]
    internal class ProcessInfoProperty
    {
        /// <summary>
        /// Every property below reads and writes this one field and adds no logic of its own.
        /// </summary>
        private ProcessInfo processInfo;

        /// <summary>
        /// Leaves the field at default(ProcessInfo), so the getters return whatever that default
        /// holds until a record is passed in.
        /// </summary>
        public ProcessInfoProperty()
        {
            this.processInfo = default(ProcessInfo);
        }

        /// <summary>
        /// The grid shows the given record exactly as it was built. No field is checked or
        /// converted here.
        /// </summary>
        public ProcessInfoProperty(ProcessInfo info)
        {
            this.processInfo = info;
        }

        /// <summary>
        /// Each Description text is shown in the grid's help pane when its property is selected. It
        /// does not affect the value.
        /// </summary>
        [Category("Process Info"), Description("Short description of the object")]
        public string Caption
        {
            get
            {
                return this.processInfo.Caption;
            }

            set
            {
                this.processInfo.Caption = value;
            }
        }

        [Category("Process Info"), Description("Command line used to start a specific process")]
        public string CommandLine
        {
            get
            {
                return this.processInfo.CommandLine;
            }

            set
            {
                this.processInfo.CommandLine = value;
            }
        }

        [Category("Process Info"), Description("Name of the first concrete class in the inheritance chain that is used to create an instance")]
        public string CreationClassName
        {
            get
            {
                return this.processInfo.CreationClassName;
            }

            set
            {
                this.processInfo.CreationClassName = value;
            }
        }

        /// <summary>
        /// Dates are kept as the text found in the source record and are never parsed, so any
        /// format the source used is shown unchanged.
        /// </summary>
        [Category("Process Info"), Description("Date the process begins executing")]
        public string CreationDate
        {
            get
            {
                return this.processInfo.CreationDate;
            }

            set
            {
                this.processInfo.CreationDate = value;
            }
        }

        [Category("Process Info"), Description("Creation class name of the scoping computer system")]
        public string CSCreationClassName
        {
            get
            {
                return this.processInfo.CSCreationClassName;
            }

            set
            {
                this.processInfo.CSCreationClassName = value;
            }
        }

        [Category("Process Info"), Description("Name of the scoping computer system")]
        public string CSName
        {
            get
            {
                return this.processInfo.CSName;
            }

            set
            {
                this.processInfo.CSName = value;
            }
        }

        [Category("Process Info"), Description("Description of an object.")]
        public string Description
        {
            get
            {
                return this.processInfo.Description;
            }

            set
            {
                this.processInfo.Description = value;
            }
        }

        [Category("Process Info"), Description("Path to the executable file of the process")]
        public string ExecutablePath
        {
            get
            {
                return this.processInfo.ExecutablePath;
            }

            set
            {
                this.processInfo.ExecutablePath = value;
            }
        }

        [Category("Process Info"), Description("Date an object is installed")]
        public string InstallDate
        {
            get
            {
                return this.processInfo.InstallDate;
            }

            set
            {
                this.processInfo.InstallDate = value;
            }
        }

        [Category("Process Info"), Description("Label for an object")]
        public string Name
        {
            get
            {
                return this.processInfo.Name;
            }

            set
            {
                this.processInfo.Name = value;
            }
        }

        /// <summary>
        /// Numeric properties mirror the type of the matching ProcessInfo field. ProcessUtil fills
        /// uint fields with parseValue and ulong fields with parseValue64, so changing a type here
        /// also means changing the parser used there.
        /// </summary>
        [Category("Process Info"), Description("Unique identifier of the process that creates a process")]
        public uint ParentProcessId
        {
            get
            {
                return this.processInfo.ParentProcessId;
            }

            set
            {
                this.processInfo.ParentProcessId = value;
            }
        }

        [Category("Process Info"), Description("Global process identifier that is used to identify a process")]
        public uint ProcessId
        {
            get
            {
                return this.processInfo.ProcessId;
            }

            set
            {
                this.processInfo.ProcessId = value;
            }
        }

        [Category("Process Info"), Description("Process was stopped or terminated")]
        public string TerminationDate
        {
            get
            {
                return this.processInfo.TerminationDate;
            }

            set
            {
                this.processInfo.TerminationDate = value;
            }
        }

        /// <summary>
        /// Whatever the source held is shown here. Empty source text becomes 0 through parseValue.
        /// </summary>
        [Category("Misc"), Description("This property is not implemented and does not get populated for any instance of this class")]
        public uint ExecutionState
        {
            get
            {
                return this.processInfo.ExecutionState;
            }

            set
            {
                this.processInfo.ExecutionState = value;
            }
        }

        /// <summary>
        /// Unlike ProcessId, this is copied as text and never parsed, so a non-numeric value is
        /// shown as-is.
        /// </summary>
        [Category("Misc"), Description("Process identifier")]
        public string Handle
        {
            get
            {
                return this.processInfo.Handle;
            }

            set
            {
                this.processInfo.Handle = value;
            }
        }

        [Category("Misc"), Description("Total number of open handles owned by the process.")]
        public uint HandleCount
        {
            get
            {
                return this.processInfo.HandleCount;
            }

            set
            {
                this.processInfo.HandleCount = value;
            }
        }

        [Category("Misc"), Description("Scheduling priority of a process within an operating system.")]
        public uint Priority
        {
            get
            {
                return this.processInfo.Priority;
            }

            set
            {
                this.processInfo.Priority = value;
            }
        }

        [Category("Misc"), Description("Unique identifier that an operating system generates when a session is created.")]
        public uint SessionId
        {
            get
            {
                return this.processInfo.SessionId;
            }

            set
            {
                this.processInfo.SessionId = value;
            }
        }

        /// <summary>
        /// Empty source text also becomes 0 here, the same as ExecutionState.
        /// </summary>
        [Category("Misc"), Description("This property is not implemented and does not get populated for any instance of this class")]
        public uint Status
        {
            get
            {
                return this.processInfo.Status;
            }

            set
            {
                this.processInfo.Status = value;
            }
        }

        [Category("Misc"), Description("Number of active threads in a process")]
        public uint ThreadCount
        {
            get
            {
                return this.processInfo.ThreadCount;
            }

            set
            {
                this.processInfo.ThreadCount = value;
            }
        }

        [Category("OS Info"), Description("Creation class name of the scoping operating system.")]
        public string OSCreationClassName
        {
            get
            {
                return this.processInfo.OSCreationClassName;
            }

            set
            {
                this.processInfo.OSCreationClassName = value;
            }
        }

        [Category("OS Info"), Description("Name of the scoping operating system")]
        public string OSName
        {
            get
            {
                return this.processInfo.OSName;
            }

            set
            {
                this.processInfo.OSName = value;
            }
        }

        [Category("OS Info"), Description("Version of Windows in which the process is running")]
        public string WindowsVersion
        {
            get
            {
                return this.processInfo.WindowsVersion;
            }

            set
            {
                this.processInfo.WindowsVersion = value;
            }
        }

        /// <summary>
        /// The four quota values are uint, so a source value above uint.MaxValue makes parseValue
        /// throw while the record is being built. It never reaches this property.
        /// </summary>
        [Category("Pool quota usage"), Description("Quota amount of nonpaged pool usage for a process")]
        public uint QuotaNonPagedPoolUsage
        {
            get
            {
                return this.processInfo.QuotaNonPagedPoolUsage;
            }

            set
            {
                this.processInfo.QuotaNonPagedPoolUsage = value;
            }
        }

        [Category("Pool quota usage"), Description("Quota amount of paged pool usage for a process.")]
        public uint QuotaPagedPoolUsage
        {
            get
            {
                return this.processInfo.QuotaPagedPoolUsage;
            }

            set
            {
                this.processInfo.QuotaPagedPoolUsage = value;
            }
        }

        [Category("Pool quota usage"), Description("Peak quota amount of nonpaged pool usage for a process")]
        public uint QuotaPeakNonPagedPoolUsage
        {
            get
            {
                return this.processInfo.QuotaPeakNonPagedPoolUsage;
            }

            set
            {
                this.processInfo.QuotaPeakNonPagedPoolUsage = value;
            }
        }

        [Category("Pool quota usage"), Description("Peak quota amount of paged pool usage for a process")]
        public uint QuotaPeakPagedPoolUsage
        {
            get
            {
                return this.processInfo.QuotaPeakPagedPoolUsage;
            }

            set
            {
                this.processInfo.QuotaPeakPagedPoolUsage = value;
            }
        }

        /// <summary>
        /// Three working-set values are uint, but WorkingSetSize is ulong. The difference has to
        /// stay in step with parseValue versus parseValue64 in ProcessUtil.
        /// </summary>
        [Category("Working set"), Description("Maximum working set size of the process")]
        public uint MaximumWorkingSetSize
        {
            get
            {
                return this.processInfo.MaximumWorkingSetSize;
            }

            set
            {
                this.processInfo.MaximumWorkingSetSize = value;
            }
        }

        [Category("Working set"), Description("Minimum working set size of the process. ")]
        public uint MinimumWorkingSetSize
        {
            get
            {
                return this.processInfo.MinimumWorkingSetSize;
            }

            set
            {
                this.processInfo.MinimumWorkingSetSize = value;
            }
        }

        [Category("Working set"), Description("Peak working set size of a process.")]
        public uint PeakWorkingSetSize
        {
            get
            {
                return this.processInfo.PeakWorkingSetSize;
            }

            set
            {
                this.processInfo.PeakWorkingSetSize = value;
            }
        }

        /// <summary>
        /// This is ulong, the one working-set value that accepts counts above uint.MaxValue, for
        /// example 5,000,000,000.
        /// </summary>
        [Category("Working set"), Description("Amount of memory in bytes that a process needs to execute efficiently")]
        public ulong WorkingSetSize
        {
            get
            {
                return this.processInfo.WorkingSetSize;
            }

            set
            {
                this.processInfo.WorkingSetSize = value;
            }
        }

        [Category("Page Info"), Description("Number of page faults that a process generates")]
        public uint PageFaults
        {
            get
            {
                return this.processInfo.PageFaults;
            }

            set
            {
                this.processInfo.PageFaults = value;
            }
        }

        [Category("Page Info"), Description("Amount of page file space that a process is using currently")]
        public uint PageFileUsage
        {
            get
            {
                return this.processInfo.PageFileUsage;
            }

            set
            {
                this.processInfo.PageFileUsage = value;
            }
        }

        [Category("Page Info"), Description("Maximum amount of page file space used during the life of a process.")]
        public uint PeakPageFileUsage
        {
            get
            {
                return this.processInfo.PeakPageFileUsage;
            }

            set
            {
                this.processInfo.PeakPageFileUsage = value;
            }
        }

        /// <summary>
        /// ulong, filled through parseValue64.
        /// </summary>
        [Category("Page Info"), Description("Current number of pages allocated that are only accessible to the process")]
        public ulong PrivatePageCount
        {
            get
            {
                return this.processInfo.PrivatePageCount;
            }

            set
            {
                this.processInfo.PrivatePageCount = value;
            }
        }

        /// <summary>
        /// Both virtual size values are ulong, filled through parseValue64.
        /// </summary>
        [Category("Virtual size info"), Description("Maximum virtual address space a process uses at any one time")]
        public ulong PeakVirtualSize
        {
            get
            {
                return this.processInfo.PeakVirtualSize;
            }

            set
            {
                this.processInfo.PeakVirtualSize = value;
            }
        }

        [Category("Virtual size info"), Description("Current size of the virtual address space that a process is using")]
        public ulong VirtualSize
        {
            get
            {
                return this.processInfo.VirtualSize;
            }

            set
            {
                this.processInfo.VirtualSize = value;
            }
        }

        /// <summary>
        /// The raw count is shown without conversion. For example, 10,000,000 units of 100
        /// nanoseconds make 1 second.
        /// </summary>
        [Category("CPU usage"), Description("Time in kernel mode, in 100 nanosecond units")]
        public ulong KernelModeTime
        {
            get
            {
                return this.processInfo.KernelModeTime;
            }

            set
            {
                this.processInfo.KernelModeTime = value;
            }
        }

        /// <summary>
        /// Same units as KernelModeTime, so 25,000,000 shows as the raw number for 2.5 seconds.
        /// </summary>
        [Category("CPU usage"), Description("Time in user mode, in 100 nanosecond units")]
        public ulong UserModeTime
        {
            get
            {
                return this.processInfo.UserModeTime;
            }

            set
            {
                this.processInfo.UserModeTime = value;
            }
        }

        /// <summary>
        /// All six disk counters are ulong and filled through parseValue64. Empty text shows as 0.
        /// </summary>
        [Category("Disk Info"), Description("Number of I/O operations performed that are not read or write operations")]
        public ulong OtherOperationCount
        {
            get
            {
                return this.processInfo.OtherOperationCount;
            }

            set
            {
                this.processInfo.OtherOperationCount = value;
            }
        }

        [Category("Disk Info"), Description("Amount of data transferred during operations that are not read or write operations")]
        public ulong OtherTransferCount
        {
            get
            {
                return this.processInfo.OtherTransferCount;
            }

            set
            {
                this.processInfo.OtherTransferCount = value;
            }
        }

        [Category("Disk Info"), Description("Number of read operations performed.")]
        public ulong ReadOperationCount
        {
            get
            {
                return this.processInfo.ReadOperationCount;
            }

            set
            {
                this.processInfo.ReadOperationCount = value;
            }
        }

        [Category("Disk Info"), Description("Amount of data read.")]
        public ulong ReadTransferCount
        {
            get
            {
                return this.processInfo.ReadTransferCount;
            }

            set
            {
                this.processInfo.ReadTransferCount = value;
            }
        }

        [Category("Disk Info"), Description("Number of write operations performed")]
        public ulong WriteOperationCount
        {
            get
            {
                return this.processInfo.WriteOperationCount;
            }

            set
            {
                this.processInfo.WriteOperationCount = value;
            }
        }

        [Category("Disk Info"), Description("Amount of data written.")]
        public ulong WriteTransferCount
        {
            get
            {
                return this.processInfo.WriteTransferCount;
            }

            set
            {
                this.processInfo.WriteTransferCount = value;
            }
        }
    }
}
