using System;
using System.IO;
using CDFControl.Properties;
using CDFControl.Trace;

namespace CDFControl
{
    /// <summary>
    /// Records how a decode ran and writes it to the parse-info file of the output folder.
    /// </summary>
    public class LogTraceInfoUtil
    {
        public static readonly LogTraceInfoUtil Instance = new LogTraceInfoUtil();

        private string mFolder;
        private string mMethod;
        private DateTime mStartTime;

        private LogTraceInfoUtil()
        {
        }

        /// <summary>
        /// Remembers the output folder (path's own folder when path names a file), the method and
        /// the start time, and resets the TMF cache's statistics.
        /// </summary>
        public void CreateParseInfo(string path, string method)
        {
            mFolder = Directory.Exists(path) ? path : Path.GetDirectoryName(Path.GetFullPath(path));
            mMethod = method;
            mStartTime = DateTime.Now;
            TMFCache.Instance.resetTMFCacheStats();
        }

        /// <summary>
        /// Writes the method, start and end time, TMF path, the TMF cache's hits and misses per
        /// state and the GUIDs without a TMF, then comment when not null.
        /// </summary>
        public void LogParseInfo(ConsumerOption option, string comment)
        {
            string folder = Path.Combine(mFolder, Resources.FolderName_ParseInfo);
            FileUtil.TryCreateFolder(folder);
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.FileName_CDFParseInfo), false))
            {
                writer.WriteLine("{0,-25} {1}", "Parse Method", mMethod);
                writer.WriteLine("{0,-25} {1}", "Parse Start Time", mStartTime.ToString("yyyy-MM-dd HH:mm:ss"));
                writer.WriteLine("{0,-25} {1}", "Parse End Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                writer.WriteLine("{0,-25} {1}", "TMF Path", option.TMFPath);
                foreach (var stat in TMFCache.Instance.mCacheStats)
                {
                    writer.WriteLine("{0,-25} hits {1} misses {2}", stat.Key, stat.Value.hits, stat.Value.misses);
                }
                foreach (string guid in TMFCache.Instance.mMissingTmfGuids.Keys)
                {
                    writer.WriteLine("{0,-25} {1}", "TMF Not Found", guid);
                }
                if (comment != null)
                {
                    writer.WriteLine(comment);
                }
            }
        }
    }
}
