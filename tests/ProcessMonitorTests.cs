/*
 * Checks the process monitor that runs beside a trace, and the reader that maps process ids back
 * to names and session ids. The first test starts CDFWMIQuery, runs a short child process, stops
 * the query and reads the tab-separated ProcessMonitor.txt it wrote. It then loads that file into
 * the SessionParse singleton. The second test writes a hand-made file to show how SessionParse
 * names service hosts, lets a later record for a pid replace an earlier one, and skips lines with
 * too few columns. Record builds those lines with the same column positions the first test reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CDFControl;
using Xunit;

namespace CDFControl.Tests
{
    public class ProcessMonitorTests
    {
        [Fact]
        public void CDFWMIQueryRecordsProcessesThatSessionParseReadsBack()
        {
            string logPath = Path.Combine(Path.GetTempPath(), "processmonitor-" + Guid.NewGuid().ToString("N"));
            string folder = FileUtil.Instance.GetPathName(logPath, true);
            try
            {
                CDFWMIQuery query = new CDFWMIQuery(new ControllerOption { LogPath = logPath });
                query.start();
                Assert.True(query.isRunning);
                // The child exits after two seconds, long enough for the monitor to see it both
                // created and deleted.
                Process child = Process.Start("sleep", "2");
                child.WaitForExit();
                // The process events are polled once a second.
                Thread.Sleep(2500);
                query.stop();
                Assert.False(query.isRunning);

                string[][] records = File.ReadAllLines(Path.Combine(folder, "CaptureInfo", "ProcessMonitor.txt"))
                    .Select(line => line.Split('\t')).ToArray();
                // Every record has 48 tab-separated columns; column 1 holds the record kind and
                // column 30 the process id, as Record also lays them out.
                Assert.All(records, columns => Assert.Equal(48, columns.Length));
                int self = Process.GetCurrentProcess().Id;
                // The test's own process is already alive when the query starts, so it appears as
                // a Snapshot record rather than a Create.
                Assert.Contains(records, c => c[1] == "Snapshot" && c[30] == self.ToString());
                Assert.Contains(records, c => c[1] == "Create" && c[30] == child.Id.ToString());
                Assert.Contains(records, c => c[1] == "Delete" && c[30] == child.Id.ToString());

                SessionParse parse = SessionParse.Instance;
                Assert.True(parse.ReadProcessInfoFile(folder));
                Assert.Equal("sleep", parse.getProcessName(child.Id));
                string stat = File.ReadAllText("/proc/self/stat");
                // In /proc/self/stat the command name sits in parentheses and may hold spaces, so
                // the fields are read after the last ')' and the space after it; the fourth field
                // from there (state, parent pid, group, session) is the session id.
                Assert.Equal(int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[3]), parse.getSidByPid(self));
                // Unknown ids give "Unknown" and -1 rather than throwing.
                Assert.Equal("Unknown", parse.getProcessName(int.MaxValue));
                Assert.Equal(-1, parse.getSidByPid(int.MaxValue));
            }
            finally
            {
                Directory.Delete(logPath, true);
            }
        }

        [Fact]
        public void SessionParseNamesServicesReplacesRecordsAndSkipsOtherColumnCounts()
        {
            string folder = Path.Combine(Path.GetTempPath(), "processmonitor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllLines(Path.Combine(folder, "ProcessMonitor.txt"), new[]
                {
                    Record("Snapshot", "100", "svchost.exe", @"C:\Windows\system32\svchost.exe -k netsvcs", "0", "", 48),
                    Record("Snapshot", "200", "a.exe", "a.exe", "1", "", 48),
                    Record("Delete", "200", "a.exe", "a.exe", "1", "20240101010000.000000+000", 48),
                    Record("Create", "300", "b.exe", "b.exe", "1", "", 48),
                    Record("Create", "300", "b2.exe", "b2.exe", "1", "", 48),
                    Record("Snapshot", "400", "d.exe", "d.exe", "1", "", 46),
                    Record("Snapshot", "500", "c.exe", "c.exe", "2", "", 47),
                });

                SessionParse parse = SessionParse.Instance;
                Assert.True(parse.ReadProcessInfoFile(folder));
                // For a service host, the argument after -k on its command line is added in
                // parentheses to its name.
                Assert.Equal("svchost.exe(netsvcs)", parse.getProcessName(100));
                // Pid 400 is missing because its line has only 46 columns, while 500's line with
                // 47 is still read; 200 and 300 each appear once despite having two records.
                Assert.Equal(new uint[] { 100, 200, 300, 500 }, parse.GetAllProcessor().Select(p => p.ProcessId));
                // The Delete record for 200 replaced its Snapshot and brought its termination date
                // with it.
                Assert.Equal("20240101010000.000000+000", parse.GetAllProcessor()[1].TerminationDate);
                // The second Create for 300 replaced the first, so the caption is b2.exe.
                Assert.Equal("b2.exe", parse.GetAllProcessor()[2].Caption);
                Assert.Equal(1, parse.getSidByPid(200));
                // A skipped line leaves no entry, so 400 resolves like any unknown pid.
                Assert.Equal("Unknown", parse.getProcessName(400));
                Assert.Equal("c.exe", parse.getProcessName(500));
                Assert.Equal(2, parse.getSidByPid(500));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A process-monitor line with the given kind and values in their columns, the rest empty.
        /// </summary>
        private static string Record(string kind, string pid, string caption, string commandLine, string sid, string terminationDate, int columns)
        {
            // Unset columns stay empty, so only the positions below carry values.
            string[] c = Enumerable.Repeat("", columns).ToArray();
            c[0] = "p";
            c[1] = kind;
            c[2] = caption;
            c[3] = commandLine;
            // Column 5 gets the same fixed timestamp in every record.
            c[5] = "20240101000000.000000+000";
            c[30] = pid;
            c[37] = sid;
            c[39] = terminationDate;
            return string.Join("\t", c);
        }
    }
}
