/*
 * Holds the application's fixed values: the trace session name and file prefix, the uninstall
 * registry paths, the layout of the tab-separated process log, the header lines expected in
 * ETL-to-CSV output, display texts for process and module properties, data-view column and filter
 * names, and the limits used when parsing ETL files. Every member except tFolder is a const, so
 * its value is compiled into each caller, and changing one means rebuilding all code that reads
 * it. tFolder is the only mutable state here, and every caller shares it through the type.
 */
using System;
using System.Windows.Forms;

namespace CDFControl
{
    //Define constants here for the application
    public class Constants
    {
        /// <summary>
        /// The same word appears in upper case inside RealtimeTraceSessionName, but the two are
        /// separate literals, so renaming one leaves the other unchanged.
        /// </summary>
        public const string ApplicationTitle = "CDFControl";
        /// <summary>
        /// ETW session names are unique on a machine, so every instance that starts a real-time
        /// session under this fixed name refers to the same session.
        /// </summary>
        public const string RealtimeTraceSessionName = "CDFCONTROL_TRACE_SESSION";
        /// <summary>
        /// The trailing underscore is part of the value, so appending a suffix such as 0001 gives
        /// ETWTRACE_0001 with no separator needed.
        /// </summary>
        public const string DefaultTracePrefix = "ETWTRACE_";
        public const string WindowsInstallationRegistry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// On 64-bit Windows the registry lists 32-bit installations under Wow6432Node, so a lookup
        /// that reads both this path and the one above sees both kinds of installed program.
        /// </summary>
        public const string WindowsInstallationRegistryWow = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        #region ProcessFileProperties

        //File header identifies the CreateDelete log as being from CDFControl
        public const string ProcessCreateDeleteHeader = "CreateDelete";
        /// <summary>
        /// These three are distinct exact values, but "Create" is also the start of the header text
        /// "CreateDelete", so a prefix test for Create on an unclassified line would also match the
        /// header.
        /// </summary>
        public const string ProcessSnapshot = "Snapshot";
        public const string ProcessCreation = "Create";
        public const string ProcessDeletion = "Delete";
        /// <summary>
        /// A record written with loaded modules has exactly one more field than one without, 48
        /// against 47, so the count of fields after splitting on the tab separator can tell the two
        /// layouts apart.
        /// </summary>
        public const int ProcessFileColumns = 47;
        public const int ProcessFileColumnsWithModules = 48;

        //Each data record has the following delimiter between value fields
        public const string ProcessFileSeparator = "\t"; //Tab character

        //Remote provider list
        public const string RemoteCtlFile = "CDFControl_RemoteProviderList.ctl";

        //ETL parsing columns
        public const string csvFileHeader = "#,CPU,Time,TID,PID,Module,Src,Line,Function,Level,Class,Message";
        /// <summary>
        /// This has the same twelve comma-separated names as csvFileHeader, except that TID and PID
        /// are spelled out as Thread ID and Process ID, and an exact string comparison against
        /// either header must match spacing and case precisely.
        /// </summary>
        public const string csvFileHeaderAlt = "#,CPU,Time,Thread ID,Process ID,Module,Src,Line,Function,Level,Class,Message";

        //Process Object Model Description catagories used in new trace asking dialog

