/*
 * Round-trips three kinds of settings: the HPC format table stored through XmlSetting, the feature
 * list that Features.Load reads from the file named in its static mConfigFile, and the
 * module-to-GUID map that CtxCtlFile.Read builds from a control file.
 */
using System;
using System.Collections;
using System.IO;
using CDFControl;
using CDFControl.HPC;
using CDFControl.TraceCategory;
using Xunit;

namespace CDFControl.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void HpcTableSurvivesSaveAndLoad()
        {
            XmlSetting.CreateConfigurationFileIfNotExist(); // as Program.Main does first
            HPCFormatOption option = new HPCFormatOption();
            Hashtable table = new Hashtable();
            // The keys are uint, and a Hashtable compares boxed keys with Equals, so the lookups
            // below must also use 0u and 7u; an int 0 would not find the entry.
            table.Add(0u, new TraceMessage("", "g0", "", "1", "2", "a, b"));
            table.Add(7u, new TraceMessage("", "g7", "", "3", "4", "c"));
            option.HPCFormatTable = table;
            option.Save();

            Hashtable loaded = XmlSetting.Load<HPCFormatOption>().HPCFormatTable;
            Assert.Equal(2, loaded.Count);
            // The comma inside the format must survive the save.
            Assert.Equal("a, b", ((TraceMessage)loaded[0u]).Format);
            Assert.Equal("g7", ((TraceMessage)loaded[7u]).Guid);
        }

        [Fact]
        public void FeaturesLoadReadsEachFeature()
        {
            string saved = Features.mConfigFile;
            // mConfigFile is static, so it is restored in finally for other tests.
            Features.mConfigFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(Features.mConfigFile,
                    "<Configuration><Features><Feature name=\"Trace\" level=\"1\"/><Feature name=\"Parse\" level=\"2\"/></Features></Configuration>");
                Features features = Features.Load();
                Assert.Equal(2, features.Count);
                // Looking up "parse" finds the feature named "Parse", so names match regardless of
                // case.
                Assert.Equal("2", features["parse"].level);
                Assert.Single(features.TopLevelFeatures);
                Assert.Equal("Trace", features.TopLevelFeatures[0].name);
            }
            finally
            {
                Features.mConfigFile = saved;
            }
        }

        [Fact]
        public void CtlFileMapsModulesToGuids()
        {
            string ctl = Path.GetTempFileName();
            File.WriteAllLines(ctl, new[]
            {
                "# providers",
                "",
                "{0f6f1d2c-7f5a-4c1e-9a30-2b8e5d1c4a77} SampleModule",
                "  a1b2c3d4-0000-1111-2222-333344445555   Other Module  ",
            });
            // The comment line and the blank line are skipped, braces around the GUID are
            // optional, and surrounding spaces are trimmed while the module name's inner space is
            // kept.
            var modules = CtxCtlFile.Read(ctl);
            Assert.Equal(2, modules.Count);
            Assert.Equal(new Guid("0f6f1d2c-7f5a-4c1e-9a30-2b8e5d1c4a77"), modules["SampleModule"]);
            Assert.Equal(new Guid("a1b2c3d4-0000-1111-2222-333344445555"), modules["Other Module"]);

            File.WriteAllText(ctl, "not-a-guid Module");
            // A line whose GUID can't be parsed throws rather than being skipped.
            Assert.Throws<FormatException>(() => CtxCtlFile.Read(ctl));
        }
    }
}
