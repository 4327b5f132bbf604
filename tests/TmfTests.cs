/*
 * Exercises TMF, which turns an event's raw argument bytes into text using a trace message format
 * file, and the caches that find those files. SampleTmf holds a header line with the provider
 * GUID, module and source, followed by three #typev entries. Each entry gives an index, a format
 * string with numbered %N!spec! arguments and LEVEL, FLAGS and FUNC values, then a block listing
 * the argument types in order. Parse pins a buffer written by a BinaryWriter and passes its
 * address and length to TMF.Parse. The later tests cover folder search, the disk cache, giving up
 * on unreachable TMF servers and the built-in marker format.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CDFControl.Properties;
using CDFControl.Trace;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace CDFControl.Tests
{
    public class TmfTests
    {
        private static readonly Guid SampleGuid = new Guid("0f6f1d2c-7f5a-4c1e-9a30-2b8e5d1c4a77");

        private const string SampleTmf =
            "// PDB: sample.pdb\r\n" +
            "0f6f1d2c-7f5a-4c1e-9a30-2b8e5d1c4a77 SampleModule // SRC=session.c MJ= MN=\r\n" +
            "#typev session_c120 10 \"%0Opened session %10!s! for user %11!S! in %12!d! ms\" //   LEVEL=TRACE_LEVEL_INFORMATION FLAGS=Information FUNC=OpenSession\r\n" +
            "{\r\nname, ItemString -- 10\r\nuser, ItemWString -- 11\r\nelapsed, ItemLong -- 12\r\n}\r\n" +
            "#typev session_c188 11 \"%0Close failed: 0x%10!08x! %11!X! %12!u! %12!5d! 100%%\" //   LEVEL=TRACE_LEVEL_ERROR FLAGS=Error FUNC=CloseSession\r\n" +
            "{\r\nstatus, ItemULong -- 10\r\ncode, ItemUShort -- 11\r\nneg, ItemLong -- 12\r\n}\r\n" +
            "#typev session_c200 12 \"%0%10!I64d! %11!llu! %12!c! %13!p! %14!04d!|%15!-4s!|%16!s! %17!s!\" //   LEVEL=TRACE_LEVEL_VERBOSE FLAGS=AOT FUNC=Dump\r\n" +
            "{\r\nbig, ItemLongLong -- 10\r\nubig, ItemULongLong -- 11\r\nch, ItemChar -- 12\r\nptr, ItemPtr -- 13\r\n" +
            "small, ItemShort -- 14\r\ns, ItemString -- 15\r\nid, ItemGuid -- 16\r\nratio, ItemDouble -- 17\r\n}\r\n";

        /// <summary>
        /// Parses the event data written by write (its first cut bytes when cut is not negative).
        /// </summary>
        private static DecodedEvent Parse(TMF tmf, int index, Action<BinaryWriter> write, int cut = -1)
        {
            MemoryStream ms = new MemoryStream();
            write(new BinaryWriter(ms));
            byte[] bytes = ms.ToArray();
            // The buffer is pinned so its address stays valid while Parse reads through the
            // pointer; finally frees the pin whatever the outcome.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                DecodedEvent decoded = new DecodedEvent();
                // A non-negative cut passes fewer bytes than were written, to test arguments that
                // run past the data.
                tmf.Parse(index, handle.AddrOfPinnedObject(), (uint)(cut < 0 ? bytes.Length : cut), ref decoded);
                return decoded;
            }
            finally
            {
                handle.Free();
            }
        }

        [Fact]
        public void ParseFormatsEachArgumentTypeAndSpec()
        {
            TMF tmf = new TMF(SampleGuid);
            // The pointer size decides how many bytes an ItemPtr takes; with 4, the 0x1234u
            // written below fills it and prints as 8 hex digits.
            tmf.PointerSize = 4;
            tmf.LoadFromString(SampleTmf);
            // Count is the number of #typev entries.
            Assert.Equal(3, tmf.Count);

            // The data is 15 bytes: "s1\0" in ASCII (3), "Ann\0" in UTF-16 (8), then a 4-byte int.
            // %10!s! reads the narrow string and %11!S! the wide one, so a cut at 11 keeps both
            // strings and drops the int.
            Action<BinaryWriter> open = w =>
            {
                w.Write(Encoding.ASCII.GetBytes("s1\0"));
                w.Write(Encoding.Unicode.GetBytes("Ann\0"));
                w.Write(-42);
            };
            DecodedEvent e = Parse(tmf, 10, open);
            Assert.Equal("Opened session s1 for user Ann in -42 ms", e.Message);
            Assert.False(TMF.IsEventEmpty(e));
            // An argument past the data's length is left out.
            Assert.Equal("Opened session s1 for user Ann in  ms", Parse(tmf, 10, open, 11).Message);

            // 0xBEEF under 08x gives 0000beef, and the ushort 0xAB under X gives AB; -1 written as
            // ItemLong prints 4294967295 under u and "   -1" under 5d, and %% gives a single %.
            e = Parse(tmf, 11, w => { w.Write(0xBEEFu); w.Write((ushort)0xAB); w.Write(-1); });
            Assert.Equal("Close failed: 0x0000beef AB 4294967295    -1 100%", e.Message);
            // Module comes from the header line and Source from SRC=, Line from the 188 in
            // session_c188, and Function, Level and Class from FUNC, LEVEL and FLAGS.
            Assert.Equal(new object[] { "SampleModule", "session.c", 188, "CloseSession", "TRACE_LEVEL_ERROR", "Error" },
                new object[] { e.Module, e.Source, e.Line, e.Function, e.Level, e.Class });

            Guid id = Guid.NewGuid();
            e = Parse(tmf, 12, w =>
            {
                w.Write(-5000000000L);
                w.Write(ulong.MaxValue);
                w.Write((byte)'Z');
                w.Write(0x1234u);
                w.Write((short)-7);
                w.Write(Encoding.ASCII.GetBytes("ab\0"));
                w.Write(id.ToByteArray());
                w.Write(1.5);
            });
            // Each argument is read at its own width: 8 bytes each for I64d and llu, 1 for the
            // char, 4 for the pointer, and 2 for the short, shown as -007 under 04d. The NUL-ended
            // string is padded to "ab" plus two spaces under -4s, the GUID takes 16 bytes and the
            // double 8.
            Assert.Equal("-5000000000 18446744073709551615 Z 00001234 -007|ab  |" + id + " 1.5", e.Message);
            Assert.Equal("AOT", e.Class);

            // An index the loaded file lacks gives the unknown-index message, a TMF with nothing
            // loaded gives the unknown-format one, and IsEventEmpty counts both as empty.
            e = Parse(tmf, 99, w => { });
            Assert.Equal(string.Format(Resources.Trace_Unknow_Index, 99, SampleGuid.ToString()), e.Message);
            Assert.True(TMF.IsEventEmpty(e));
            e = Parse(new TMF(SampleGuid), 10, w => { });
            Assert.Equal(string.Format(Resources.Trace_Unknow_Format, 10, SampleGuid.ToString()), e.Message);
            Assert.True(TMF.IsEventEmpty(e));
        }

        [Fact]
        public void LoadFromPathSearchesEachFolderAndThrowsWhenNoneHoldsTheTmf()
        {
            string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tmf-" + Guid.NewGuid())).FullName;
            string holder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tmf-" + Guid.NewGuid())).FullName;
            string file = Path.Combine(holder, SampleGuid + ".tmf");
            File.WriteAllText(file, SampleTmf);

            TMF tmf = new TMF(SampleGuid);
            // The path is a semicolon-separated list of folders, searched for a file named after
            // the GUID with .tmf; the first folder is empty, so the match comes from the second.
            tmf.LoadFromPath(empty + ";" + holder);
            Assert.Equal(3, tmf.Count);
            Assert.Equal(file, tmf.LocalFilePath);

            // A folder that does not exist is passed over like an empty one, and
            // FileNotFoundException is thrown when no folder holds the file.
            Assert.Throws<FileNotFoundException>(() => new TMF(SampleGuid).LoadFromPath(empty + ";" + Path.Combine(empty, "none")));
        }

        [Fact]
        public void DiskCacheKeepsADownloadedTmfNamedByItsHash()
        {
            Guid guid = Guid.NewGuid();
            // A new GUID replaces the sample's, so this cache entry can't collide with another
            // test's.
            TMFDiskCacheFolder.Instance.Add(guid, new MemoryStream(Encoding.ASCII.GetBytes(SampleTmf.Replace(SampleGuid.ToString(), guid.ToString()))), null);

            // Exactly one TMF comes back for the GUID, and it holds parsed entries.
            Assert.True(TMFDiskCacheFolder.Instance.Get(guid, 8).Single().Count > 0);
        }

        [Fact]
        public void TmfCacheStopsAskingTmfServersThatCannotBeReached()
        {
            // The TMF servers' host names do not resolve here.
            Hierarchy logs = (Hierarchy)LogManager.GetRepository(Logger.Instance.Logger.Repository.Name);
            // A MemoryAppender on the log4net root captures every logged message, so the test can
            // count lookup attempts.
            MemoryAppender log = new MemoryAppender();
            logs.Root.AddAppender(log);
            try
            {
                foreach (Guid guid in new[] { Guid.NewGuid(), Guid.NewGuid() })
                {
                    DecodedEvent decoded = new DecodedEvent();
                    // No data is passed; only the lookup path and its logging matter here.
                    TMFCache.Instance.SearchAndParse(guid, 10, IntPtr.Zero, 0, ref decoded, 8);
                }
            }
            finally
            {
                logs.Root.RemoveAppender(log);
            }

            string[] messages = log.GetEvents().Select(e => e.RenderedMessage).ToArray();
            // Two unknown GUIDs are searched, but after the first failure the online download is
            // tried at most once in all, and the indexed lookup likewise.
            Assert.True(messages.Count(m => m.StartsWith("TMFCache::TryOnlineTMF: download:")) <= 1);
            Assert.True(messages.Count(m => m.StartsWith("TMFCache::TryIndexedTMF Enter:")) <= 1);
        }

        [Fact]
        public void TmfCacheDecodesTheMarkerEventWithTheBuiltInTmf()
        {
            DecodedEvent decoded = new DecodedEvent();
            // The data is a 16-bit value followed by NUL-ended UTF-16 text.
            byte[] data = new byte[] { 15, 0 }.Concat(Encoding.Unicode.GetBytes("Marker text\0")).ToArray();
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                TMFCache.Instance.SearchAndParse(new Guid(Resources.Magic_TMF_Guid_2), 255, handle.AddrOfPinnedObject(), (uint)data.Length, ref decoded, 8);
            }
            finally
            {
                handle.Free();
            }

            Assert.Equal("Marker text", decoded.Message);
            // The built-in format sets the class to Marker and passes the text through with its
            // case unchanged.
            Assert.Equal("Marker", decoded.Class);
        }
    }
}
