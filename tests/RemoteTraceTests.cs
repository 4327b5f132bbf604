/*
 * Runs remote trace start and stop against localhost and against an unreachable host through
 * TraceSessionTests.Run, which returns whatever the command line threw. Against localhost, start
 * must print its status and leave the realtime session running, and stop must end it and copy the
 * capture into a per-machine subfolder of -path. Against an unknown host, both commands fail with
 * an exception that wraps the share's Win32 error.
 */
using System;
using System.ComponentModel;
using System.IO;
using CDFControl.Properties;
using CDFControl.Trace;
using Xunit;

namespace CDFControl.Tests
{
    public class RemoteTraceTests
    {
        [Fact]
        public void RemoteStartAndStopRunTheTraceOnTheMachineAndCollectItsCapture()
        {
            // The stand-ins take the folder /localhost/admin$ for the admin share of localhost.
            Directory.CreateDirectory("/localhost/admin$");
            string folder = NewFolder();
            StringWriter output = new StringWriter();

            Assert.Null(TraceSessionTests.Run(output, "-start", "-guids", WriteControlFile(folder), "-machine", "localhost"));
            Assert.Contains("localhost: " + Resources.Remote_Trace_Status_Started, output.ToString());
            // The remote start shows up as the realtime session in the local ETW session list.
            Assert.Contains(Constants.RealtimeTraceSessionName, EtwMethods.ListETWSession());

            Assert.Null(TraceSessionTests.Run(output, "-stop", "-machine", "localhost", "-path", folder));
            Assert.Contains("localhost: " + Resources.Remote_Trace_Status_Stopped, output.ToString());
            Assert.DoesNotContain(Constants.RealtimeTraceSessionName, EtwMethods.ListETWSession());
            // The collected logs land under a subfolder named after the machine.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "localhost"), "*.etl", SearchOption.AllDirectories));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AnUnreachableMachineFailsWithTheSharesError()
        {
            string folder = NewFolder();
            string ctl = WriteControlFile(folder);

            Exception start = TraceSessionTests.Run(new StringWriter(), "-start", "-guids", ctl, "-machine", "nosuchhost");
            // The Win32 error is kept as the inner exception, and its system message is appended
            // after the formatted start failure.
            Assert.Equal(53, Assert.IsType<Win32Exception>(start.InnerException).NativeErrorCode);
            Assert.Equal(string.Format(Resources.Remote_Trace_Start_Fail, "nosuchhost") + " " + new Win32Exception(53).Message, start.Message);

            Exception stop = TraceSessionTests.Run(new StringWriter(), "-stop", "-machine", "nosuchhost");
            Assert.Equal(53, Assert.IsType<Win32Exception>(stop.InnerException).NativeErrorCode);
            // For stop only the prefix is checked, unlike the full message checked for start.
            Assert.StartsWith(string.Format(Resources.Remote_Trace_Stop_Fail, "nosuchhost"), stop.Message);
            Directory.Delete(folder, true);
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "remotetrace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string WriteControlFile(string folder)
        {
            string ctl = Path.Combine(folder, "p.ctl");
            // Every remote test uses the same fixed GUID and module, since a single valid
            // control-file line is all they need.
            File.WriteAllText(ctl, "11111111-2222-3333-4444-555555555555 ModuleA\n");
            return ctl;
        }
    }
}
