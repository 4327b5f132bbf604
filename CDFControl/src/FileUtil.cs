using System;
using System.IO;
using CDFControl.Properties;

namespace CDFControl
{
    /// <summary>
    /// Names the capture folder of the trace this process starts.
    /// </summary>
    public class FileUtil
    {
        public static readonly FileUtil Instance = new FileUtil();

        private string mPathName;

        private FileUtil()
        {
        }

        /// <summary>
        /// With createNew, a new capture folder under logPath named from CDFControl_logPath_Pattern
        /// (logPath itself when MiscOption.KeepHistory is off), which is remembered. Without, the
        /// one remembered, or logPath when none is.
        /// </summary>
        public string GetPathName(string logPath, bool createNew)
        {
            if (createNew)
            {
                mPathName = OptionUtil.Instance.GetMiscOption().KeepHistory
                    ? Path.Combine(logPath, string.Format(Resources.CDFControl_logPath_Pattern, DateTime.Now))
                    : logPath;
            }
            return mPathName ?? logPath;
        }

        public static void TryCreateFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
