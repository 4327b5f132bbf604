using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CDFControl.Properties;

namespace CDFControl
{
    /// <summary>
    /// Small helpers shared by the command line, the consumers and the window.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Accepts a GUID with or without braces; throws FormatException on bad text.
        /// </summary>
        public static Guid ParseGuid(string text)
        {
            return new Guid(text.Trim());
        }

        /// <summary>
        /// The file's non-empty lines, trimmed.
        /// </summary>
        public static List<string> ReadStringListFromFile(string fileName)
        {
            return File.ReadAllLines(fileName)
                .Select(line => line.Trim())
                .Where(line => line.Length != 0)
                .ToList();
        }

        /// <summary>
        /// "_" and the number in four digits: 0 gives "_0000".
        /// </summary>
        public static string formatFileNameSuffix(uint number)
        {
            return "_" + number.ToString("D4");
        }

        /// <summary>
        /// The folder's files that fit the pattern (*.etl when null), sorted by name.
        /// </summary>
        public static string[] GetSortedEtlFiles(string folder, string pattern)
        {
            string[] files = Directory.GetFiles(folder, pattern ?? "*.etl");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>
        /// The process-monitor file's path relative to folder, found in it or in its CaptureInfo
        /// folder; null when neither holds it.
        /// </summary>
        public static string GetSysInfoFile(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }
            if (File.Exists(Path.Combine(folder, Resources.Trace_ProcessMonitorFile)))
            {
                return Resources.Trace_ProcessMonitorFile;
            }
            string inCaptureInfo = Path.Combine(Resources.FolderName_CaptureInfo, Resources.Trace_ProcessMonitorFile);
            if (File.Exists(Path.Combine(folder, inCaptureInfo)))
            {
                return inCaptureInfo;
            }
            return null;
        }

        /// <summary>
        /// The newest capture folder under LogPath whose name fits CDFControl_logPath_Pattern, or
        /// LogPath itself when MiscOption.KeepHistory is off; null when there is none.
        /// </summary>
        public static string GetMostRecentTraceFolder(ControllerOption option)
        {
            if (!OptionUtil.Instance.GetMiscOption().KeepHistory)
            {
                return Directory.Exists(option.LogPath) ? option.LogPath : null;
            }
            if (!Directory.Exists(option.LogPath))
            {
                return null;
            }
            string searchPattern = Regex.Replace(Resources.CDFControl_logPath_Pattern, @"\{0[^}]*\}", "*");
            return new DirectoryInfo(option.LogPath).GetDirectories(searchPattern)
                .OrderByDescending(d => d.CreationTimeUtc)
                .ThenByDescending(d => d.Name, StringComparer.Ordinal)
                .Select(d => d.FullName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Asks for one file with an open-file dialog; null when the user cancels.
        /// </summary>
        public static string PromptSelectingFile(string filter)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = filter;
                dialog.Multiselect = false;
                return (dialog.ShowDialog() == DialogResult.OK) ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// Logs the error, then shows it in a message box while the window is open, else on the
        /// console.
        /// </summary>
        public static void ReportError(string text)
        {
            Logger.Instance.Error(text);
            if (Application.OpenForms.Count > 0)
            {
                MessageBox.Show(text, Constants.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                Console.WriteLine(text);
            }
        }
    }
}
