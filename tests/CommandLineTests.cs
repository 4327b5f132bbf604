/*
 * Tests CommandLine through its shared Instance. One test runs -generatehpc on a temporary C
 * source and reads back the saved HPC table. The other checks how ParseOption lowercases and joins
 * values and how a second parse starts again from defaults.
 */
using System;
using System.Collections;
using System.IO;
using CDFControl;
using CDFControl.HPC;
using Xunit;

namespace CDFControl.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void GenerateHpcBuildsTheTableAndSavesIt()
        {
            string source = Path.GetTempFileName();
            // Only rows inside the pTraceMessages table count: the NULL row and the row after the
            // closing brace are skipped, so two entries remain, keyed 0u and 1u.
            File.WriteAllLines(source, new[]
            {
                "static TRACE_MESSAGE pTraceMessages[] = {",
                "    \"11111111-2222-3333-4444-555555555555\", 3, 2, \"x=%d, y=%d\",",
                "    \"NULL\", 0, 0, \"\",",
                "    \"66666666-7777-8888-9999-000000000000\", 4, 1, \"plain\",",
                "};",
                "    \"ignored\", 1, 1, \"after the table\","
            });

            CommandLine.Instance.ParseOption(new[] { "-generatehpc", source });
            Assert.True(CommandLine.Instance.Process());

            Hashtable table = XmlSetting.Load<HPCFormatOption>().HPCFormatTable;
            Assert.Equal(2, table.Count);
            TraceMessage first = (TraceMessage)table[0u];
            Assert.Equal("11111111-2222-3333-4444-555555555555", first.Guid);
            Assert.Equal("3", first.ControlCode);
            Assert.Equal("2", first.Level);
            Assert.Equal("x=%d, y=%d", first.Format);
            Assert.Equal("plain", ((TraceMessage)table[1u]).Format);
        }

        [Fact]
        public void ParseOptionJoinsValuesAndLowerCasesThem()
        {
            CommandLine cl = CommandLine.Instance;
            // When -n repeats, the last value wins, with its ETWTRACE_ prefix dropped and the rest
            // lowercased, giving bar.
            cl.ParseOption(new[] { "-decode", "A.etl", "B.etl", "-o", "X.csv", "-noprompt", "-n", "ETWTRACE_Foo", "-n", "ETWTRACE_Bar" });
            Assert.Equal(new[] { "a.etl", "b.etl" }, cl.EtlFiles);
            Assert.Equal("x.csv", cl.OutputTraceFile);
            Assert.True(cl.NoPrompt);
            Assert.Equal("bar", cl.SessionName);
            Assert.False(cl.ParseEtl2UI);

            // A second parse does not keep earlier values: the session name returns to
            // CDFCONTROL_TRACE_SESSION, and -guids with no path after it leaves GuidPath null.
            cl.ParseOption(new[] { "-start", "-guids" });
            Assert.True(cl.StartTrace);
            Assert.Null(cl.GuidPath);
            Assert.Empty(cl.GuidModules);
            Assert.Equal("CDFCONTROL_TRACE_SESSION", cl.SessionName);
        }
    }
}
