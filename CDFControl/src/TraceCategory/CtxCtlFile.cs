using System;
using System.Collections.Generic;
using System.IO;

namespace CDFControl.TraceCategory
{
    /// <summary>
    /// A provider control file: one provider a line, "GUID ModuleName"; braces around the GUID
    /// are optional, and blank lines and lines starting with # are skipped.
    /// </summary>
    public class CtxCtlFile
    {
        /// <summary>
        /// Module name to provider GUID. A bad GUID throws FormatException.
        /// </summary>
        public static Dictionary<string, Guid> Read(string path)
        {
            Dictionary<string, Guid> modules = new Dictionary<string, Guid>();
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                Guid guid = Utility.ParseGuid(parts[0]);
                string module = (parts.Length > 1) ? parts[1].Trim() : guid.ToString();
                modules[module] = guid;
            }
            return modules;
        }
    }
}
