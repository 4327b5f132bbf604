/*
 * Builds one shared in-memory index of processes from a process-info file and answers process-id
 * lookups against it. Both read methods first call reIntialize, so each load replaces all earlier
 * data. ParseFile keeps "p" records in mProcessInfo, deduplicated by pid plus creation date. It
 * passes every parsed record to AddProcess, which fills the pid map, the session-to-pid map, the
 * pid-to-session lists and svchost service names. When the named file is missing,
 * ReadProcessInfoFileEx builds records from ETL file names instead. getSidByPid and getProcessName
 * then read these maps. Only creation of the instance is locked; the maps are used without
 * locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CDFControl
{
    /// <summary>
    /// Use for get any process see which session when on time
    /// </summary>
    public sealed class SessionParse
    {
        // variable
        private List<ProcessInfo> mProcessInfo = new List<ProcessInfo>();

        /// <summary>
        /// Maps a pid to the positions in mProcessInfo where its records were appended.
        /// </summary>
        private Dictionary<uint, List<uint>> pidToLogTableIndexMap = new Dictionary<uint, List<uint>>();
        /// <summary>
        /// The key is "pid@creationDate". A repeated key makes ParseFile overwrite the earlier list
        /// entry instead of appending a new one.
        /// </summary>
        private Dictionary<string, uint> gPidTimestampToIndex = new Dictionary<string, uint>();
        private Dictionary<uint, List<ProcessInfo>> mSessionProcess = new Dictionary<uint, List<ProcessInfo>>();

        /// <summary>
        /// Holds one entry per pid: the first record seen, whose TerminationDate is refreshed by
        /// later records for that pid.
        /// </summary>
        private Dictionary<uint, ProcessInfo> mProcessInfoIndexMap = new Dictionary<uint, ProcessInfo>();

        /// <summary>
        /// Maps a session id to a pid-to-record map. Within one session, the first record for a pid
        /// is kept.
        /// </summary>
        private Dictionary<uint, Dictionary<uint, ProcessInfo>> mProcessInfoSessionMap = new Dictionary<uint, Dictionary<uint, ProcessInfo>>();

        /* Several ids are composed of numbers since version 9.0.
         * We need a two-way map between pid and sid. 
         */
        private Dictionary<uint, List<uint>> mSid2PidMap = new Dictionary<uint, List<uint>>();
        /// <summary>
        /// Lists each pid's distinct session ids in the order first seen; getSidByPid uses the
        /// first one.
        /// </summary>
        private Dictionary<uint, List<uint>> mPid2SidMap = new Dictionary<uint, List<uint>>();
        /// <summary>
        /// Holds a "(service)" suffix per svchost pid, which getProcessName appends to the caption.
        /// </summary>
        private Dictionary<uint, string> mPid2SvcMap = new Dictionary<uint, string>();

        /// <summary>
        /// Internal variable and function
        /// </summary>
        public bool isProcessInfoIn { get; set; }
        /// <summary>
        /// Set to true only when a process-info file was found and parsing began. isProcessInfoIn
        /// is set only when parsing mapped at least one pid.
        /// </summary>
        public bool isLoaded { get; set; }

        /// <summary>
        /// This public field and the FileName property expose the same value. The read methods
        /// overwrite it on each load.
        /// </summary>
        public string _fileName;
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        /// <summary>
        /// The constructor is private, so the only instance comes from Instance.
        /// </summary>
        private SessionParse()
        {
            isProcessInfoIn = false;
            isLoaded = false;
        }

        /// <summary>
        /// Empties every collection and resets both flags. Without this, records from an earlier
        /// file would mix with the next one.
        /// </summary>
        public void reIntialize()
        {
            mProcessInfo.Clear();
            pidToLogTableIndexMap.Clear();
            gPidTimestampToIndex.Clear();
            mSessionProcess.Clear();

            mProcessInfoIndexMap.Clear();

            mProcessInfoSessionMap.Clear();

            mSid2PidMap.Clear();
            mPid2SidMap.Clear();
            mPid2SvcMap.Clear();

            isLoaded = false;
            isProcessInfoIn = false;
        }
        /// <summary>
        /// Get Session ID by Process ID
        /// </summary>
        public int getSidByPid(int processid)
        {
            /* processid --> pid
             * return sessionid --> sid
             */

            uint pid = (uint)processid;
            // The first session recorded for the pid wins. For example, pid 1234 seen in session 0
            // and then session 2 returns 0.
            if (mPid2SidMap.ContainsKey(pid))
            {
                uint sid = mPid2SidMap[pid][0];
                // This lookup cannot miss, because AddProcess adds a (pid, sid) pair to
                // mPid2SidMap and to mProcessInfoSessionMap together.
                ProcessInfo pinfo = mProcessInfoSessionMap[sid][pid];
                if (!pinfo.isTracingProcess)
                {
                    // Mark this process tracing info manully by CDF.
                    pinfo.isTracingProcess = true;
                    // The edited record is stored back, so the mark stays in the session map.
                    mProcessInfoSessionMap[sid][pid] = pinfo;
                }

                return Convert.ToInt32(sid);
            }
            else
            {
                return Constants.SessionUnknown;
            }
        }

        /// <summary>
        /// Get Process Name by Process ID
        /// </summary>
        public string getProcessName(int processid)
        {
            uint pid = (uint)processid;
            // For svchost processes the service suffix is appended. For example, caption
            // "svchost.exe" with a command line ending in "-k netsvcs" returns
            // "svchost.exe(netsvcs)". A pid that was never recorded gives "Unknown".
            if (mProcessInfoIndexMap.ContainsKey(pid))
            {
                ProcessInfo pinfo = mProcessInfoIndexMap[pid];

                // Add service name for svchost.exe
                if (mPid2SvcMap.ContainsKey(pinfo.ProcessId))
                {
                    return pinfo.Caption + mPid2SvcMap[pinfo.ProcessId];
                }
                return pinfo.Caption;
            }
            return "Unknown";
        }

        /// <summary>
        /// Appends index to the pid's list, creating the list the first time the pid appears.
        /// </summary>
        private void AddPid2LogTableIndex(uint pid, uint index)
        {
            List<uint> tmplist;
            if (pidToLogTableIndexMap.ContainsKey(pid))
            {
                tmplist = pidToLogTableIndexMap[pid];
                tmplist.Add(index);
                pidToLogTableIndexMap[pid] = tmplist;
            }
            else
            {
                tmplist = new List<uint>();
                tmplist.Add(index);
                pidToLogTableIndexMap[pid] = tmplist;
            }
        }


        /// <summary>
        /// Returns the live list, not a copy, so a later reIntialize or load changes what the
        /// caller holds. The two map getters below behave the same way.
        /// </summary>
        public List<ProcessInfo> GetAllProcessor()
        {
            return mProcessInfo;
        }

        public Dictionary<uint, Dictionary<uint, ProcessInfo>> GetSessionMap()
        {
            return this.mProcessInfoSessionMap;
        }

        public Dictionary<uint, ProcessInfo> GetProcessMap()
        {
            return this.mProcessInfoIndexMap;
        }

        /// <summary>
        /// For a pid seen before, only TerminationDate is taken from the new record. The other maps
        /// each ignore entries they already contain, so the same record can be added more than
        /// once.
        /// </summary>
        public void AddProcess(ProcessInfo processInfo)
        {
            if (!mProcessInfoIndexMap.ContainsKey(processInfo.ProcessId))
            {
                mProcessInfoIndexMap[processInfo.ProcessId] = processInfo;
            }
            else
            {
                ProcessInfo p = mProcessInfoIndexMap[processInfo.ProcessId];
                p.TerminationDate = processInfo.TerminationDate;
                mProcessInfoIndexMap[processInfo.ProcessId] = p;
            }

            /* Handle mProcessInfoSessionMap, mPid2SidMap, mPid2SvcMap.
             * These maps are designed to translate Pid to Sid and Service Name.
             */

            if (mProcessInfoSessionMap.ContainsKey(processInfo.SessionId))
            {
                if (!mProcessInfoSessionMap[processInfo.SessionId].ContainsKey(processInfo.ProcessId))
                {
                    mProcessInfoSessionMap[processInfo.SessionId].Add(processInfo.ProcessId, processInfo);
                }
            }
            else
            {
                Dictionary<uint, ProcessInfo> sessionProcesses = new Dictionary<uint, ProcessInfo>();
                sessionProcesses[processInfo.ProcessId] = processInfo;
                mProcessInfoSessionMap.Add(processInfo.SessionId, sessionProcesses);
            }

            // Using pid to lookup sid, and result might be multiple answer in very rare case.
            // multiple answer case seems only exist for services.
            if (mPid2SidMap.ContainsKey(processInfo.ProcessId))
            {
                if (!mPid2SidMap[processInfo.ProcessId].Contains(processInfo.SessionId))
                    mPid2SidMap[processInfo.ProcessId].Add(processInfo.SessionId);
            }
            else
            {
                List<uint> tmp = new List<uint>();
                tmp.Add(processInfo.SessionId);
                mPid2SidMap.Add(processInfo.ProcessId, tmp);
            }

            // Try to figure out what is services for svchost.exe
            if (processInfo.Caption.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase) ||
                processInfo.Caption.Equals("ctxsvchost.exe", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first svchost record for a pid sets its service. The service is the
                // last space-separated word of the command line, so a trailing space yields "()".
                if (!mPid2SvcMap.ContainsKey(processInfo.ProcessId))
                {
                    string[] words = processInfo.CommandLine.Split(' ');
                    string service = '(' + words[words.Length - 1] + ')';
                    mPid2SvcMap.Add(processInfo.ProcessId, service);
                }
            }
        }

        // parse file
        public bool ReadProcessInfoFile(string filePath)
        {
            // State is cleared before the file checks, so a false result leaves the index empty
            // and isLoaded false.
            reIntialize();
            // Init process list and max session id
            string sysInfoFile = Utility.GetSysInfoFile(filePath);
            if (string.IsNullOrEmpty(sysInfoFile))
            {
                return false;
            }
            // The file found by Utility.GetSysInfoFile is looked for inside the filePath
            // directory.
            _fileName = Path.Combine(filePath, sysInfoFile);
            if (!File.Exists(_fileName))
            {
                return false;
            }
            isLoaded = true;
            ParseFile();
            return true;
        }

        /// <summary>
        /// Loads the named file if it exists; otherwise it scans that file's directory for names
        /// like "app.exe-2-4120-1-7.etl". That example gives Caption "app", SessionId 2 and
        /// ProcessId 4120. A number that fails TryParse leaves 0. In this fallback, isLoaded stays
        /// false and isProcessInfoIn is not set.
        /// </summary>
        public void ReadProcessInfoFileEx(String fileName)
        {
            reIntialize();
            _fileName = fileName;
            if (File.Exists(_fileName))
            {
                isLoaded = true;
                ParseFile();
            }
            else
            {
                // Check if *.exe-0-*.etl exist
                Regex exeSession0FileRegx = new Regex("(\\w+)\\.exe-(\\d+)-(\\d+)-(\\d+)-(\\d+)\\.etl", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                // The directory must exist, or Directory.GetFiles throws and the exception reaches
                // the caller.
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(fileName)))
                {
                    string fileBaseName = Path.GetFileName(file);
                    Match matches = exeSession0FileRegx.Match(fileBaseName);
                    if (matches.Success)
                    {
                        ProcessInfo p = new ProcessInfo();
                        p.Caption = matches.Groups[1].Value;
                        UInt32.TryParse(matches.Groups[2].Value, out p.SessionId);
                        UInt32.TryParse(matches.Groups[3].Value, out p.ProcessId);

                        AddProcess(p);
                    }
                }
            }
        }

        // parse method
        private void ParseFile()
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (StreamReader streamReader = new StreamReader(new FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Counts records appended to mProcessInfo, not file lines, so it always equals the
                // list position of the next append.
                uint lineCounter = 0;
                string content;
                while ((content = streamReader.ReadLine()) != null)
                {
                    StringBuilder gPidTimestamp = new StringBuilder(); // Combination of Pid and Timestamp
                    string[] columns = content.Split(Constants.ProcessFileSeparator.ToCharArray());

                    // Lines whose column count matches neither expected layout are skipped
                    // silently.
                    if ((columns.Length == Constants.ProcessFileColumns) || (columns.Length == Constants.ProcessFileColumnsWithModules))
                    {

                        // processInfo
                        if (columns[0] == "p")
                            if (!columns[1].Equals(Constants.ProcessCreateDeleteHeader))
                            {
                                try
                                {
                                    // parse values to processInfo
                                    ProcessInfo processInfo = ProcessUtil.parseFiletoProcessInfo(columns);
                                    // Pid plus creation date identifies one process instance,
                                    // because a pid can be reused by a later process.
                                    gPidTimestamp.AppendFormat("{0}@{1}", processInfo.ProcessId, processInfo.CreationDate);

                                    if (columns[1].Equals(Constants.ProcessSnapshot) || columns[1].Equals(Constants.ProcessCreation))
                                    {
                                        // For example, a creation line and then a deletion line
                                        // for pid 500 with the same creation date leave one list
                                        // entry, holding the deletion record.
                                        if (!gPidTimestampToIndex.ContainsKey(gPidTimestamp.ToString()))
                                        {
                                            AddPid2LogTableIndex(processInfo.ProcessId, lineCounter);
                                            mProcessInfo.Add(processInfo);
                                            gPidTimestampToIndex[gPidTimestamp.ToString()] = lineCounter;
                                            lineCounter++;
                                        }
                                        else
                                        {
                                            uint index = gPidTimestampToIndex[gPidTimestamp.ToString()];
                                            mProcessInfo[Convert.ToInt32(index)] = processInfo;
                                        }
                                    }
                                    else if (columns[1].Equals(Constants.ProcessDeletion))
                                    {
                                        // Deletion lines follow the same rule, so the list keeps
                                        // the latest line seen for each process instance.
                                        if (!gPidTimestampToIndex.ContainsKey(gPidTimestamp.ToString()))
                                        {
                                            AddPid2LogTableIndex(processInfo.ProcessId, lineCounter);
                                            mProcessInfo.Add(processInfo);
                                            gPidTimestampToIndex[gPidTimestamp.ToString()] = lineCounter;
                                            lineCounter++;
                                        }
                                        else
                                        {
                                            uint index = gPidTimestampToIndex[gPidTimestamp.ToString()];
                                            mProcessInfo[Convert.ToInt32(index)] = processInfo;
                                        }
                                    }

                                    // Every parsed "p" line goes to AddProcess, including one
                                    // whose type matched neither branch above.
                                    AddProcess(processInfo);
                                }
                                catch (Exception e)
                                {
                                    // A line that fails to parse is reported on the console and
                                    // skipped; the rest of the file is still read.
                                    Console.WriteLine(e.Message);
                                }
                            }
                    }
                }
            }
            // Parsing succeeded for lookups only if at least one pid reached the pid-to-session
            // map.
            if (mPid2SidMap.Count != 0)
                isProcessInfoIn = true;
        }

        private static object syncRoot = new Object();
        /// <summary>
        /// The volatile field with a re-check inside the lock means concurrent first calls create
        /// only one instance.
        /// </summary>
        private static volatile SessionParse instance;

        /* Public access point
         * Instance - Get one Instance ananymouse by all external call
         */
        public static SessionParse Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new SessionParse();
                    }
                }
                return instance;
            }
        }

    }
}
