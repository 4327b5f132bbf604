/*
 * Wraps one ProcessInfo record so a property grid can show it. Each public property reads from and
 * writes to the single private processInfo field, and the System.ComponentModel attributes tell
 * the grid how to group, describe and first select the rows. The wrapper holds no state of its own
 * besides that field, so a value set through a setter is read back by the matching getter from
 * processInfo. The records it shows can be built by ProcessUtil, either from a row of file columns
 * or from a string-keyed dictionary.
 */
using System;

namespace CDFControl
{
    using System.ComponentModel;

    /// <summary>
    /// DefaultProperty makes a PropertyGrid select Name when the object is first shown. The
    /// class-level ReadOnly(true) makes the grid show every property as read-only, so users cannot
    /// edit values there even though each property has a public setter. Code can still call the
    /// setters directly.
    /// </summary>
    [DefaultProperty("Name")]
    [ReadOnly(true)]
    internal class ProcessInfoProperty
    {
        /// <summary>
        /// The single backing record. Every property below forwards to the member of the same name
        /// on it, so what the grid shows is only as current as this value.
        /// </summary>
        private ProcessInfo processInfo;

        /// <summary>
        /// Stores default(ProcessInfo) rather than a filled record. The getters then return
        /// whatever that default value holds, since no other member here replaces the record as a
        /// whole.
        /// </summary>
        public ProcessInfoProperty()
        {
            this.processInfo = default(ProcessInfo);
        }

        /// <summary>
        /// Keeps the given record without any validation. From then on every getter and setter
        /// reads or writes the members of info.
        /// </summary>
        public ProcessInfoProperty(ProcessInfo info)
        {
            this.processInfo = info;
        }