        public const string PropertyDescriptCategoryModuleInfo = "Module Info";
        /// <summary>
        /// Capitalisation differs between these category names, for example Module Info against
        /// Pool quota usage, and each is used exactly as written.
        /// </summary>
        public const string PropertyDescriptCategoryProcessInfo = "Process Info";
        public const string PropertyDescriptCategoryMisc = "Misc";
        public const string PropertyDescriptCategoryOSInfo = "OS Info";
        public const string PropertyDescriptCategoryPoolUsage = "Pool quota usage";
        public const string PropertyDescriptCategoryWorkingSet = "Working set";
        public const string PropertyDescriptCategoryPageInfo = "Page Info";
        public const string PropertyDescriptCategoryVirtualSizeInfo = "Virtual size info";
        public const string PropertyDescriptCategoryCPUUsage = "CPU usage";
        public const string PropertyDescriptCategoryDiskInfo = "Disk Info";
        public const string PropertyDescriptionModules = "Loaded modules";
        public const string PropertyDescriptionCaption = "Short description of the object";
        public const string PropertyDescriptionCommandLine = "Command line used to start a specific process";
        public const string PropertyDescriptionCreationClassName =
            "Name of the first concrete class in the inheritance chain that is used to create an instance";
        public const string PropertyDescriptionCreationDate = "Date the process begins executing";
        public const string PropertyDescriptionCSCreationClassName = "Creation class name of the scoping computer system";
        public const string PropertyDescriptionCSName = "Name of the scoping computer system";
        public const string PropertyDescriptionDescription = "Description of an object.";
        public const string PropertyDescriptionExecutablePath = "Path to the executable file of the process";
        /// <summary>
        /// This text is identical, word for word, to PropertyDescriptionStatus below.
        /// </summary>
        public const string PropertyDescriptionExecutionState =
            "This property is not implemented and does not get populated for any instance of this class";
        public const string PropertyDescriptionHandle = "Process identifier";
        public const string PropertyDescriptionHandleCount = "Total number of open handles owned by the process.";
        public const string PropertyDescriptionInstallDate = "Date an object is installed";
        /// <summary>
        /// In 100-nanosecond units one second is 10,000,000, so a value of 25,000,000 means 2.5
        /// seconds in kernel mode; UserModeTime uses the same unit.
        /// </summary>
        public const string PropertyDescriptionKernelModeTime = "Time in kernel mode, in 100 nanosecond units";
        public const string PropertyDescriptionMaximumWorkingSetSize = "Maximum working set size of the process";

        public const string PropertyDescriptionMinimumWorkingSetSize =
            "Minimum working set size of the process. ";

        public const string PropertyDescriptionName = "Label for an object";

        public const string PropertyDescriptionOSCreationClassName =
            "Creation class name of the scoping operating system.";

        public const string PropertyDescriptionOSName = "Name of the scoping operating system";

        public const string PropertyDescriptionOtherOperationCount =
            "Number of I/O operations performed that are not read or write operations";

        public const string PropertyDescriptionOtherTransferCount =
            "Amount of data transferred during operations that are not read or write operations";

        public const string PropertyDescriptionPageFaults = "Number of page faults that a process generates";

        public const string PropertyDescriptionPageFileUsage =
            "Amount of page file space that a process is using currently";

        public const string PropertyDescriptionParentProcessId =
            "Unique identifier of the process that creates a process";

        public const string PropertyDescriptionPeakPageFileUsage =
            "Maximum amount of page file space used during the life of a process.";

        public const string PropertyDescriptionPeakVirtualSize = "Maximum virtual address space a process uses at any one time";

        public const string PropertyDescriptionPeakWorkingSetSize =
            "Peak working set size of a process.";

        public const string PropertyDescriptionPriority =
            "Scheduling priority of a process within an operating system.";

        public const string PropertyDescriptionPrivatePageCount =
            "Current number of pages allocated that are only accessible to the process";

        public const string PropertyDescriptionProcessId =
            "Global process identifier that is used to identify a process";

        public const string PropertyDescriptionQuotaNonPagedPoolUsage =
            "Quota amount of nonpaged pool usage for a process";

        public const string PropertyDescriptionQuotaPagedPoolUsage =
            "Quota amount of paged pool usage for a process.";

        public const string PropertyDescriptionQuotaPeakNonPagedPoolUsage =
            "Peak quota amount of nonpaged pool usage for a process";

        public const string PropertyDescriptionQuotaPeakPagedPoolUsage =
            "Peak quota amount of paged pool usage for a process";

        public const string PropertyDescriptionReadOperationCount = "Number of read operations performed.";
        public const string PropertyDescriptionReadTransferCount = "Amount of data read.";
        public const string PropertyDescriptionSessionId = "Unique identifier that an operating system generates when a session is created.";
        public const string PropertyDescriptionStatus =
            "This property is not implemented and does not get populated for any instance of this class";

        public const string PropertyDescriptionTerminationDate =
            "Process was stopped or terminated";

        public const string PropertyDescriptionThreadCount = "Number of active threads in a process";
        public const string PropertyDescriptionUserModeTime = "Time in user mode, in 100 nanosecond units";

        public const string PropertyDescriptionVirtualSize =
            "Current size of the virtual address space that a process is using";

        public const string PropertyDescriptionWindowsVersion = "Version of Windows in which the process is running";

        public const string PropertyDescriptionWorkingSetSize =
            "Amount of memory in bytes that a process needs to execute efficiently";

        public const string PropertyDescriptionWriteOperationCount =
            "Number of write operations performed";

