// Stand-in for WMI's Win32_Process class on hosts other than Windows: builds Win32_Process objects
// from /proc, and its Create method starts a process here (a .exe through mono).
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
    /// <summary>
    /// Reads the running processes from /proc as Win32_Process objects.
    /// </summary>
    internal static class Win32Process
    {
        public const string ClassName = "Win32_Process";

        /// <summary>
        /// The Win32_Process properties, in WMI's order; those /proc does not give stay null.
        /// </summary>
        private static readonly string[] PropertyNames =
        {
            "Caption", "CommandLine", "CreationClassName", "CreationDate", "CSCreationClassName", "CSName",
            "Description", "ExecutablePath", "ExecutionState", "Handle", "HandleCount", "InstallDate",
            "KernelModeTime", "MaximumWorkingSetSize", "MinimumWorkingSetSize", "Name", "OSCreationClassName",
            "OSName", "OtherOperationCount", "OtherTransferCount", "PageFaults", "PageFileUsage",
            "ParentProcessId", "PeakPageFileUsage", "PeakVirtualSize", "PeakWorkingSetSize", "Priority",
            "PrivatePageCount", "ProcessId", "QuotaNonPagedPoolUsage", "QuotaPagedPoolUsage",
            "QuotaPeakNonPagedPoolUsage", "QuotaPeakPagedPoolUsage", "ReadOperationCount", "ReadTransferCount",
            "SessionId", "Status", "TerminationDate", "ThreadCount", "UserModeTime", "VirtualSize",
            "WindowsVersion", "WorkingSetSize", "WriteOperationCount", "WriteTransferCount"
        };

        private const int _SC_CLK_TCK = 2;

        [DllImport("libc")]
        private static extern long sysconf(int name);

        [DllImport("libc")]
        private static extern long readlink(string path, byte[] buffer, ulong size);

        /// <summary>
        /// Clock ticks per second of the times in /proc/[pid]/stat.
        /// </summary>
        private static readonly long ClockTicks = sysconf(_SC_CLK_TCK);

        /// <summary>
        /// Boot time (the "btime" line of /proc/stat), which process start times count from.
        /// </summary>
        private static readonly DateTime BootTime = ReadBootTime();

        /// <summary>
        /// Every running process.
        /// </summary>
        public static List<ManagementBaseObject> GetAll()
        {
            List<ManagementBaseObject> processes = new List<ManagementBaseObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(dir), out pid))
                {
                    ManagementBaseObject process = Read(pid);
                    if (process != null)
                    {
                        processes.Add(process);
                    }
                }
            }
            return processes;
        }

        /// <summary>
        /// The process with this id, or null when it is not running.
        /// </summary>
        public static ManagementBaseObject Read(int pid)
        {
            string dir = "/proc/" + pid + "/";
            string stat;
            try
            {
                stat = File.ReadAllText(dir + "stat");
            }
            catch (Exception)
            {
                return null;
            }

            // "pid (comm) state ppid ...": comm may hold spaces and parentheses, so the fields
            // start after the last ')'; f[0] is field 3 (state) of proc(5).
            int close = stat.LastIndexOf(')');
            string comm = stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1);
            string[] f = stat.Substring(close + 2).Split(' ');
            ulong minflt = ulong.Parse(f[7]);
            ulong majflt = ulong.Parse(f[9]);
            ulong utime = ulong.Parse(f[11]);
            ulong stime = ulong.Parse(f[12]);
            long nice = long.Parse(f[16]);
            ulong startTime = ulong.Parse(f[19]);

            string exe = ReadLink(dir + "exe");
            string name = exe != null ? Path.GetFileName(exe) : comm;
            string commandLine = ReadText(dir + "cmdline");
            if (commandLine != null)
            {
                commandLine = commandLine.TrimEnd('\0').Replace('\0', ' ');
                if (commandLine.Length == 0)
                {
                    commandLine = null;
                }
            }
            Dictionary<string, string> status = ReadKeyValues(dir + "status");
            Dictionary<string, string> io = ReadKeyValues(dir + "io");
            int handles = -1;
            try
            {
                handles = Directory.GetFileSystemEntries(dir + "fd").Length;
            }
            catch (Exception)
            {
            }

            Dictionary<string, object> values = new Dictionary<string, object>();
            values["Caption"] = name;
            values["CommandLine"] = commandLine;
            values["CreationClassName"] = ClassName;
            values["CreationDate"] = ToDmtfDateTime(BootTime.AddTicks((long)startTime * TimeSpan.TicksPerSecond / ClockTicks));
            values["CSCreationClassName"] = "Win32_ComputerSystem";
            values["CSName"] = Environment.MachineName;
            values["Description"] = name;
            values["ExecutablePath"] = exe;
            values["Handle"] = pid.ToString(CultureInfo.InvariantCulture);
            values["HandleCount"] = handles >= 0 ? (object)(uint)handles : null;
            // 100-nanosecond units, as WMI gives them.
            values["KernelModeTime"] = stime * (ulong)(TimeSpan.TicksPerSecond / ClockTicks);
            values["Name"] = name;
            values["OSCreationClassName"] = "Win32_OperatingSystem";
            values["PageFaults"] = unchecked((uint)(minflt + majflt));
            values["ParentProcessId"] = uint.Parse(f[1]);
            values["PeakVirtualSize"] = Kilobytes(status, "VmPeak") * 1024;
            // WMI gives this one in kilobytes.
            values["PeakWorkingSetSize"] = (uint?)Kilobytes(status, "VmHWM");
            // WMI's base priority grows with importance: nice -20 gives 40, nice 19 gives 1.
            values["Priority"] = (uint)(20 - nice);
            values["ProcessId"] = (uint)pid;
            values["ReadOperationCount"] = Number(io, "syscr");
            values["ReadTransferCount"] = Number(io, "rchar");
            values["SessionId"] = uint.Parse(f[3]);
            values["ThreadCount"] = uint.Parse(f[17]);
            values["UserModeTime"] = utime * (ulong)(TimeSpan.TicksPerSecond / ClockTicks);
            values["VirtualSize"] = ulong.Parse(f[20]);
            values["WorkingSetSize"] = ulong.Parse(f[21]) * (ulong)Environment.SystemPageSize;
            values["WriteOperationCount"] = Number(io, "syscw");
            values["WriteTransferCount"] = Number(io, "wchar");

            ManagementBaseObject process = new ManagementBaseObject(ClassName);
            foreach (string property in PropertyNames)
            {
                object value;
                values.TryGetValue(property, out value);
                process.Properties.Add(property, value);
            }
            return process;
        }

        /// <summary>
        /// Win32_Process.Create: starts a Windows command line (split by Windows' quoting rules; a
        /// .exe runs through mono, backslashes in its path becoming slashes) with this process's
        /// environment, without waiting for it. Returns 0 and the process id, or 9 (path not found)
        /// when the program cannot be started.
        /// </summary>
        public static uint Create(string commandLine, string currentDirectory, out uint processId)
        {
            List<string> args = SplitCommandLine(commandLine);
            string program = args[0].Replace('\\', '/');
            args.RemoveAt(0);
            if (program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                args.Insert(0, program);
                program = "mono";
            }
            // Mono's Process splits Arguments like a shell: each argument goes in double quotes,
            // with \, ", $ and ` escaped.
            StringBuilder arguments = new StringBuilder();
            foreach (string arg in args)
            {
                arguments.Append(" \"");
                foreach (char c in arg)
                {
                    if (c == '\\' || c == '"' || c == '$' || c == '`')
                    {
                        arguments.Append('\\');
                    }
                    arguments.Append(c);
                }
                arguments.Append('"');
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments.ToString());
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = currentDirectory ?? "";
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    processId = (uint)process.Id;
                }
                return 0;
            }
            catch (Win32Exception)
            {
                processId = 0;
                return 9;
            }
        }

        /// <summary>
        /// The arguments of a command line by Windows' rules: blanks separate arguments outside
        /// double quotes; 2n backslashes before a quote give n and the quote opens or closes, 2n+1
        /// give n and a literal quote; "" inside quotes is a literal quote; other backslashes stay.
        /// </summary>
        private static List<string> SplitCommandLine(string commandLine)
        {
            List<string> args = new List<string>();
            StringBuilder arg = null;
            bool quoted = false;
            int i = 0;
            while (i < commandLine.Length)
            {
                char c = commandLine[i];
                if (!quoted && (c == ' ' || c == '\t'))
                {
                    if (arg != null)
                    {
                        args.Add(arg.ToString());
                        arg = null;
                    }
                    i++;
                    continue;
                }
                arg = arg ?? new StringBuilder();
                if (c == '\\')
                {
                    int n = 0;
                    while (i < commandLine.Length && commandLine[i] == '\\')
                    {
                        n++;
                        i++;
                    }
                    bool beforeQuote = i < commandLine.Length && commandLine[i] == '"';
                    arg.Append('\\', beforeQuote ? n / 2 : n);
                    if (beforeQuote && n % 2 == 1)
                    {
                        arg.Append('"');
                        i++;
                    }
                }
                else if (c == '"' && quoted && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    arg.Append('"');
                    i += 2;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    i++;
                }
                else
                {
                    arg.Append(c);
                    i++;
                }
            }
            if (arg != null)
            {
                args.Add(arg.ToString());
            }
            return args;
        }

        /// <summary>
        /// WMI's datetime text, yyyyMMddHHmmss.ffffff then the offset from UTC in minutes (+UUU),
        /// in local time.
        /// </summary>
        private static string ToDmtfDateTime(DateTime utc)
        {
            DateTime local = utc.ToLocalTime();
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
                + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }

        private static DateTime ReadBootTime()
        {
            foreach (string line in File.ReadAllLines("/proc/stat"))
            {
                if (line.StartsWith("btime "))
                {
                    return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(line.Substring(6)));
                }
            }
            throw new InvalidOperationException("/proc/stat has no btime line");
        }

        /// <summary>
        /// The file's text, or null when it cannot be read (the process ended, or access is denied).
        /// </summary>
        private static string ReadText(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The target of a symbolic link, or null when it cannot be read.
        /// </summary>
        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            long length = readlink(path, buffer, (ulong)buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }

        /// <summary>
        /// The "key: value" lines of a /proc file; empty when it cannot be read.
        /// </summary>
        private static Dictionary<string, string> ReadKeyValues(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string text = ReadText(path);
            if (text != null)
            {
                foreach (string line in text.Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        values[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                    }
                }
            }
            return values;
        }

        private static ulong? Number(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? ulong.Parse(value) : (ulong?)null;
        }

        /// <summary>
        /// A "NNN kB" value of /proc/[pid]/status in kilobytes.
        /// </summary>
        private static ulong? Kilobytes(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? ulong.Parse(value.Split(' ')[0]) : (ulong?)null;
        }
    }
}
