using System;
using System.IO;

namespace CDFControl
{
    /// <summary>
    /// Facts about where and how the program runs.
    /// </summary>
    public class RunningEnvironment
    {
        /// <summary>
        /// True when running inside the company network; chooses the internal TMF server.
        /// </summary>
        public static bool InternalRunning = false;

        /// <summary>
        /// The configuration file under the user's application data; its folder is created when
        /// missing.
        /// </summary>
        public static string GetConfigurationFilePath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obrotro", "CDFControl");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder, Properties.Resources.FileName_Configuration);
        }

        /// <summary>
        /// Windows 2000 and XP are Windows NT 5.x.
        /// </summary>
        public static bool IsWin2KOrXP()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
        }
    }
}