        public const string PropertyDescriptionWriteTransferCount = "Amount of data written.";

        public const string PropertyDescriptModuleName = "Module Name";
        public const string PropertyDescriptFileDescription = "File Description";
        public const string PropertyDescriptCompanyName = "Company Name";
        public const string PropertyDescriptFileVersion = "File Version";
        public const string PropertyDescriptFileName = "File Name";
        public const string PropertyDescriptModuleMemorySize = "Module Memory Size";

            #endregion ProcessFileProperties

        //File refering to Fusion Engineering Search
        public const string FusionSearchUrl = "http://tracesearch.example:7777/search/query/search?q={0}";

        //File refering to Kownlegde Article
        public const string KnowledgeArticle = "http://support.example/article/KB111961";

        //File refering to Podio form
        public const string PodioLink = "https://podio.com/webforms/00000000/0000000";

        /// <summary>
        /// This is a verbatim string even though it contains no backslashes that would need
        /// escaping.
        /// </summary>
        public const string Configuration = @"Configuration";

        #region DataView

        /// <summary>
        /// The CRLF pair after the Accept line is the blank line that ends an HTTP header block, so
        /// any header appended after this string would land in the body instead.
        /// </summary>
        public const string AcceptHeader = "Accept: */*\r\n\r\n";
        /// <summary>
        /// Minus one can mark an unknown session because no Windows session identifier is negative.
        /// </summary>
        public const int SessionUnknown = -1;

        /// <summary>
        /// These fifteen data-view column names do not follow the CSV header names, for example
        /// ThreadID against TID or Thread ID. They also add ProcessName, SessionID and Comment.
        /// Matching CSV columns to these therefore needs an explicit mapping and cannot rely on
        /// comparing names.
        /// </summary>
        public const string DataColumn_Index = "Index";
        public const string DataColumn_CPU = "CPU";
        public const string DataColumn_Time = "Time";
        public const string DataColumn_ThreadID = "ThreadID";
        public const string DataColumn_ProcessID = "ProcessID";
        public const string DataColumn_ProcessName = "ProcessName";
        public const string DataColumn_SessionID = "SessionID";
        public const string DataColumn_ModName = "ModName";
        public const string DataColumn_SourceFile = "SourceFile";
        public const string DataColumn_LineNumber = "LineNumber";
        public const string DataColumn_FunctionName = "FunctionName";
        public const string DataColumn_TraceLevel = "TraceLevel";
        public const string DataColumn_TraceClass = "TraceClass";
        public const string DataColumn_Message = "Message";
        public const string DataColumn_Comment = "Comment";

        /// <summary>
        /// The parentheses are part of these labels for the filter choices that select empty or
        /// non-empty cells.
        /// </summary>
        public const string FilterBlanks = "(Blanks)";
        public const string FilterNonBlanks = "(NonBlanks)";

        #endregion DataView

        #region Parse ETL to CSV

        //UI
        public const string ParseMethodUIParseTrace = "UI Parse Trace";
        /// <summary>
        /// This is one of four labels for the UI parse paths, counting the line above and the two
        /// below; the two command-line labels follow separately.
        /// </summary>
        public const string ParseMethodUIParseTraceToFile = "UI Parse Trace To File";
        public const string ParseMethodUIParseTraceToFileInParallel = "UI Parse Trace To File In Parallel";
        public const string ParseMethodUIParseFolder = "UI Parse Folder";

        //Command line
        public const string ParseMethodCmdParseToFile = "Command Line Parse to File";
        /// <summary>
        /// This text is distinct from every UI label, so the label alone shows whether a parse
        /// started from the command line.
        /// </summary>
        public const string ParseMethodCmdParseToFolder = "Command Line Parse to Folder";

        //ETL parse now is limited by shell at 64.
        public const int Parsing_Max_Support_Etls = 64;

        //Minumum number of ETL files in a set to parse in parallel
        public const uint MIN_FILES_PER_SET = 1;

        //Maximum number of concurrent threads
        public const uint MAX_NUM_THREADS = 4;

        //Multi-Parse max support Etl number
        public const uint Multi_Parsing_Max_Support_Etls = 1000;

        /// <summary>
        /// This is the only settable member: a static field that starts as null and is shared by
        /// every reader in the process, so whatever one caller assigns is what every later reader
        /// sees.
        /// </summary>
        public static string tFolder;
        #endregion Parse ETL to CSV
    }
}
