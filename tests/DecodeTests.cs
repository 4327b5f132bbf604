/*
 * Decoding tests against one real ETW capture. DecodeCapture starts a session through the command
 * line, registers a new provider GUID, writes events with TraceEvent, adds a marker and stops the
 * session, which leaves one .etl in a temporary folder; xUnit builds it once as a class fixture
 * and deletes the folder at the end. Each test copies or reads that file and checks the CSV
 * written by -decode, -folder or Etl2CsvConsumer. Run calls ParseOption, InitCdfMarker, InitOption
 * and Process in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CDFControl.Properties;
using CDFControl.Trace;
using Xunit;

namespace CDFControl.Tests
{
    /// <summary>
    /// One capture for all decoding tests: a marker and three events of a sample provider whose
    /// .tmf lies in a folder (GUID new each run, so no TMF cache holds it), and one event of a GUID
    /// without a TMF.
    /// </summary>
    public unsafe class DecodeCapture : IDisposable
    {
        public readonly Guid Sample = Guid.NewGuid();
        public readonly Guid Unknown = Guid.NewGuid();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "decodetests-" + Guid.NewGuid().ToString("N"));
        public readonly string Tmf;
        public readonly string Etl;

        public DecodeCapture()
        {
            Tmf = Directory.CreateDirectory(Path.Combine(Folder, "tmf")).FullName;
            // Message types 10 and 11 must match the Type that Write sends below, and each
            // format's argument order must match the bytes in its payload.
            File.WriteAllText(Path.Combine(Tmf, Sample + ".tmf"),
                Sample + " SampleModule // SRC=session.c MJ= MN=\r\n" +
                "#typev session_c120 10 \"%0Opened session %10!s! for user %11!S! in %12!d! ms\" //   LEVEL=TRACE_LEVEL_INFORMATION FLAGS=Information FUNC=OpenSession\r\n" +
                "{\r\nname, ItemString -- 10\r\nuser, ItemWString -- 11\r\nelapsed, ItemLong -- 12\r\n}\r\n" +
                "#typev session_c188 11 \"%0Close failed, status 0x%10!08x! after %11!I64d! \"tries\"\" //   LEVEL=TRACE_LEVEL_ERROR FLAGS=Error FUNC=CloseSession\r\n" +
                "{\r\nstatus, ItemULong -- 10\r\ntries, ItemLongLong -- 11\r\n}\r\n");
            string ctl = Path.Combine(Folder, "p.ctl");
            // The control file lists the sample GUID so that -start -guids enables it in the new
            // session.
            File.WriteAllText(ctl, Sample + " SampleModule\n");
            // A new session name on every run keeps this session apart from any other one still
            // running.
            string session = "decode_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            DecodeTests.Run("-start", "-guids", ctl, "-path", Folder, "-n", session);

            ulong logger = 0;
            // On the enable call, the logger handle is taken from the header's HistoricalContext;
            // the session already enables this GUID, so the call comes while RegisterTraceGuids
            // runs and sets logger before the first Write.
            EtwNativeMethods.EtwTraceCallback callback = (code, context, size, buffer) =>
            {
                logger = code == EtwNativeMethods.EtwConstants.WMI_ENABLE_EVENTS ? ((EventTraceHeader*)buffer)->HistoricalContext : 0;
                return 0;
            };
            Guid sample = Sample;
            EtwNativeMethods.TraceGuidRegistration registration = new EtwNativeMethods.TraceGuidRegistration { Guid = &sample };
            Assert.Equal(0u, EtwNativeMethods.RegisterTraceGuids(callback, null, ref sample, 1, ref registration, null, null, out ulong handle));
            // Payload: ANSI s1, UTF-16 Ann, then the int 42, giving "Opened session s1 for user
            // Ann in 42 ms".
            Write(logger, Sample, 10, Encoding.ASCII.GetBytes("s1\0").Concat(Encoding.Unicode.GetBytes("Ann\0")).Concat(BitConverter.GetBytes(42)).ToArray());
            // Payload: the uint 0xBEEF and the long -3, giving "status 0x0000beef after -3".
            Write(logger, Sample, 11, BitConverter.GetBytes(0xBEEFu).Concat(BitConverter.GetBytes(-3L)).ToArray());
            // The Unknown GUID has no TMF, so this one-byte event decodes to the unknown-format
            // row.
            Write(logger, Unknown, 1, new byte[1]);
            EtwNativeMethods.UnregisterTraceGuids(handle);
            // Keeps the callback delegate alive until after UnregisterTraceGuids, while native
            // code can still call it.
            GC.KeepAlive(callback);

            DecodeTests.Run("-cdfmarker", "Marker, One");
            DecodeTests.Run("-stop", "-path", Folder, "-n", session);
            // Single fails the fixture unless stopping the session left exactly one .etl.
            Etl = Directory.GetFiles(Folder, "*.etl", SearchOption.AllDirectories).Single();
        }

        private static void Write(ulong logger, Guid guid, byte type, byte[] data)
        {
            MofEvent e = new MofEvent();
            // BufferSize covers only the event struct; the payload is passed by pointer in Mof1,
            // and the fixed block pins the array until TraceEvent returns.
            e.Header.BufferSize = (uint)sizeof(MofEvent);
            e.Header.Guid = guid;
            e.Header.Type = type;
            e.Header.Flags = WnodeFlags.WnodeFlagTracedGuid | WnodeFlags.WnodeFlagUseMofPointer;
            fixed (byte* p = data)
            {
                e.Mof1.Data = (IntPtr)p;
                e.Mof1.Length = (uint)data.Length;
                Assert.Equal(0u, EtwNativeMethods.TraceEvent(logger, (char*)&e));
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class DecodeTests : IClassFixture<DecodeCapture>
    {
        private readonly DecodeCapture mCapture;

        public DecodeTests(DecodeCapture capture)
        {
            mCapture = capture;
        }

        [Fact]
        public void DecodeWritesTheDecodedEventsAsCsvRows()
        {
            // A folder named by a GUID in braces: the paths are printed, not used as formats.
            string output = Path.Combine(mCapture.Folder, "{" + Guid.NewGuid() + "}");
            Directory.CreateDirectory(output);
            File.Copy(mCapture.Etl, Path.Combine(output, "c.etl"));
            Run("-decode", Path.Combine(output, "c.etl"), "-tmf", mCapture.Tmf, "-o", Path.Combine(output, "r.csv"));

            // The requested r.csv is written with a _0000 suffix.
            string[] lines = File.ReadAllLines(Path.Combine(output, "r_0000.csv"));
            Assert.Equal(Constants.csvFileHeader, lines[0]);
            // Rows 1 to 4 are the two sample events, the unknown event and the marker.
            Assert.Equal(new[] { "1", "2", "3", "4" }, lines.Skip(1).Select(l => l.Split(',')[0]));
            Assert.Matches(@"^1,\d+,\d\d/\d\d/\d{4}-\d\d:\d\d:\d\d\.\d{6},\d+,\d+,SampleModule,session.c,120,OpenSession,TRACE_LEVEL_INFORMATION,Information,Opened session s1 for user Ann in 42 ms$", lines[1]);
            // A message holding a comma is quoted, and its own quotes are doubled.
            Assert.EndsWith(",SampleModule,session.c,188,CloseSession,TRACE_LEVEL_ERROR,Error,\"Close failed, status 0x0000beef after -3 \"\"tries\"\"\"", lines[2]);
            Assert.EndsWith(",0,,,,\"" + string.Format(Resources.Trace_Unknow_Format, 1, mCapture.Unknown) + "\"", lines[3]);
            Assert.EndsWith(",Marker,\"marker, one\"", lines[4]);
        }

        [Fact]
        public void FolderWithAFilterWritesOnlyTheRowsThatPass()
        {
            string logs = Directory.CreateDirectory(Path.Combine(mCapture.Folder, "logs")).FullName;
            File.Copy(mCapture.Etl, Path.Combine(logs, "a.etl"));
            File.Copy(mCapture.Etl, Path.Combine(logs, "b.etl"));
            string rules = Path.Combine(mCapture.Folder, "rules.xml");
            ParsingFilterRulesStore store = ParsingFilterRulesStore.Instance;
            store.ClearRules();
            // One rule keeps only rows whose trace class is Error; it is saved to a file and
            // cleared from the store, so the rule can only come from -filter.
            store.AddRule(new FilterRule(Constants.DataColumn_TraceClass, "Error", Resources.FilterRuleActionIs, Resources.FilterRuleActionInclude, true));
            store.Save(rules);
            store.ClearRules();
            try
            {
                Run("-folder", logs, "-tmf", mCapture.Tmf, "-o", Path.Combine(mCapture.Folder, "all.csv"), "-filter", rules);
            }
            finally
            {
                // Clearing the rules and applying the empty filter leaves later tests unfiltered.
                store.ClearRules();
                FormParsingFilterMain.ApplyFilter();
            }

            // Each .etl gets its own numbered CSV, and only the error event passes, keeping its
            // row number 2.
            foreach (string csv in new[] { "all_0000.csv", "all_0001.csv" })
            {
                string[] lines = File.ReadAllLines(Path.Combine(mCapture.Folder, csv));
                Assert.Equal(2, lines.Length);
                Assert.StartsWith("2,", lines[1]);
                Assert.Contains(",Error,", lines[1]);
            }
            Assert.True(File.Exists(Path.Combine(mCapture.Folder, Resources.FolderName_ParseInfo, Resources.FileName_CDFParseInfo)));

            // A folder without logs has no worker to wait for.
            string none = Directory.CreateDirectory(Path.Combine(mCapture.Folder, "none")).FullName;
            // The 30-second wait turns a hang into a failed assertion.
            Assert.True(Task.Run(() => Run("-folder", none, "-o", Path.Combine(none, "all.csv"))).Wait(30000));
        }

        [Fact]
        public void SeparateCsvOutputStartsANewFileAfterEverySeparateCsvLineRows()
        {
            // The consumer option is shared, so its split settings are restored in the finally
            // block.
            ConsumerOption option = OptionUtil.Instance.GetConsumerOption();
            bool separate = option.SeparateCsvOutput;
            uint lines = option.SeparateCsvLine;
            option.SeparateCsvOutput = true;
            option.SeparateCsvLine = 3;
            try
            {
                // Not through -decode: CommandLine counts finished consumers over all its runs,
                // so it decodes once per process.
                Etl2CsvConsumer consumer = new Etl2CsvConsumer(new[] { mCapture.Etl, null }, Path.Combine(mCapture.Folder, "split.csv"), 1);
                consumer.Start();
                // The signal is set when the parse worker has finished writing.
                consumer.mEtlParseWorkerSignalEvent.WaitOne();
            }
            finally
            {
                option.SeparateCsvOutput = separate;
                option.SeparateCsvLine = lines;
            }

            // Worked example: with SeparateCsvLine 3, the first file holds the header and rows 1
            // to 3, and split_2 holds the header and row 4.
            Assert.Equal(4, File.ReadAllLines(Path.Combine(mCapture.Folder, "split.csv")).Length);
            string[] second = File.ReadAllLines(Path.Combine(mCapture.Folder, "split_2.csv"));
            Assert.Equal(new[] { Constants.csvFileHeader }, second.Take(1));
            Assert.StartsWith("4,", second[1]);
            Assert.Equal(2, second.Length);
        }

        /// <summary>
        /// Runs the arguments as Program.Main does, its console output dropped.
        /// </summary>
        internal static void Run(params string[] args)
        {
            // Console output is swapped for a discarded writer and restored even if Process
            // throws.
            TextWriter console = Console.Out;
            Console.SetOut(new StringWriter());
            try
            {
                CommandLine.Instance.ParseOption(args);
                CommandLine.Instance.InitCdfMarker();
                CommandLine.Instance.InitOption();
                CommandLine.Instance.Process();
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
