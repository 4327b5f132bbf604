/*
 * Turns process data into ProcessInfo records from two sources: a row of split file columns where
 * each field sits at a fixed index, and a string-keyed dictionary whose missing or null entries
 * fall back to a default. Both paths copy text fields as they are. They send numeric fields
 * through parseValue or parseValue64, which trim the text, map empty input to 0 and let
 * non-numeric or out-of-range input throw. GetModules separately reads the loaded modules of a
 * running process into one delimited string, returning an empty string when that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;

namespace CDFControl
{
    /// <summary>
    /// Dictionary whose indexer does not throw KeyNotFoundException: a missing key and a stored
    /// null both read back as DefaultValue.
    /// </summary>
    public class DictionaryWithDefault<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// Fallback returned by the indexer. Changing it through DefaultValue affects every later
        /// read of an absent or null key.
        /// </summary>
        private TValue _default;

        public TValue DefaultValue
        {
            get
            {
                return this._default;
            }

            set
            {
                this._default = value;
            }
        }

        /// <summary>
        /// Sets the fallback at construction. For example, with a null default,
        /// convertToProcessInfo gets null for absent text keys, and parseValue turns an absent
        /// numeric key into 0.
        /// </summary>
        public DictionaryWithDefault(TValue defaultValue)
            : base()
        {
            this._default = defaultValue;
        }

        /// <summary>
        /// The new modifier hides Dictionary's indexer only when the static type is
        /// DictionaryWithDefault. Code holding the object as Dictionary&lt;TKey, TValue&gt; or
        /// IDictionary uses the base indexer, which still throws on a missing key.
        /// </summary>
        public new TValue this[TKey key]
        {
            get
            {
                TValue result;
                // The object cast lets the null check compile for any TValue. A boxed value type
                // is never null, so for value types only a missing key yields the default.
                if (this.TryGetValue(key, out result) && (object)result != null)
                {
                    return result;
                }

                return this._default;
            }

            set
            {
                // Writes go straight to the base dictionary, so assigning null stores null, and
                // the getter then returns the default for that key.
                base[key] = value;
            }
        }
    }

    /// <summary>
    /// process helper class.
    /// </summary>
    public class ProcessUtil
    {
        /// <summary>
        /// parse file content to process info.
        /// </summary>
        /// <param name="columns">file content</param>
        /// <returns></returns>
        public static ProcessInfo parseFiletoProcessInfo(string[] columns)
        {
            // Indexes 0 and 1 are not read; fields run from column 2 to column 46, with column 47
            // holding Modules only when the row length equals
            // Constants.ProcessFileColumnsWithModules. Any other length gets an empty Modules
            // string. A row with fewer than 47 columns throws IndexOutOfRangeException.
            return new ProcessInfo()
            {
                Caption = columns[2],
                CommandLine = columns[3],
                CreationClassName = columns[4],
                CreationDate = columns[5],
                CSCreationClassName = columns[6],
                CSName = columns[7],
                Description = columns[8],
                ExecutablePath = columns[9],
                ExecutionState = parseValue(columns[10]),
                Handle = columns[11],
                HandleCount = parseValue(columns[12]),
                InstallDate = columns[13],
                KernelModeTime = parseValue64(columns[14]),
                MaximumWorkingSetSize = parseValue(columns[15]),
                MinimumWorkingSetSize = parseValue(columns[16]),
                Name = columns[17],
                OSCreationClassName = columns[18],
                OSName = columns[19],
                OtherOperationCount = parseValue64(columns[20]),
                OtherTransferCount = parseValue64(columns[21]),
                PageFaults = parseValue(columns[22]),
                PageFileUsage = parseValue(columns[23]),
                ParentProcessId = parseValue(columns[24]),
                PeakPageFileUsage = parseValue(columns[25]),
                PeakVirtualSize = parseValue64(columns[26]),
                PeakWorkingSetSize = parseValue(columns[27]),
                Priority = parseValue(columns[28]),
                PrivatePageCount = parseValue64(columns[29]),
                ProcessId = parseValue(columns[30]),
                QuotaNonPagedPoolUsage = parseValue(columns[31]),
                QuotaPagedPoolUsage = parseValue(columns[32]),
                QuotaPeakNonPagedPoolUsage = parseValue(columns[33]),
                QuotaPeakPagedPoolUsage = parseValue(columns[34]),
                ReadOperationCount = parseValue64(columns[35]),
                ReadTransferCount = parseValue64(columns[36]),
                SessionId = parseValue(columns[37]),
                Status = parseValue(columns[38]),
                TerminationDate = columns[39],
                ThreadCount = parseValue(columns[40]),
                UserModeTime = parseValue64(columns[41]),
                VirtualSize = parseValue64(columns[42]),
                WindowsVersion = columns[43],
                WorkingSetSize = parseValue64(columns[44]),
                WriteOperationCount = parseValue64(columns[45]),
                WriteTransferCount = parseValue64(columns[46]),
                Modules = ((columns.Length == Constants.ProcessFileColumnsWithModules) ? columns[47] : string.Empty)
            };
        }

        /// <summary>
        /// convert to process info from dictionary param.
        /// </summary>
        /// <param name="dic">process information</param>
        /// <returns></returns>
        public static ProcessInfo convertToProcessInfo(DictionaryWithDefault<string, object> dic)
        {
            // Each key goes through the DictionaryWithDefault indexer, so a missing key does not
            // throw. The string casts need the value or default to be a string or null, or they
            // throw InvalidCastException. Numeric entries may be any object whose formatted text
            // parses, such as a boxed uint or its digits.
            return new ProcessInfo()
            {
                Caption = (string)dic["Caption"],
                CommandLine = (string)dic["CommandLine"],
                CreationClassName = (string)dic["CreationClassName"],
                CreationDate = (string)dic["CreationDate"],
                CSCreationClassName = (string)dic["CSCreationClassName"],
                CSName = (string)dic["CSName"],
                Description = (string)dic["Description"],
                ExecutablePath = (string)dic["ExecutablePath"],
                ExecutionState = parseValue(dic["ExecutionState"]),
                Handle = (string)dic["Handle"],
                HandleCount = parseValue(dic["HandleCount"]),
                InstallDate = (string)dic["InstallDate"],
                KernelModeTime = parseValue64(dic["KernelModeTime"]),
                MaximumWorkingSetSize = parseValue(dic["MaximumWorkingSetSize"]),
                MinimumWorkingSetSize = parseValue(dic["MinimumWorkingSetSize"]),
                Name = (string)dic["Name"],
                OSCreationClassName = (string)dic["OSCreationClassName"],
                OSName = (string)dic["OSName"],
                OtherOperationCount = parseValue64(dic["OtherOperationCount"]),
                OtherTransferCount = parseValue64(dic["OtherTransferCount"]),
                PageFaults = parseValue(dic["PageFaults"]),
                PageFileUsage = parseValue(dic["PageFileUsage"]),
                ParentProcessId = parseValue(dic["ParentProcessId"]),
                PeakPageFileUsage = parseValue(dic["PeakPageFileUsage"]),
                PeakVirtualSize = parseValue64(dic["PeakVirtualSize"]),
                PeakWorkingSetSize = parseValue(dic["PeakWorkingSetSize"]),
                Priority = parseValue(dic["Priority"]),
                PrivatePageCount = parseValue64(dic["PrivatePageCount"]),
                ProcessId = parseValue(dic["ProcessId"]),
                QuotaNonPagedPoolUsage = parseValue(dic["QuotaNonPagedPoolUsage"]),
                QuotaPagedPoolUsage = parseValue(dic["QuotaPagedPoolUsage"]),
                QuotaPeakNonPagedPoolUsage = parseValue(dic["QuotaPeakNonPagedPoolUsage"]),
                QuotaPeakPagedPoolUsage = parseValue(dic["QuotaPeakPagedPoolUsage"]),
                ReadOperationCount = parseValue64(dic["ReadOperationCount"]),
                ReadTransferCount = parseValue64(dic["ReadTransferCount"]),
                SessionId = parseValue(dic["SessionId"]),
                Status = parseValue(dic["Status"]),
                TerminationDate = (string)dic["TerminationDate"],
                ThreadCount = parseValue(dic["ThreadCount"]),
                UserModeTime = parseValue64(dic["UserModeTime"]),
                VirtualSize = parseValue64(dic["VirtualSize"]),
                WindowsVersion = (string)dic["WindowsVersion"],
                WorkingSetSize = parseValue64(dic["WorkingSetSize"]),
                WriteOperationCount = parseValue64(dic["WriteOperationCount"]),
                WriteTransferCount = parseValue64(dic["WriteTransferCount"]),
                Modules = (string)dic["Modules"]
            };
        }

        /// <summary>
        /// parse string value to uint value.
        /// </summary>
        /// <param name="value">string value</param>
        /// <returns>unint value</returns>
        private static uint parseValue(object value)
        {
            // String.Format with {0} turns null into an empty string and other objects into their
            // ToString text, so null, "" and "   " all reach the 0 result, while "42 " becomes 42.
            var txt = String.Format("{0}", value).Trim();
            if (!string.IsNullOrEmpty(txt))
            {
                // uint.Parse accepts only plain integers in range, so "-1", "1.5" or "4294967296"
                // throw. Nothing catches that here, so one bad field fails the whole record.
                return uint.Parse(txt);
            }

            return 0;
        }

        /// <summary>
        /// parse string value to ulong value.
        /// </summary>
        /// <param name="value">string value</param>
        /// <returns>ulong value</returns>
        private static ulong parseValue64(object value)
        {
            // Same steps as parseValue but with the 64-bit range, so values up to
            // 18446744073709551615 parse and a blank or null value gives 0.
            var txt = String.Format("{0}", value).Trim();
            if (!string.IsNullOrEmpty(txt))
            {
                return ulong.Parse(txt);
            }

            return 0;
        }

        /// <summary>
        /// Get Modules
        /// </summary>
        /// <param name="processId">Process Id</param>
        /// <returns>module information</returns>
        public static string GetModules(uint processId)
        {
            // Failures are caught and give an empty string instead of throwing: a process id that
            // is not running makes GetProcessById throw, and a module list that cannot be read
            // throws when enumerated.
            try
            {
                using Process process = Process.GetProcessById((int)processId);
                // 2048 is only the initial capacity; the builder grows as modules are appended.
                StringBuilder moduleList = new StringBuilder(2048);
                foreach (ProcessModule item in process.Modules)
                {
                    // Each module becomes six fields joined by '*' and closed by '|', as
                    // name*description*company*version*path*size|, so the result ends with a '|'.
                    // A null FileVersionInfo string is written as an empty field.
                    moduleList.AppendFormat("{0}*{1}*{2}*{3}*{4}*{5}|", item.ModuleName, item.FileVersionInfo.FileDescription, item.FileVersionInfo.CompanyName, item.FileVersionInfo.FileVersion, item.FileName, item.ModuleMemorySize);
                }

                // A process with no modules also yields an empty string, the same result as the
                // failure path.
                return moduleList.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
