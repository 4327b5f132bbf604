/*
 * Drives the FormMain window end to end against real trace captures. The first test records a
 * session with a marker and hands the resulting .etl files to the window through
 * CommandLine.AutoParseEtlFiles. It then checks the decoded marker row, including its process id,
 * name and session. The second test loads a control file through the command-line options and
 * starts and stops capture from the window's own menu items. WaitLoaded pumps window messages
 * until the status bar reports completion, and each test resets the CommandLine singleton's fields
 * in finally so later tests don't inherit them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CDFControl.Properties;
using Xunit;

namespace CDFControl.Tests
{
    public class FormMainTests
    {
        [Fact]
        public void WindowShowsTheDecodedRowsOfTheGivenLogsWithProcessNames()
        {
            string folder = NewFolder();
            // The session name takes twelve hex digits of a new GUID, so sessions from other runs
            // can't clash with it.
            string session = "formmain_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            DecodeTests.Run("-start", "-guids", WriteControlFile(folder), "-path", folder, "-n", session);
            DecodeTests.Run("-cdfmarker", "Form Marker");
            DecodeTests.Run("-stop", "-path", folder, "-n", session);
            // The files are searched recursively because the capture lands in a subfolder of the
            // given path.
            CommandLine.Instance.AutoParseEtlFiles = Directory.GetFiles(folder, "*.etl", SearchOption.AllDirectories).ToList();
            try
            {
                using (FormMain form = new FormMain())
                {
                    form.Show();
                    // The marker was written as "Form Marker" but reads back lower-cased, as the
                    // command line lower-cases its arguments; Single also proves there is exactly
                    // one marker row.
                    DataGridViewRow marker = WaitLoaded(form).Single(r => "form marker".Equals(r.Cells[Constants.DataColumn_Message].Value));
                    // The marker was written by this process, which the process-monitor file holds.
                    Assert.Equal((uint)Process.GetCurrentProcess().Id, marker.Cells[Constants.DataColumn_ProcessID].Value);
                    Assert.StartsWith("mono", (string)marker.Cells[Constants.DataColumn_ProcessName].Value);
                    // A resolved session id shows that the event was matched to a process-monitor
                    // record.
                    Assert.NotEqual(Constants.SessionUnknown, marker.Cells[Constants.DataColumn_SessionID].Value);
                    form.Close();
                }
            }
            finally
            {
                // CommandLine is a singleton, so leaving this set would make later windows load
                // the same files.
                CommandLine.Instance.AutoParseEtlFiles = null;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void StartAndStopFromTheWindowCaptureAndShowTheLog()
        {
            string folder = NewFolder();
            CommandLine.Instance.ParseOption(new[] { "-guids", WriteControlFile(folder), "-path", folder });
            // InitOption applies the parsed options before the window reads them, and
            // AutoSelectedTraceFile then points the window at the control file named by -guids.
            CommandLine.Instance.InitOption();
            CommandLine.Instance.AutoSelectedTraceFile = CommandLine.Instance.GuidPath;
            try
            {
                using (FormMain form = new FormMain())
                {
                    form.Show();
                    Application.DoEvents();
                    // Status item 0 shows the module name from the control file's single line.
                    Assert.Equal("SampleModule", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
                    MenuItem(form, "startToolStripMenuItem").PerformClick();
                    DecodeTests.Run("-cdfmarker", "Window Marker");
                    MenuItem(form, "stopToolStripMenuItem").PerformClick();

                    List<DataGridViewRow> rows = WaitLoaded(form);
                    Assert.Contains(rows, r => "window marker".Equals(r.Cells[Constants.DataColumn_Message].Value));
                    // One start/stop pair creates exactly one capture subfolder.
                    Assert.Single(Directory.GetDirectories(folder));
                    form.Close();
                }
            }
            finally
            {
                CommandLine.Instance.AutoSelectedTraceFile = null;
                // Parsing an empty argument list resets the options set above.
                CommandLine.Instance.ParseOption(new string[0]);
                Directory.Delete(folder, true);
            }
        }

        private static ToolStripItem MenuItem(FormMain form, string name)
        {
            // Only the drop-down items of top-level menus are searched; Single throws when the
            // name matches none or several.
            return form.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                .SelectMany(menu => menu.DropDownItems.Cast<ToolStripItem>()).Single(item => item.Name == name);
        }

        /// <summary>
        /// Pumps the window's messages until its status bar says the trace is loaded; the grid's
        /// rows.
        /// </summary>
        private static List<DataGridViewRow> WaitLoaded(FormMain form)
        {
            DataGridView grid = form.Controls.OfType<DataGridView>().Single();
            ToolStripItem status = form.Controls.OfType<StatusStrip>().Single().Items[1];
            Stopwatch watch = Stopwatch.StartNew();
            // The expected text is rebuilt from the row count on each pass, so it matches only
            // once the status reports completion for the rows actually in the grid.
            while (status.Text != string.Format(Resources.Trace_Process_Complete, grid.Rows.Count))
            {
                // Fails after 60 seconds instead of waiting forever.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "the trace did not load");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return grid.Rows.Cast<DataGridViewRow>().ToList();
        }

        /// <summary>
        /// A new folder with a lower-case path, as the command line lower-cases what it is given.
        /// </summary>
        private static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a new folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "formmaintests-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string WriteControlFile(string folder)
        {
            string ctl = Path.Combine(folder, "p.ctl");
            // A new GUID on each call maps SampleModule to a different GUID every time.
            File.WriteAllText(ctl, Guid.NewGuid() + " SampleModule\n");
            return ctl;
        }
    }
}
