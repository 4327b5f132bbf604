/*
 * Runs the command line in-process to start, list, mark and stop real ETW sessions, and checks
 * what each command prints, throws and leaves on disk. Run redirects console output into a
 * StringWriter and returns the thrown exception instead of failing. Its overload that takes an
 * Action lets a test run a single step, such as InitOption. ReadMarkers reads a finished .etl back
 * through OpenTrace and ProcessTrace to check the marker text, and the helpers give each test its
 * own folder, session name and control file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CDFControl.Properties;
using CDFControl.Trace;
using Xunit;

namespace CDFControl.Tests
{
    public class TraceSessionTests
    {
        [Fact]
        public void StartMarkerListAndStopWriteTheMarkerIntoTheLog()
        {
            string folder = NewFolder();
            string ctl = WriteControlFile(folder);
            string session = NewSessionName();
            StringWriter output = new StringWriter();

            // -l lists the running sessions, and -cdfmarker writes a marker into them between
            // start and stop.
            Assert.Null(Run(output, "-start", "-guids", ctl, "-path", folder, "-n", session));
            Assert.Null(Run(output, "-l"));
            Assert.Null(Run(output, "-cdfmarker", "Marker Text"));
            Assert.Null(Run(output, "-stop", "-path", folder, "-n", session));
            Assert.Contains(Resources.Trace_Start, output.ToString());
            Assert.Contains(session, output.ToString());
            Assert.Contains(Resources.Trace_Stop, output.ToString());

            StringWriter listed = new StringWriter();
            Assert.Null(Run(listed, "-l"));
            // Once stopped, the session no longer appears in the list.
            Assert.DoesNotContain(session, listed.ToString());

            // The capture goes into a new subfolder of -path that holds the .etl file and a
            // CaptureInfo folder.
            string capture = Directory.GetDirectories(folder)[0];
            string info = File.ReadAllText(Path.Combine(capture, "CaptureInfo", "TraceSessionInfo.txt"));
            Assert.Contains("CDF Capture Start Time", info);
            Assert.Contains("CDF Capture Stop Time", info);
            // The marker reads back lower-cased, as the command line lower-cases what it is given,
            // and it is the only marker in the log.
            Assert.Equal(new[] { "marker text" }, ReadMarkers(Directory.GetFiles(capture, "*.etl")[0]));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartOfARunningSessionAndStopOfAnUnknownOneFail()
        {
            string folder = NewFolder();
            string ctl = WriteControlFile(folder);
            string session = NewSessionName();

            Assert.Null(Run(new StringWriter(), "-start", "-guids", ctl, "-path", folder, "-n", session));
            StringWriter output = new StringWriter();
            Exception running = Run(output, "-start", "-guids", ctl, "-path", folder, "-n", session);
            // Starting a session name that is already running throws a Win32Exception directly,
            // not wrapped, after printing the running-task message.
            Assert.Equal(183, Assert.IsType<Win32Exception>(running).NativeErrorCode);
            Assert.Contains(Resources.Realtime_TaskRunning, output.ToString());

            Assert.Null(Run(new StringWriter(), "-stop", "-path", folder, "-n", session));
            output = new StringWriter();
            Exception unknown = Run(output, "-stop", "-path", folder, "-n", session);
            // Stopping a session that is no longer running throws with its own error code and
            // prints the stop-failure message.
            Assert.Equal(4201, Assert.IsType<Win32Exception>(unknown).NativeErrorCode);
            Assert.Contains(Resources.CommandLine_StopTrace_Fail, output.ToString());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InitOptionAppliesTheModeFlagsLevelAndMaxlogRules()
        {
            CommandLine cl = CommandLine.Instance;
            // The options live in a private field, so reflection reads them; it is the same object
            // across runs, so each step below sees what the earlier ones set.
            ControllerOption option = (ControllerOption)typeof(CommandLine)
                .GetField("mControllerOption", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cl);

            // -flags is hexadecimal; a maximum log size of 0 becomes 50.
            Assert.Null(Run(new StringWriter(), cl.InitOption, "-start", "-mode", "4", "-flags", "10", "-level", "4", "-maxlog", "0"));
            // Mode 4 gives append, "10" read as hex gives 0x10, and level 4 is taken as is.
            Assert.Equal(LogFileModes.EVENT_TRACE_FILE_MODE_APPEND, option.LogFileMode);
            Assert.Equal(0x10u, option.Flags);
            Assert.Equal(4u, option.Level);
            Assert.Equal(50u, option.MaxLogSize);

            // An unsupported mode falls back to circular with a message; "0x" is optional.
            StringWriter output = new StringWriter();
            Assert.Null(Run(output, cl.InitOption, "-start", "-mode", "3", "-flags", "0X1F", "-maxlog", "7"));
            // The unsupported mode is reported by a printed message, not an exception, so Run
            // still returns null.
            Assert.Contains(Resources.CommandLine_Unsupport_Log_File_Mode, output.ToString());
            Assert.Equal(LogFileModes.EVENT_TRACE_FILE_MODE_CIRCULAR, option.LogFileMode);
            Assert.Equal(0x1Fu, option.Flags);
            Assert.Equal(7u, option.MaxLogSize);

            // Values that do not parse, and any value without -start, change nothing.
            Assert.Null(Run(new StringWriter(), cl.InitOption, "-start", "-mode", "x", "-flags", "zz", "-level", "high", "-maxlog", "big"));
            // Without -start the same options are ignored, so the values from the second run
            // remain.
            Assert.Null(Run(new StringWriter(), cl.InitOption, "-mode", "1", "-flags", "1", "-level", "1", "-maxlog", "1"));
            Assert.Equal(LogFileModes.EVENT_TRACE_FILE_MODE_CIRCULAR, option.LogFileMode);
            Assert.Equal(0x1Fu, option.Flags);
            // The level stays 4 because the second run gave no -level.
            Assert.Equal(4u, option.Level);
            Assert.Equal(7u, option.MaxLogSize);
        }

        /// <summary>
        /// Runs the arguments as Program.Main does; returns what Process threw, or null.
        /// </summary>
        internal static Exception Run(StringWriter output, params string[] args)
        {
            return Run(output, () =>
            {
                CommandLine.Instance.InitCdfMarker();
                CommandLine.Instance.InitOption();
                CommandLine.Instance.Process();
            }, args);
        }

        private static Exception Run(StringWriter output, Action action, params string[] args)
        {
            // The current writer is saved so finally can restore it even when the action throws;
            // otherwise later tests would keep writing into this StringWriter.
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                CommandLine.Instance.ParseOption(args);
                action();
                return null;
            }
            catch (Exception ex)
            {
                // Any exception is returned, so callers assert on its type and code.
                return ex;
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// The texts of the marker events in a log, read back with OpenTrace and ProcessTrace.
        /// </summary>
        private static List<string> ReadMarkers(string log)
        {
            List<string> markers = new List<string>();
            // The callback runs inside ProcessTrace for the events of every provider in the log,
            // so it keeps only marker events.
            EtwNativeMethods.EventTraceEventCallback onEvent = (ref EtwNativeMethods.EVENT_TRACE e) =>
            {
                // The data is a 16-bit type id, then the text.
                if (e.Header.Guid == CDFMarkerUtil.TraceGuid)
                {
                    // Adding sizeof(short) to the pointer skips the type id, and the string is
                    // read up to its NUL.
                    markers.Add(Marshal.PtrToStringUni(e.MofData + sizeof(short)));
                }
            };
            EtwNativeMethods.EVENT_TRACE_LOGFILE logfile = new EtwNativeMethods.EVENT_TRACE_LOGFILE();
            logfile.LogFileName = log;
            logfile.EventCallback = onEvent;
            // OpenTrace takes the file name and the callback from the structure and returns a
            // handle for ProcessTrace.
            ulong handle = EtwNativeMethods.OpenTrace(ref logfile);
            Assert.NotEqual(EtwNativeMethods.EtwConstants.INVALID_PROCESSTRACE_HANDLE, handle);
            // ProcessTrace blocks until every event in the file has reached the callback; 0 means
            // it succeeded.
            Assert.Equal(0u, EtwNativeMethods.ProcessTrace(new[] { handle }, 1, IntPtr.Zero, IntPtr.Zero));
            EtwNativeMethods.CloseTrace(handle);
            // The delegate reaches native code through the structure, so it must stay alive until
            // the trace is closed, or the collector could reclaim it while callbacks still use it.
            GC.KeepAlive(onEvent);
            return markers;
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tracesession-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string NewSessionName()
        {
            // Twelve hex digits of a new GUID keep session names unique across runs.
            return "test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static string WriteControlFile(string folder)
        {
            string ctl = Path.Combine(folder, "p.ctl");
            // Every test here uses the same fixed GUID and module, since a single valid
            // control-file line is all they need.
            File.WriteAllText(ctl, "11111111-2222-3333-4444-555555555555 ModuleA\n");
            return ctl;
        }
    }
}
