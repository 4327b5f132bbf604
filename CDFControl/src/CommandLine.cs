/*
 * Reads the process arguments into a table of lower-cased switches and runs one command-line
 * action. The actions are listing ETW sessions, building an HPC format table, decoding .etl files
 * or a folder to CSV, starting or stopping a local or remote trace, or writing a marker.
 * ParseOption must run first, because every option property reads the table it fills. InitOption
 * and InitCdfMarker then copy switch values onto the controller, consumer and misc option objects,
 * and Process runs the first action whose switches match. Process returns false only when the
 * caller should open a file in the window rather than finish. Decoding starts consumer threads and
 * blocks until they report completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CDFControl.Properties;
using CDFControl.Trace;
using CDFControl.TraceCategory;

namespace CDFControl
{
    /// <summary>
    /// Singleton holding the parsed switches, the bare .etl paths and the option objects that the
    /// command-line actions read and change.
    /// </summary>
    public class CommandLine
    {
        /// <summary>
        /// volatile makes a thread that skips the lock see a fully constructed instance once the
        /// reference is non-null.
        /// </summary>
        private static volatile CommandLine mInstance;
        private static object syncRoot = new object();
        public static CommandLine Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids the lock after creation, and the
                // inner test stops two threads that both saw null from each building an instance.
                if (mInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new CommandLine();
                        }
                    }
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Holds only .etl arguments that do not follow a switch. For "a.etl -noprompt" it holds
        /// a.etl, but in "-decode a.etl" the path becomes the value of -decode instead.
        /// </summary>
        private List<string> mTraceFiles = new List<string>();
        private ConsumerOption mConsumerOption;
        private ControllerOption mControllerOption;
        private MiscOption mMiscOption;
        /// <summary>
        /// Set by StartLocalTrace and stopped by StopLocalTrace, so it is non-null only after this
        /// instance started a local trace.
        /// </summary>
        private CDFWMIQuery myWmiQuery;
        /// <summary>
        /// Created by ParseToFile before any consumer starts, and set by Task_Completed when the
        /// last decode worker reports in.
        /// </summary>
        private AutoResetEvent mTaskEvt;
        /// <summary>
        /// Picked by ParseFolderToFile from the number of files in the folder and handed to the
        /// consumer thread pool.
        /// </summary>
        private uint mMaxNumberOfParsingThreads;
        public String mOutputTraceFile; // created for Unit Test Case.

        /// <summary>
        /// Counts finished decode workers, and is changed only under the lock in Task_Completed.
        /// </summary>
        private int mThreadCounter;

        private CommandLine()
        {
            // The controller option goes through Clone and has real time turned off before
            // InitOption edits it. The consumer and misc options are used as OptionUtil returns
            // them.
            mControllerOption = (OptionUtil.Instance.GetControllerOption().Clone() as ControllerOption);
            mControllerOption.EnableRealTime = false;
            mConsumerOption = OptionUtil.Instance.GetConsumerOption();
            mMiscOption = OptionUtil.Instance.GetMiscOption();
            mOptions = new Dictionary<string, string>();
        }

        #region private options
        /// <summary>
        /// Maps each switch, with its leading dash and lower-cased, to its following words joined
        /// by '|', or to null when no value followed it.
        /// </summary>
        private Dictionary<string, string> mOptions
        {
            get;
            set;
        }

        #endregion

        #region public options
        public List<string> AutoParseEtlFiles { get; set; }
        public string AutoSelectedTraceFile { get; set; }

        /// <summary>
        /// Flag properties such as this one are true whenever the switch is present, whether or not
        /// a value followed it.
        /// </summary>
        public bool CdfMarker
        {
            get
            {
                return mOptions.ContainsKey("-cdfmarker");
            }
        }


        public bool CdfMarkerRemote
        {
            get
            {
                return mOptions.ContainsKey("-remotecdfmarker");
            }
        }

        public bool NoPrompt
        {
            get
            {
                return mOptions.ContainsKey("-noprompt");
            }
        }

        public bool ListSession
        {
            get
            {
                return mOptions.ContainsKey("-l");
            }
        }

        public bool GenerateHPC
        {
            get
            {
                return mOptions.ContainsKey("-generatehpc");
            }
        }

        /// <summary>
        /// The value ParseOption stored, so the path arrives lower-cased.
        /// </summary>
        public string HPCFile
        {
            get
            {
                return getArgValue("-generatehpc");
            }
        }

        /// <summary>
        /// True when no switch was given, or when -noprompt is the only one, and at least one bare
        /// .etl path was seen. For "a.etl -noprompt" the count is 1, NoPrompt holds and one file
        /// exists, so the file opens in the window.
        /// </summary>
        public bool ParseEtl2UI
        {
            get
            {
                return (mOptions.Count == 0 || (mOptions.Count==1 && NoPrompt)) && mTraceFiles.Count != 0;
            }
        }

        public bool ConvertToCsv
        {
            get
            {
                return mOptions.ContainsKey("-decode");
            }
        }

        public bool ParsingFilter
        {
            get
            {
                return mOptions.ContainsKey("-filter");
            }
        }

        public string ParsingFilterFile
        {
            get
            {
                return getArgValue("-filter");
            }
        }

        public bool ParseFolder
        {
            get
            {
                return mOptions.ContainsKey("-folder");
            }
        }

        public string ParseFolderPath
        {
            get
            {
                return getArgValue("-folder");
            }
        }

        public bool PrintTMFFormatText
        {
            get
            {
                return mOptions.ContainsKey("-tmftxt");
            }
        }

        /// <summary>
        /// ParseOption joined the words after -decode with '|', so splitting on '|' recovers the
        /// list. "-decode A.etl B.etl" is stored as "a.etl|b.etl" and returns { "a.etl", "b.etl" }.
        /// The array is rebuilt on every read.
        /// </summary>
        public string[] EtlFiles
        {
            get
            {
                string decodeValue = getArgValue("-decode");
                if (decodeValue == null)
                {
                    return null;
                }
                return decodeValue.Split('|');
            }
        }

        /// <summary>
        /// A value assigned through the setter takes priority, and -o is used only while
        /// mOutputTraceFile is null or empty.
        /// </summary>
        public string OutputTraceFile
        {
            get
            {
                if (string.IsNullOrEmpty(mOutputTraceFile))
                {
                    return getArgValue("-o");
                }
                else
                    return mOutputTraceFile;
            }
            set
            {
                mOutputTraceFile = value;
            }
        }

        public bool Overwrite
        {
            get
            {
                return mOptions.ContainsKey("-overwrite");
            }
        }

        public bool StartTrace
        {
            get
            {
                return mOptions.ContainsKey("-start");
            }
        }

        public bool StopTrace
        {
            get
            {
                return mOptions.ContainsKey("-stop");
            }
        }

        public bool RemoteTrace
        {
            get
            {
                return mOptions.ContainsKey("-machine") || mOptions.ContainsKey("-machinelist");
            }
        }

        /// <summary>
        /// An absent or empty -n gives the realtime session name. Otherwise a leading default
        /// prefix is removed and the rest trimmed. The prefix is lower-cased for the test because
        /// ParseOption already lower-cased the value.
        /// </summary>
        public String SessionName
        {
            get
            {
                String readSessionValue = getArgValue("-n");
                if (string.IsNullOrEmpty(readSessionValue))
                { 
                    readSessionValue = Constants.RealtimeTraceSessionName;
                }
                else if (readSessionValue.StartsWith(Constants.DefaultTracePrefix.ToLower()))
                { 
                    readSessionValue = readSessionValue.Substring(Constants.DefaultTracePrefix.Length).Trim();
                }
                return readSessionValue;
            }
        }

        /// <summary>
        /// Read errors are written to the console and an empty list is returned, so callers see no
        /// machines rather than an exception.
        /// </summary>
        private List<string> readStrings(string sFile)
        {
            List<string> sList = new List<string>();
            try
            {
                sList = Utility.ReadStringListFromFile(sFile);
            }
            catch (Exception ex)
            {
                this.ConsoleWriteLine(
                    "{0} 'FileName = {1}'. Error = {2}", Resources.Common_Error_Reading, sFile, ex.Message);
            }

            return sList;
        }

        public string GuidPath
        {
            get
            {
                return getArgValue("-guids");
            }
        }
        /// <summary>
        /// Returns a dictionary of GUID to Module name parsed from the Control file
        /// </summary>
        public Dictionary<string, Guid> GuidModules
        {
            // The control file is read again on every access. The result is an empty dictionary
            // when -guids was not given, which Process treats as a missing GUID list.
            get
            {
                var guidModules = new Dictionary<string, Guid>();
                if (!string.IsNullOrEmpty(GuidPath))
                {
                    guidModules = CtxCtlFile.Read(GuidPath);
                }
                return guidModules;
            }
        }

        

        /// <summary>
        /// Entries from the -machinelist file come first, then the single -machine value is
        /// appended. The list is rebuilt, and the file re-read, on every access.
        /// </summary>
        public List<string> MachineList
        {
            get
            {
                List<string> machines = new List<string>();
                string machineListFile = getArgValue("-machinelist");
                if (!string.IsNullOrEmpty(machineListFile))
                {
                    machines = readStrings(machineListFile);
                }

                string machineName = getArgValue("-machine");

                if (!string.IsNullOrEmpty(machineName))
                {
                    machines.Add(machineName);
                }

                return machines;
            }
        }

        /// <summary>
        /// Requires a non-empty value, so "-logtofile" with no file name counts as off.
        /// </summary>
        public bool isLogToFile
        {
            get
            {
                return mOptions.ContainsKey("-logtofile") &&
                    !string.IsNullOrEmpty(mOptions["-logtofile"]);
            }
        }

        /// <summary>
        /// Relative names resolve against the executable's folder, and Path.Combine returns an
        /// absolute second path unchanged. Without a -logtofile value, Path.Combine receives null
        /// and throws ArgumentNullException, a case isLogToFile tests for.
        /// </summary>
        public string LogFile
        {
            get
            {
                return Path.Combine(Application.StartupPath, getArgValue("-logtofile"));
            }
        }

        #endregion


        /// <summary>
        /// The file version of the running assembly, which DisplayHeader prints.
        /// </summary>
        public string Version
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(
                    System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }


        /// <summary>
        /// Each word beginning with '-' becomes a key, and the words after it, up to the next '-'
        /// word, become its value. "-decode A.etl B.etl -o Out.csv" yields -decode → "a.etl|b.etl"
        /// and -o → "out.csv". Any word starting with '-' ends a value list, so it cannot itself be
        /// a value.
        /// </summary>
        public void ParseOption(string[] args)
        {
            mOptions.Clear();
            for (int i = 0; i < args.Length; i++)
            {
                // Lower-casing the key makes switches case-insensitive, and lets the properties
                // test fixed lower-case names.
                string arg = args[i].ToLower();
                if (arg.StartsWith("-")) // this is a key
                {
                    string argValue = null;
                    if (i + 1 < args.Length) // the next item is not end
                    {
                        // Advancing i here consumes the value words, so the outer loop resumes at
                        // the next switch and does not treat those words as .etl files.
                        while ((i + 1) < args.Length)
                        {
                            if (args[i + 1].StartsWith("-"))
                                break;
                            else
                            {
                                argValue = argValue +
                                    (argValue == null ? "" : "|") +
                                    args[i + 1].ToLower();
                            }
                            i++;
                        }
                    }
                    // A repeated switch replaces the earlier value instead of adding to it.
                    mOptions[arg] = argValue;
                }
                else if (arg.EndsWith(".etl"))
                {
                    mTraceFiles.Add(args[i]);
                }
            }
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/bb968803(v=vs.85).aspx
        /// </summary>
        public void InitOption()
        {
            // -tmf and -path are applied for every command, and the remaining settings only when
            // -start is present.
            string tmfPath = getArgValue("-tmf");
            string path = getArgValue("-path");
            if (!string.IsNullOrEmpty(path))
            {
                mControllerOption.LogPath = path.Trim();
            }


            if (!string.IsNullOrEmpty(tmfPath))
            {
                mConsumerOption.TMFPath = tmfPath;
            }

            Logger.Instance.Debug("CommandLine etlfilename:" + OutputTraceFile + " mControllerOption.LogEtlFile :" + mControllerOption.LogEtlFile);

            // The remaining settings affect only a trace being started, so other commands stop
            // here.
            if (!StartTrace)
            {
                return;
            }

            if (Overwrite)
            {
                mMiscOption.KeepHistory = false;
            }

            // -o, or a value set through OutputTraceFile, names the .etl file the controller
            // writes.
            if (!string.IsNullOrEmpty(OutputTraceFile))
            {
                mControllerOption.LogEtlFile = OutputTraceFile;
            }
            string mode = getArgValue("-mode");
            string flags = getArgValue("-flags");
            string level = getArgValue("-level");
            string maxlogstring = getArgValue("-maxlog");
            // Only 1, 2, 4 and 8 are accepted. Any other number is replaced by 2 with a console
            // message, and on Windows 2000 or XP only 1 and 2 remain allowed. "-mode 4" on XP
            // therefore becomes 2, and non-numeric text leaves LogFileMode as it was.
            if (!string.IsNullOrEmpty(mode))
            {
                int modeInt = 0;
                if (int.TryParse(mode, out modeInt))
                {
                    if (modeInt != 1 && modeInt != 2 && modeInt != 8 && modeInt != 4)
                    {
                        this.ConsoleWriteLine(Resources.CommandLine_Unsupport_Log_File_Mode);
                        modeInt = 2;
                    }
                    if (RunningEnvironment.IsWin2KOrXP() && modeInt > 2)
                    {
                        this.ConsoleWriteLine(Resources.CommandLine_Unsupport_Log_File_Mode);
                        modeInt = 2;
                    }
                    mControllerOption.LogFileMode = (LogFileModes)modeInt;
                }
            }

            // Parsed as a hexadecimal unsigned integer, with or without "0x": "10" gives 0x10 and
            // "0x1f" gives 0x1f. Text that is not hexadecimal leaves Flags unchanged. -level and
            // -maxlog are parsed as decimal and are likewise left unchanged by bad text.
            if (!string.IsNullOrEmpty(flags))
            {
                uint flagsInt = 0;
                // AllowHexSpecifier does not accept a "0x" prefix, so it is removed first. "0X1F"
                // also matches because ParseOption already lower-cased it to "0x1f".
                string hexFlags = flags.StartsWith("0x") ? flags.Substring(2) : flags;
                if (uint.TryParse(hexFlags, System.Globalization.NumberStyles.AllowHexSpecifier,
                                  System.Globalization.CultureInfo.InvariantCulture, out flagsInt))
                {
                    mControllerOption.Flags = flagsInt;
                }
            }

            if (!string.IsNullOrEmpty(level))
            {
                uint levelInt = 0;
                if (uint.TryParse(level, out levelInt))
                {
                    // No range check is made here, and any value that parses as uint is stored.
                    mControllerOption.Level = levelInt;
                }
            }

            if (!string.IsNullOrEmpty(maxlogstring))
            {
                uint maxlog = 0;
                if (uint.TryParse(maxlogstring, out maxlog))
                {
                    // Zero is replaced by 50, so "-maxlog 0" stores 50 and "-maxlog 200" stores
                    // 200.
                    mControllerOption.MaxLogSize = (maxlog == 0) ? 50 : maxlog;
                }
            }

        }
        /// <summary>
        /// Marker text comes from the -cdfmarker value when one was given. ParseOption lower-cases
        /// it and joins several words with '|', so "-cdfmarker Hello World" stores "hello|world".
        /// </summary>
        public void InitCdfMarker()
        {
            string markerText = getArgValue("-cdfmarker");
            if (!string.IsNullOrEmpty(markerText))
            {
                mMiscOption.CDFMarkerText = markerText;
            }
            if (CdfMarker && string.IsNullOrEmpty(markerText))
            {

                try
                {
                    string read;
                    // With a bare -cdfmarker, standard input is read to its end and only the last
                    // line is kept. Piped lines "a" then "b" leave "b". Read errors are logged and
                    // not rethrown.
                    while ((read = Console.ReadLine()) != null)
                    {
                        mMiscOption.CDFMarkerText = read;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.Message);
                }
            }

        }

        /// <summary>
        /// Tests the commands in a fixed order and runs the first that matches, so when several
        /// switches are given the earlier test wins. True means the command-line work is finished,
        /// and false means the caller should show AutoParseEtlFiles or AutoSelectedTraceFile in the
        /// window.
        /// </summary>
        public bool Process()
        {
            Logger.Instance.Debug("CommandLine: Process enter");
            if (GenerateHPC)
            {
                GenerateHPCFormat();
                return true;
            }

            if (ListSession)
            {
                ListETWSessions();
                return true;
            }
            
            #region open trace in cdfparser
            // The same list object is handed over, and it keeps every bare .etl path seen by
            // ParseOption.
            if (ParseEtl2UI)
            {
                // open file in ui
                AutoParseEtlFiles = mTraceFiles;
                return false;
            }
            #endregion
            #region decode one or multiple file
            // File.Exists returns false for null, so this path needs -guids with an existing file
            // as the only switch. The file is then passed on for selection in the window.
            if (File.Exists(GuidPath) && mOptions.Count==1)
            {
                AutoSelectedTraceFile = GuidPath;
                return false;
            }

            if (ConvertToCsv)
            {

                // Every path is checked before any decoding starts, so one missing file throws
                // FileNotFoundException and nothing is decoded.
                if (EtlFiles == null || EtlFiles.Length == 0)
                {
                    DisplayHelp();// do not decode and display usage
                    return true;
                }

                if (EtlFiles.Length > Constants.Parsing_Max_Support_Etls)
                {
                    Console.WriteLine(Resources.Parse_Exceed_Max_File_Count);
                    return true;
                }

                foreach (string file in EtlFiles)
                {
                    if (!File.Exists(file))
                    {
                        throw new FileNotFoundException(
                            string.Format(
                                Resources.CommandLine_File_Not_Exist,
                                file));
                    }
                }
                ParseToFile();

                return true;

            }
            #endregion
            #region apply filter
            // Loading and applying the filter does not return, so the rules stay in effect for the
            // -folder decode that follows, as the help example combines them.
            if (ParsingFilter)
            {
                Logger.Instance.Info("Commandline Filter file:" + ParsingFilterFile);
                ParsingFilterRulesStore.Instance.Load(ParsingFilterFile);
                FormParsingFilterMain.ApplyFilter();
            }
            #endregion
            #region parse folder
            if (ParseFolder)
            {

                Logger.Instance.Info("Commandline parse folder path:" + ParseFolderPath);
                ParseFolderToFile();

                return true;
            }
            #endregion
            #region local trace
            // Start is tested before stop, so passing both runs only the start. A start without
            // any GUID in the -guids file throws before anything is created.
            if (StartTrace && !RemoteTrace)
            {
                Logger.Instance.Debug("CommandLine: Process : StartTrace && !RemoteTrace");
                if (GuidModules.Count == 0)
                {
                    throw new Exception(Resources.CommandLine_No_Guid);

                }

                StartLocalTrace();
                return true;
            }
            else if (StopTrace && !RemoteTrace)
            {
                Logger.Instance.Debug("CommandLine: Process : StopTrace && !RemoteTrace");
                StopLocalTrace();
                return true;
            }
            #endregion
            #region remote trace start
            // Both lists are checked before the first machine is contacted, so an empty GUID or
            // machine list throws without starting anything.
            if (StartTrace && RemoteTrace)
            {
                Logger.Instance.Debug("CommandLine: StartTrace && RemoteTrace:");
                if (GuidModules.Count == 0)
                {
                    throw new Exception(Resources.CommandLine_No_Guid);
                }

                if (MachineList.Count == 0)
                {
                    throw new Exception(Resources.CommandLine_No_Remote_Machines);
                }

                foreach (string machine in MachineList)
                {
                    Console.WriteLine(
                       string.Format(
                       Resources.CommandLine_Starting_Remote_Trace,
                       machine));

                    Logger.Instance.Debug("CommandLine: machine:" + machine + " start remote trace:");
                    ControlRemoteTrace(machine, true);
                }
                return true;

            }
            #endregion
            #region remote trace stop
            // Stop has no GUID or machine check here, and an empty MachineList simply loops zero
            // times.
            if (StopTrace && RemoteTrace)
            {
                Logger.Instance.Debug("CommandLine: stop and remotetrace");
                foreach (string machine in MachineList)
                {
                    Logger.Instance.Debug("CommandLine: machine:" + machine + " stop remote trace:");
                    Console.WriteLine("Stopping remote trace on: {0}", machine);
                    ControlRemoteTrace(machine, false);
                }
                return true;
            }
            #endregion
            #region trace cdfmarker info
            // Both marker switches lead to the same TraceLog call.
            if (CdfMarker)
            {
                CDFMarkerUtil.Instance.TraceLog();
                return true;
            }
            if (CdfMarkerRemote)
            {
                CDFMarkerUtil.Instance.TraceLog();
                return true;
            }
            #endregion

            // Reached when no recognised command matched, including when no argument was given at
            // all.
            DisplayHelp();

            return true;
        }

        /// <summary>
        /// Returns null both for an absent switch and for a switch given without a value, so
        /// callers cannot tell these apart.
        /// </summary>
        private string getArgValue(string name)
        {
            if (mOptions.ContainsKey(name))
            {
                return mOptions[name];
            }
            return null;
        }

        #region private methods

        /// <summary>
        /// Writes straight to Console rather than through ConsoleWriteLine, so -noprompt does not
        /// hide the help.
        /// </summary>
        public static void DisplayHelp()
        {
            Console.WriteLine();
            Console.WriteLine("Help");
            Console.WriteLine("*****");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To start trace:");
            Console.ResetColor();
            Console.WriteLine("The following 2 parameter arguments must be supplied ->");
            Console.WriteLine("    -start");
            Console.WriteLine("    -guids (the path/name of file containing GUIDs must be present)");
            Console.WriteLine();
            Console.WriteLine("To specify a remote machine, add: ->");
            Console.WriteLine("    -machine     (followed by machine name or IP address)");
            Console.WriteLine("To specify a list of remote machines, add: ->");
            Console.WriteLine("    -machinelist (followed by a full path to a text file containing a list of machines - one machine per line)");
            Console.WriteLine("    -n (followed by trace session name)");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("CDFControl.exe -start -guids TraceProvider.ctl -path c:\\temp\\trace\\");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To stop trace:");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -stop");
            Console.WriteLine();
            Console.WriteLine("To specify a remote machine, add: ->");
            Console.WriteLine("    -machine     (followed by machine name or IP address)");
            Console.WriteLine("To specify a list of remote machines, add: ->");
            Console.WriteLine("    -machinelist (followed by a full path to a text file containing a list of machines - one machine per line)");
            Console.WriteLine("    -n (followed by trace session name)");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To decode trace file(s):");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("The following parameter arguments must be supplied ->");
            Console.WriteLine("    -decode (specifies the .etl trace files to decode)");
            Console.WriteLine("    -tmf    (specifies the .tmf search path)");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("CDFControl.exe -decode CDFLogFile.etl -tmf c:\\temp\\tmf\\ -o c:\\temp\\parsed.csv");
            Console.WriteLine("CDFControl.exe -decode CDFLogFile1.etl CDFLogFile2.etl CDFLogFile3.etl ");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("Optional parameters:");
            Console.ResetColor();
            Console.WriteLine("    -path     (specifies output path for capturing trace log, if this is used for start trace also use same path for stop trace)");
            Console.WriteLine("    -o        (specifies output csv file for decoding trace)");
            Console.WriteLine("    -mode     (Cicular - 2, Sequential - 1, MulSeq - 8)");
            Console.WriteLine("    -flags    (Hex value describing capture flags)");
            Console.WriteLine("    -level    (Value between 1 - 16, specifying trace level)");
            Console.WriteLine("    -maxlog   (Maximum log file size)");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To decode trace folder containing .etl files:");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("The following parameter arguments must be supplied ->");
            Console.WriteLine("    -folder (specifies the .etl trace folder to decode)");
            Console.WriteLine("    -o      (specifies output csv file for decoding trace)");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("CDFControl.exe -folder c:\\temp -o d:\\test\\cmdline\\test.csv");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To apply parsing filter:");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("The following parameter arguments must be supplied ->");
            Console.WriteLine("    -filter (specifies the .xml files containing parsing filter rules)");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("CDFControl.exe -folder c:\\temp -o d:\\test\\cmdline\\test.csv -filter c:\\CDFControl\\ParsingFilters\\ServerVDA\\DeviceMapping_CDM.xml");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To list all running ETW traces:");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("The following parameter arguments must be supplied alone ->");
            Console.WriteLine("    -l");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To execute command line with no prompts:");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("Add the following parameter to any existing command ->");
            Console.WriteLine("    -noprompt");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("To execute cdfmarker command line by passing a string:");
            Console.ResetColor();
            Console.WriteLine("    -cdfmarker  (specifies the string to be used in the CDF Trace Statement)");
            Console.WriteLine();
        }

        /// <summary>
        /// Output goes through ConsoleWriteLine, so it is silent under -noprompt, as are the footer
        /// and error lines below.
        /// </summary>
        public void DisplayHeader()
        {
            ConsoleWriteLine("");
            ConsoleWriteLine(
                string.Format(
                "{0} v{1}",
                Constants.ApplicationTitle, Version));
            ConsoleWriteLine("");
            ConsoleWriteLine("***************");
            ConsoleWriteLine("");
        }

        public void DisplayFooter()
        {
            ConsoleWriteLine("");
            ConsoleWriteLine(ConsoleColor.Blue,
                Resources.CommandLine_Enter_To_Return);
            ConsoleWriteLine("");
        }

        public void DisplayError(Exception ex)
        {
            ConsoleWriteLine("");
            ConsoleWriteLine(ConsoleColor.Red,
                "{0}", ex.Message);
            ConsoleWriteLine("");
        }

        /// <summary>
        /// Module names are replaced by counters: {"modA": g1, "modB": g2} becomes {"0": g1, "1":
        /// g2} in value order. The service is given the controller option, which InitOption already
        /// changed. Setup starts the remote trace and TearDown stops it.
        /// </summary>
        public void ControlRemoteTrace(string machine, bool start)
        {
            Logger.Instance.Debug("CommandLine: ControlRemoteTrace enter");
            Dictionary<string, Guid> GuidModulesDictionary = new Dictionary<string, Guid>();

            int i = 0;
            foreach (Guid item in GuidModules.Values)
            {
                GuidModulesDictionary.Add((i++).ToString(), item);
            }
            RemoteTracingService remoteTracingService =
                new RemoteTracingService(machine, GuidModulesDictionary, mControllerOption, null);
            remoteTracingService.CollectFiles = true;
            // Progress reported by the service for each server is printed through UpdateStatus as
            // "server: status".
            remoteTracingService.UpdateStatus =
                new RemoteTracingService.UpdateStatusDelegate(this.UpdateStatus);
            if (start)
            {
                remoteTracingService.Setup(null);
            }
            else
            {
                remoteTracingService.TearDown(null);
            }

            Logger.Instance.Debug("CommandLine: ControlRemoteTrace exit");
            
        }

        private void UpdateStatus(string server, string status)
        {
            this.ConsoleWriteLine("{0}: {1}", server, status);
        }

        /// <summary>
        /// The colour is reset after each line, so later plain output is unaffected. Nothing is
        /// written under -noprompt.
        /// </summary>
        private void ConsoleWriteLine(
            ConsoleColor color,
            string format = "",
            params object[] args)
        {
            if (!this.NoPrompt)
            {
                Console.ForegroundColor = color;
                Console.WriteLine(format, args);
                Console.ResetColor();
            }
        }

        private void ConsoleWriteLine(
            string format = "",
            params object[] args)
        {
            if (!this.NoPrompt)
            {
                Console.WriteLine(format, args);
            }
        }

        /// <summary>
        /// Each Etl2CsvConsumer calls this from its own thread when it ends, so the counter is
        /// changed under a lock. With three files, the third call sets mTaskEvt and releases
        /// ParseToFile. An AutoResetEvent stays signalled until a wait consumes it, so a set before
        /// WaitOne is not lost.
        /// </summary>
        public void Task_Completed()
        {
            lock (this)
            {
                mThreadCounter++;
                if (mThreadCounter == this.EtlFiles.Length && mTaskEvt != null)
                {
                    mTaskEvt.Set();
                }
            }
        }

        /// <summary>
        /// Session names come from EtwMethods.ListETWSession and are printed one per line, with
        /// nothing printed under -noprompt.
        /// </summary>
        public void ListETWSessions()
        {
            this.ConsoleWriteLine("");
            this.ConsoleWriteLine(Resources.CommandLine_Runnning_Traces);
            this.ConsoleWriteLine("");
            this.ConsoleWriteLine("");

            foreach (string session in EtwMethods.ListETWSession())
            {
                this.ConsoleWriteLine(
                    "{0}",
                    session);
            }
        }

        /// <summary>
        /// An empty result from the file prompt means nothing was chosen, and the current rules are
        /// left unchanged.
        /// </summary>
        public void LoadParsingFilter()
        {
            string sFileName = Utility.PromptSelectingFile(Resources.FilterRuleFilter);
            if (string.IsNullOrEmpty(sFileName))
                return;
            ParsingFilterRulesStore.Instance.Load(sFileName);
        }
            

        /// <summary>
        /// Starts one Etl2CsvConsumer per -decode file and waits for all of them. Without -o, each
        /// CSV goes beside its input: "c:\t\a.etl" gives "c:\t\a" + suffix + ".csv". With -o
        /// "d:\o\r.csv", every output is "d:\o\r" + suffix + ".csv", and the names differ only in
        /// the suffix built from the file index. Cutting 4 characters assumes a 4-character
        /// extension such as ".etl" or ".csv".
        /// </summary>
        public void ParseToFile()
        {
            string path = null;
            string file = null;

            if (string.IsNullOrEmpty(OutputTraceFile))
            {
                // This first path is used only for CreateParseInfo. Without -o, the loop
                // recomputes path and file for each input.
                path = Path.GetDirectoryName(Path.GetFullPath(EtlFiles[0])) + "\\";
            }
            else
            {
                path = Path.GetDirectoryName(OutputTraceFile) + "\\";
                file = OutputTraceFile.Substring(OutputTraceFile.LastIndexOf('\\') + 1);
            }
            
            Logger.Instance.Debug("CommandLine: ParseToFile start index:" + (EtlFiles[0].LastIndexOf('\\') + 1) +
                                  " end:" + (EtlFiles[0].Length - 4));
            Logger.Instance.Debug(" length:" +  EtlFiles[0].Length + " file:" + EtlFiles[0]);

            LogTraceInfoUtil.Instance.CreateParseInfo(path, Constants.ParseMethodCmdParseToFile);
            TraceConsumer[] consumer = new Etl2CsvConsumer[EtlFiles.Length];
            uint fileIndex = 0;
            // The event exists before any consumer starts, so Task_Completed finds it non-null
            // even when a worker finishes at once.
            mTaskEvt = new AutoResetEvent(false);
            
            foreach (string item in EtlFiles)
            {
                if (string.IsNullOrEmpty(OutputTraceFile))
                {
                    path = Path.GetDirectoryName(Path.GetFullPath(EtlFiles[fileIndex])) + "\\";
                    file = EtlFiles[fileIndex].Substring(EtlFiles[fileIndex].LastIndexOf('\\') + 1);
                }

                string fileSuffix = Utility.formatFileNameSuffix(fileIndex);
                string outputFileName = Path.Combine(path,
                                                     file.Substring(0, file.Length - 4)
                                                     + fileSuffix + ".csv");
                Logger.Instance.Debug(
                                      "CommandLine: ParseToFile parse file:" + item
                                      + " input csvfile:" + outputFileName
                + " ouput csvfile:" + outputFileName);
                ConsoleWriteLine("");
                ConsoleWriteLine("Parse file:{0} ouput csvfile:{1}*.csv",
                                 item,
                                 outputFileName.Substring(0, outputFileName.Length - 4));

                Etl2CsvConsumer etlConsumer = new Etl2CsvConsumer(new string[] { item }, outputFileName, 0);
                // The completion callback is attached before Start, so a worker that ends quickly
                // still reports in.
                etlConsumer.TraceWorkerComplete = new TraceConsumer.WorkerCompleteCallback(Task_Completed);
                etlConsumer.Start();

                consumer[fileIndex++] = etlConsumer;
            }

            // Blocks until Task_Completed has counted one completion per entry in EtlFiles.
            mTaskEvt.WaitOne();
            
            LogTraceInfoUtil.Instance.LogParseInfo(mConsumerOption, null);
            Thread.Sleep(1000);
            this.ConsoleWriteLine(Resources.Common_Done);
        }

        /// <summary>
        /// Decodes every .etl file in the -folder path through a thread pool that writes to
        /// OutputTraceFile. Up to 250 files use 4 threads, 251 to 500 use 8, and above 500, up to
        /// Multi_Parsing_Max_Support_Etls, use 16. A folder of 300 files gets 8. Beyond the limit,
        /// a message is printed and nothing is decoded.
        /// </summary>
        public void ParseFolderToFile()
        {
            Logger.Instance.Debug("CommandLine: ParseFolderToFile: enter");
            string[] files = Utility.GetSortedEtlFiles(ParseFolderPath, null);
            for (int i = 0; i < files.Length; ++i)
            {
                Logger.Instance.Info("logger: Selected files to parse: i:" + i + " =" + files[i]);
            }
            if (files.Length <= 250)
            {
                mMaxNumberOfParsingThreads = 4;
            }
            else if (files.Length > 250 && files.Length <= 500)
            {
                mMaxNumberOfParsingThreads = 8;
            }
            else if (files.Length > 500 && files.Length <= Constants.Multi_Parsing_Max_Support_Etls)
            {
                mMaxNumberOfParsingThreads = 16;
            }
            else
            {
                string message = String.Format(Resources.Csv_Parse_Exceed_Max_File_Count, Constants.Multi_Parsing_Max_Support_Etls);
                ConsoleWriteLine("");
                ConsoleWriteLine(message);
                return;
            }

            LogTraceInfoUtil.Instance.CreateParseInfo(OutputTraceFile, Constants.ParseMethodCmdParseToFolder);
            ConsumerThreadPool threadPool = new ConsumerThreadPool(files, this.OutputTraceFile, this.mMaxNumberOfParsingThreads,
                new myTaskCallBack(TaskCallBack), new myStatusCallBack(StatusUpdateCallBack));
            threadPool.start();
            // Returns only once the pool reports all its consumers finished. Only then is the
            // parse info logged and "done" printed.
            threadPool.WaitForConsumers();

            //save parse info file
            LogTraceInfoUtil.Instance.LogParseInfo(mConsumerOption, null);
            Thread.Sleep(1000);

            this.ConsoleWriteLine("");
            this.ConsoleWriteLine(Resources.Common_Done);
            Logger.Instance.Debug("CommandLine: ParseFolderToFile: exit");
        }

        /// <summary>
        /// Writes the status on the bottom visible row and then puts the cursor back, so the
        /// scrolling output keeps its place. It bypasses ConsoleWriteLine, so it also shows under
        /// -noprompt.
        /// </summary>
        private void StatusUpdateCallBack(object statusMsg)
        {
            string parseStatusMsg = statusMsg as string;
            int currentCursorLeft = Console.CursorLeft;
            int currentCursorTop = Console.CursorTop;
            Console.SetCursorPosition(0, Console.WindowTop + Console.WindowHeight - 1);
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write(parseStatusMsg);
            Console.ResetColor();
            Console.SetCursorPosition(currentCursorLeft, currentCursorTop);
        }

        /// <summary>
        /// Runs on a pool thread for each group of files. It prints the planned outputs, starts
        /// that context's consumer and, when the consumer has a signal event, blocks on it, so the
        /// pool thread stays busy until its decode ends.
        /// </summary>
        private void TaskCallBack(object threadContext)
        {
            this.ConsoleWriteLine("");
            ConsumerThreadContext context = threadContext as ConsumerThreadContext;
            for (int j = 0; j < context.fileCount; ++j)
            {
                this.ConsoleWriteLine(
                    "Thread num:{0} preparing to Decode {1} file(s) to {2}*.csv",
                    context.threadNum, context.FileName[j], context.csvFileName.Substring(0, context.csvFileName.Length - 4));
            }
            context.consumer.Start();
            if (context.consumer.mEtlParseWorkerSignalEvent != null)
            {
                this.ConsoleWriteLine("Waiting for thread num:{0} to finish...", context.threadNum);
                context.consumer.mEtlParseWorkerSignalEvent.WaitOne();
            }
        }

        /// <summary>
        /// Prepares the log folder and its capture-info subfolder, copies the -guids file there,
        /// and writes the start time. It then starts the ETW session named by SessionName, enables
        /// each GUID and the default module, and finally starts the WMI query. A GUID that fails to
        /// enable is reported and skipped, while any other failure is printed and rethrown.
        /// </summary>
        public void StartLocalTrace()
        {
            Logger.Instance.Debug("CommandLine: StartLocalTrace enter:");

            string tempFolder;
            try
            {
                tempFolder = FileUtil.Instance.GetPathName(mControllerOption.LogPath, true);
                // create folder
                FileUtil.TryCreateFolder(tempFolder);

                Logger.Instance.Debug("CommandLine: StartLocalTrace tempFolder:" + tempFolder);
                string captureInfoFolder = Path.Combine(tempFolder, Resources.FolderName_CaptureInfo);
                FileUtil.TryCreateFolder(captureInfoFolder);
                Logger.Instance.Debug("CommandLine: StartLocalTrace captureInfoFolder:" + captureInfoFolder);
                // copy ctl file to local folder
                string selectedProvidersFile = Path.Combine(captureInfoFolder, Resources.Realtime_Trace_CustomizedProviderFileName);
                // The third argument lets File.Copy overwrite a providers file left from an
                // earlier capture in the same folder.
                File.Copy(GuidPath, selectedProvidersFile, true);
                Logger.Instance.Debug("CommandLine: StartLocalTrace selectedProvidersFile:" + selectedProvidersFile);
                // create capture session overview file
                FormMain.mTraceStartTime = DateTime.Now.ToString("HH:mm:ss tt");
                StreamWriter myWriter = new StreamWriter(
                    new StringBuilder(captureInfoFolder)
                    .Append("\\")
                    .Append(Resources.FileName_StartTraceSessionInfo)
                    .ToString(), false);
                myWriter.WriteLine("[Controller Options]");
                myWriter.WriteLine(string.Format(
                                       "{0,-25} {1,-25}",
                                       "CDF Capture Start Time", FormMain.mTraceStartTime));
                myWriter.Close();
                Logger.Instance.Debug("CommandLine: StartLocalTrace traceSessionInfoFile close");

                EtwController logController = new EtwController(mControllerOption, SessionName);
                logController.Start();
                ConsoleWriteLine(Resources.Trace_Start);
                ConsoleWriteLine(Resources.Trace_Path_Hint, mControllerOption.LogPath);


                foreach (Guid guid in GuidModules.Values)
                {
                    // On failure, the last Win32 error is read straight away to describe why the
                    // provider could not be enabled.
                    bool succeeded = logController.EnableModule(guid);
                    Logger.Instance.DebugFormat("Enable module {0} {1}", guid, succeeded ? "success" : "fail");
                    if (!succeeded)
                    {
                        ConsoleWriteLine(
                            string.Format(Resources.CommandLine_StartTrace_For_Providers, 
                            guid,
                            new Win32Exception(Marshal.GetLastWin32Error()).Message));
                    }
                }

                logController.EnableDefaultModule();
            }
            catch (Exception ex)
            {
                
                Win32Exception win32Exception = ex as Win32Exception;
                if (win32Exception != null && win32Exception.NativeErrorCode == 183) // already exists
                {
                    ConsoleWriteLine(Resources.Realtime_TaskRunning);
                }
                else
                {
                    ConsoleWriteLine(Resources.CommandLine_StartTrace_Fail);
                }
                // Rethrowing after the message lets the caller see the failure, and the WMI query
                // below is then never started.
                throw ex;
            }

            // The WMI query starts only after the ETW session and its providers were set up
            // without an exception.
            try
            {
                myWmiQuery = new CDFWMIQuery(mControllerOption);
                myWmiQuery.start();
            }
            catch (Exception ex)
            {
                ConsoleWriteLine(Resources.CommandLine_Collect_Session_Failed);
                throw ex;

            }
            Logger.Instance.Debug("CommandLine: StartLocalTrace exit");

        }

        /// <summary>
        /// Stops the local session named by SessionName (the -stop of the command line and the
        /// window's Trace - Stop), and the process monitor this process started with it.
        /// </summary>
        public void StopLocalTrace()
        {
            FormMain.mTraceStopTime = DateTime.Now.ToString("HH:mm:ss tt");
            try
            { 
                // The session is stopped with the most recent trace folder under the controller's
                // log path, so a stop run uses the same -path as the matching start.
                string path = Utility.GetMostRecentTraceFolder(this.mControllerOption);
                EtwController.StopExistingSession(SessionName, path, mControllerOption);
                Logger.Instance.Debug("CommandLine: done stopExistingSession ");

                // A process that only ran -stop never called StartLocalTrace, finds this null, and
                // stops only the ETW session.
                if (myWmiQuery != null)
                {
                    if (myWmiQuery.isRunning)
                    {
                        myWmiQuery.stop();
                    }
                    myWmiQuery = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("CommandLine: Stop exception: " + Resources.CommandLine_StopTrace_Fail + " ex:" + ex.Message);
                this.ConsoleWriteLine(Resources.CommandLine_StopTrace_Fail);
                throw ex;
            }
            this.ConsoleWriteLine(Resources.Trace_Stop);
        }

        /// <summary>
        /// Reads the -generatehpc file from the line containing "pTraceMessages" to the first line
        /// that is "};". Each line with at least four comma-separated fields becomes a TraceMessage
        /// keyed 0, 1, 2 and so on. The table is saved through the HPC format option, and errors
        /// are logged, printed and rethrown.
        /// </summary>
        private void GenerateHPCFormat()
        {
            try
            {
                Hashtable table = new Hashtable(256);
                using System.IO.StreamReader reader = new System.IO.StreamReader(HPCFile);
                // The reader, declared with a using declaration, is disposed when the try block
                // exits, after the table has been saved.
                bool startReading = false;
                uint key = 0;
                while (reader.Peek() != -1)
                {
                    string line = reader.ReadLine();
                    
                    // The flag is set before the same line is split, so the "pTraceMessages" line
                    // itself is parsed too, and it is kept only if it has four fields.
                    if (line.Contains("pTraceMessages"))
                    {
                        startReading = true;
                    }
                    if (startReading && line.Trim().Equals("};"))
                    {
                        break;
                    }
                    if (startReading)
                    {
                        char[] splittingChar = { ',' };
                        char[] charsToTrim = { '"' };
                        string separator = ",";
                        // Fields after the third are joined again with commas, so commas inside
                        // the format text survive. The line "g", 5, 3, "A %d, B" gives guid g,
                        // control code 5, level 3 and format A %d, B once the quotes are trimmed.
                        string[] split_line = line.Split(splittingChar, StringSplitOptions.RemoveEmptyEntries);
                        if (split_line.Length >= 4)
                        {
                            string guid_string = split_line[0].Trim().Trim(charsToTrim);
                            string decimal_controlcode = split_line[1].Trim().Trim(charsToTrim);
                            string decimal_loglevel = split_line[2].Trim().Trim(charsToTrim);
                            string format = string.Join(separator, split_line, 3, split_line.Length - 3);
                            format = format.Trim().Trim(charsToTrim);
                            // Rows whose GUID field is NULL are skipped without using up a key, so
                            // keys stay consecutive.
                            if (!guid_string.Equals("NULL"))
                            {
                                CDFControl.HPC.TraceMessage message = new CDFControl.HPC.TraceMessage("", guid_string, "", decimal_controlcode, decimal_loglevel, format);
                                table.Add(key, message);
                                key++;
                            }
                        }
                    }
                }
                HPCFormatOption option = OptionUtil.Instance.GetHPCFormatOption();
                option.HPCFormatTable = table;
                option.Save();
                ConsoleWriteLine(
                        String.Format(Resources.CommandLine_HPC_Generate_Complete, option.HPCFormatTable.Count));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error in generate HPC predefined Format. ", ex);
                ConsoleWriteLine(Resources.CommandLine_HPC_Generated_Fail);
                throw ex;
            }
        }

        #endregion
    }
}