        /// <summary>
        /// Each property carries two attributes: Category groups it under a heading in the grid,
        /// and Description supplies the help text for the selected row. Both strings come from
        /// Constants, so changing a heading or help text means changing the constant rather than
        /// these attributes.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionCaption)]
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

        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionCommandLine)]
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

        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionCreationClassName)]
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
        /// Dates stay as the text they arrived in. parseFiletoProcessInfo copies column 5 and
        /// convertToProcessInfo casts the dictionary entry to string, and neither path parses a
        /// date, so the grid shows the raw string.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionCreationDate)]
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

        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionCSCreationClassName)]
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

        /// <summary>
        /// CSName is a plain string copied from column 7 or the CSName key, with no conversion on
        /// either path.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionCSName)]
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

        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionDescription)]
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

        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionExecutablePath)]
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

        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionInstallDate)]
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

        /// <summary>
        /// Name is the DefaultProperty named on the class, so it is the row selected when the
        /// object is first shown in a grid. Its value comes from column 17 or the Name key.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionName)]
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
        /// Numeric ids are uint because ProcessUtil fills them with parseValue, which turns an
        /// empty or whitespace-only source value into 0. A ParentProcessId of 0 can therefore come
        /// from either a real 0 or a blank input.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionParentProcessId)]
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

        /// <summary>
        /// ProcessId has the same uint type that ProcessUtil.GetModules accepts for its process
        /// lookup. It is filled from column 30 of a file row or from the ProcessId dictionary key.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionProcessId)]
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

        /// <summary>
        /// Like CreationDate and InstallDate, TerminationDate is kept as raw text, here from column
        /// 39.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryProcessInfo), Description(Constants.PropertyDescriptionTerminationDate)]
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
        /// From here the rows fall under the Misc category instead of the process-info heading. The
        /// numeric ones share the same uint width and the same parseValue conversion as the ids
        /// above.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionExecutionState)]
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
        /// Handle is text while HandleCount below is a number. The parsers copy column 11 as a
        /// string but run column 12 through parseValue, so a non-numeric Handle still loads,
        /// whereas a non-numeric HandleCount makes uint.Parse throw before any record exists.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionHandle)]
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

        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionHandleCount)]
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

        /// <summary>
        /// Priority, SessionId, Status and ThreadCount all go through parseValue. A source value
        /// such as " 8 " is trimmed and read as 8, and an empty field becomes 0.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionPriority)]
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

        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionSessionId)]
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

        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionStatus)]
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

        [Category(Constants.PropertyDescriptCategoryMisc), Description(Constants.PropertyDescriptionThreadCount)]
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

        /// <summary>
        /// Operating-system details form their own category. All three are strings copied without
        /// conversion; WindowsVersion comes from column 43, after the numeric columns it sits among
        /// in the file layout.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryOSInfo), Description(Constants.PropertyDescriptionOSCreationClassName)]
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

        [Category(Constants.PropertyDescriptCategoryOSInfo), Description(Constants.PropertyDescriptionOSName)]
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

        [Category(Constants.PropertyDescriptCategoryOSInfo), Description(Constants.PropertyDescriptionWindowsVersion)]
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
        /// The four pool-usage counters are 32-bit. A source value above 4294967295 makes
        /// uint.Parse throw an OverflowException, so ProcessUtil cannot build a record holding such
        /// a value for these rows.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryPoolUsage), Description(Constants.PropertyDescriptionQuotaNonPagedPoolUsage)]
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

        [Category(Constants.PropertyDescriptCategoryPoolUsage), Description(Constants.PropertyDescriptionQuotaPagedPoolUsage)]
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

        [Category(Constants.PropertyDescriptCategoryPoolUsage), Description(Constants.PropertyDescriptionQuotaPeakNonPagedPoolUsage)]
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

        [Category(Constants.PropertyDescriptCategoryPoolUsage), Description(Constants.PropertyDescriptionQuotaPeakPagedPoolUsage)]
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
        /// MaximumWorkingSetSize, MinimumWorkingSetSize and PeakWorkingSetSize are uint and filled
        /// by parseValue. WorkingSetSize, the last row of this group, uses the wider type.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryWorkingSet), Description(Constants.PropertyDescriptionMaximumWorkingSetSize)]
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

        [Category(Constants.PropertyDescriptCategoryWorkingSet), Description(Constants.PropertyDescriptionMinimumWorkingSetSize)]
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

        [Category(Constants.PropertyDescriptCategoryWorkingSet), Description(Constants.PropertyDescriptionPeakWorkingSetSize)]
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
        /// WorkingSetSize is the only working-set row typed ulong, matching the parseValue64 call
        /// that fills it. A value such as 5000000000 fits here but would overflow the uint rows
        /// above.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryWorkingSet), Description(Constants.PropertyDescriptionWorkingSetSize)]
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

        /// <summary>
        /// Page information is grouped here. PageFaults, PageFileUsage and PeakPageFileUsage are
        /// uint from parseValue, and an empty source field shows as 0.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryPageInfo), Description(Constants.PropertyDescriptionPageFaults)]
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

        [Category(Constants.PropertyDescriptCategoryPageInfo), Description(Constants.PropertyDescriptionPageFileUsage)]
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

        [Category(Constants.PropertyDescriptCategoryPageInfo), Description(Constants.PropertyDescriptionPeakPageFileUsage)]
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
        /// PrivatePageCount is the one ulong row in the page group, read with parseValue64, so it
        /// accepts values up to 18446744073709551615.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryPageInfo), Description(Constants.PropertyDescriptionPrivatePageCount)]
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
        /// Both virtual-size rows are ulong and are filled by parseValue64 from columns 26 and 42
        /// or their dictionary keys.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryVirtualSizeInfo), Description(Constants.PropertyDescriptionPeakVirtualSize)]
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

        [Category(Constants.PropertyDescriptCategoryVirtualSizeInfo), Description(Constants.PropertyDescriptionVirtualSize)]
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
        /// Kernel and user mode times are ulong, read with parseValue64. The grid shows the raw
        /// number, since no unit conversion happens on this path.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryCPUUsage), Description(Constants.PropertyDescriptionKernelModeTime)]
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

        [Category(Constants.PropertyDescriptCategoryCPUUsage), Description(Constants.PropertyDescriptionUserModeTime)]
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
        /// The six disk counters come in operation-count and transfer-count pairs for other, read
        /// and write activity. All are ulong from parseValue64, so a blank source field reads as 0,
        /// not as missing.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryDiskInfo), Description(Constants.PropertyDescriptionOtherOperationCount)]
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

        [Category(Constants.PropertyDescriptCategoryDiskInfo), Description(Constants.PropertyDescriptionOtherTransferCount)]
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

        [Category(Constants.PropertyDescriptCategoryDiskInfo), Description(Constants.PropertyDescriptionReadOperationCount)]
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

        [Category(Constants.PropertyDescriptCategoryDiskInfo), Description(Constants.PropertyDescriptionReadTransferCount)]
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

        [Category(Constants.PropertyDescriptCategoryDiskInfo), Description(Constants.PropertyDescriptionWriteOperationCount)]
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

        /// <summary>
        /// Last row of the disk group. The class has no Modules property, so the module text
        /// ProcessUtil stores on ProcessInfo is not shown through this wrapper.
        /// </summary>
        [Category(Constants.PropertyDescriptCategoryDiskInfo), Description(Constants.PropertyDescriptionWriteTransferCount)]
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
