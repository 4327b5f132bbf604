/*
 * Holds user-editable settings in three XmlSetting subclasses: trace-controller options,
 * trace-consumer options and miscellaneous UI options. Almost every setter stores its value and
 * then raises the inherited IsDirt flag. The constructors assign their defaults through those
 * setters, so building an object also raises the flag. ControllerOption.LogEtlFile and
 * DotNetforPVS do not touch IsDirt. ConsumerOption also applies its two highlight flags to
 * DataGridView rows, choosing colours from each row's trace-class cell.
 */
using System;
using System.Windows.Forms;

using CDFControl.Trace;

namespace CDFControl
{
    /// <summary>
    /// Holds trace-session controller settings: log file mode and location, enable flags and level,
    /// buffer sizing and file numbering. Clone gives callers a copy they can edit without changing
    /// this instance.
    /// </summary>
    public class ControllerOption : XmlSetting, ICloneable
    {
        #region Field
        // EtlFile display
        private string _LogEtlFile = Properties.Resources.CDFControl_Default_EtlFile;

        // LogFile path
        private LogFileModes _LogFileMode;
        private UInt32 _MaxLogSize;
        private string _LogPath;
        private string _StartupEtlPath;

        // Provider for event trace
        private bool _EnableRealTime;

        // BufferSize
        private UInt32 _Flags;
        private UInt32 _Level;
        // Buffer size
        private bool _UseDefBufSettings;
        private UInt32 _EventBufferSize;
        private UInt32 _MinimumBuffers;
        /// <summary>
        /// Backs the MaximumBuffers property; the field name is spelled differently from the
        /// property.
        /// </summary>
        private UInt32 _MaxmumBuffers;
        private UInt32 _FlushTimer;

        // Additional process options
        private bool _FileNumbersEnabled;
        private UInt32 _FileNumbers;
        #endregion

        #region Interface

        /// <summary>
        /// Every property except LogEtlFile and DotNetforPVS is set through a setter that raises
        /// IsDirt. The buffer defaults come from resource strings rather than literals.
        /// </summary>
        public ControllerOption()
        {
            // LogFile Settings
            LogFileMode = LogFileModes.EVENT_TRACE_FILE_MODE_NEWFILE;
            MaxLogSize = 50;
            LogPath = Application.StartupPath;
            StartupEtlPath = "";

            EnableRealTime = false;
            // All 32 flag bits are set by default.
            Flags = UInt32.MaxValue;
            Level = 0x00000010;

            // Buffer Settings
            UseDefBufSettings = true;
            // UInt32.Parse throws FormatException or OverflowException if a resource string is not
            // a whole number in the 0 to 4294967295 range. That makes the constructor itself fail.
            EventBufferSize = UInt32.Parse(Properties.Resources.Default_EventBufferSize);
            MinimumBuffers = UInt32.Parse(Properties.Resources.Default_MinimumBuffers);
            MaximumBuffers = UInt32.Parse(Properties.Resources.Default_MaximumBuffers);
            FlushTimer = UInt32.Parse(Properties.Resources.Default_FlushTimer);
            DotNetforPVS = false;

            // Optinos tab
            FileNumbersEnabled = false;
            FileNumbers = 10;
        }

        /// <summary>
        /// Unlike the other setters, this one leaves IsDirt alone, so changing only the displayed
        /// ETL file does not mark the settings changed.
        /// </summary>
        public string LogEtlFile
        {
            get
            {
                return _LogEtlFile;
            }
            set
            {
                _LogEtlFile = value;
            }
        }

        public LogFileModes LogFileMode
        {
            get
            {
                return _LogFileMode;
            }
            set
            {
                _LogFileMode = value;
                IsDirt = true;
            }
        }

        public UInt32 MaxLogSize
        {
            get
            {
                return _MaxLogSize;
            }
            set
            {
                _MaxLogSize = value;
                IsDirt = true;
            }
        }

        public string LogPath
        {
            get
            {
                return _LogPath;
            }
            set
            {
                _LogPath = value;
                IsDirt = true;
            }
        }

        public string StartupEtlPath
        {
            get
            {
                return _StartupEtlPath;
            }
            set
            {
                _StartupEtlPath = value;
                IsDirt = true;
            }
        }

        public bool EnableRealTime
        {
            get
            {
                return _EnableRealTime;
            }
            set
            {
                _EnableRealTime = value;
                IsDirt = true;
            }
        }

        public UInt32 Flags
        {
            get
            {
                return _Flags;
            }
            set
            {
                _Flags = value;
                IsDirt = true;
            }
        }

        public UInt32 Level
        {
            get
            {
                return _Level;
            }
            set
            {
                _Level = value;
                IsDirt = true;
            }
        }

        public bool UseDefBufSettings
        {
            get
            {
                return _UseDefBufSettings;
            }
            set
            {
                _UseDefBufSettings = value;
                IsDirt = true;
            }
        }

        public UInt32 EventBufferSize
        {
            get
            {
                return _EventBufferSize;
            }
            set
            {
                _EventBufferSize = value;
                IsDirt = true;
            }
        }

        public UInt32 MinimumBuffers
        {
            get
            {
                return _MinimumBuffers;
            }
            set
            {
                _MinimumBuffers = value;
                IsDirt = true;
            }
        }

        /// <summary>
        /// Reads and writes _MaxmumBuffers.
        /// </summary>
        public UInt32 MaximumBuffers
        {
            get
            {
                return _MaxmumBuffers;
            }
            set
            {
                _MaxmumBuffers = value;
                IsDirt = true;
            }
        }

        public UInt32 FlushTimer
        {
            get
            {
                return _FlushTimer;
            }
            set
            {
                _FlushTimer = value;
                IsDirt = true;
            }
        }

        /// <summary>
        /// This is an auto-property with no IsDirt update, so changing it alone does not flag the
        /// object as modified.
        /// </summary>
        public bool DotNetforPVS { get; set; }

        public bool FileNumbersEnabled
        {
            get
            {
                return _FileNumbersEnabled;
            }
            set
            {
                _FileNumbersEnabled = value;
                IsDirt = true;
            }
        }

        public UInt32 FileNumbers
        {
            get
            {
                return _FileNumbers;
            }
            set
            {
                _FileNumbers = value;
                IsDirt = true;
            }
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone makes a shallow copy of every instance field, including those declared
        /// in XmlSetting. The fields declared here are value types or strings, so editing the
        /// copy's properties does not affect the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion
    }

    /// <summary>
    /// Holds trace-consumer settings: TMF location and download mode, session cache and conversion
    /// behaviour, CSV splitting and grid highlighting. toggleHighlight applies the two highlight
    /// flags to rows of a trace grid.
    /// </summary>
    public class ConsumerOption : XmlSetting
    {
        #region Field
        private string _TMFPath;
        private bool _UseDynamicTMF;

        private bool _FlushSessionCache;
        private bool _LoadTraceForFileConvert;

        // CSV Options
        private bool _SeparateCsvOutput;
        private UInt32 _SeparateCsvLine;

        // Flags for GUI view
        private bool _ErrorHighlight;
        private bool _AOTHighlight;

        // Upgradeable
        private string mInternalTMFUrl = Properties.Resources.Trace_Internal_TMF_URL + "XAXD/";
        private string mExternalTMFUrl = Properties.Resources.Trace_External_TMF_URL + "XAXD/";

        #endregion

        #region Constructor

        /// <summary>
        /// Defaults assigned here go through the setters, so each one raises IsDirt.
        /// </summary>
        public ConsumerOption()
        {
            TMFPath = "";
            UseDynamicTMF = true;

            FlushSessionCache = true;
            LoadTraceForFileConvert = false;

            SeparateCsvOutput = true;
            // The default splits CSV output every 1000 lines.
            SeparateCsvLine = 1000;

            ErrorHighlight = false;
            AOTHighlight = true;
        }
        #endregion

        #region Interface
        public string InternalTMFUrl
        {
            get
            {
                return mInternalTMFUrl;
            }
        }

        public string ExternalTMFUrl
        {
            get
            {
                return mExternalTMFUrl;
            }
        }

        // Tracing Option
        public string TMFPath
        {
            get
            {
                return _TMFPath;
            }
            set
            {
                _TMFPath = value;
                IsDirt = true;
            }
        }

        /// <summary>
        /// This is re-evaluated on every read, so it follows the current value of
        /// RunningEnvironment.InternalRunning. It has no setter and is never marked dirty.
        /// </summary>
        public string TMFServerPath
        {
            get
            {
                if (RunningEnvironment.InternalRunning)
                {
                    return mInternalTMFUrl;
                }
                return mExternalTMFUrl;
            }
        }

        public bool UseDynamicTMF
        {
            get
            {
                return _UseDynamicTMF;
            }
            set
            {
                _UseDynamicTMF = value;
                IsDirt = true;
            }
        }

        // Advanced consumer options
        public bool FlushSessionCache
        {
            get
            {
                return _FlushSessionCache;
            }
            set
            {
                _FlushSessionCache = value;
                IsDirt = true;
            }
        }
        
        public bool LoadTraceForFileConvert
        {
            get
            {
                return _LoadTraceForFileConvert;
            }
            set
            {
                _LoadTraceForFileConvert = value;
                IsDirt = true;
            }
        }
        
        // CSV options
        public bool SeparateCsvOutput
        {
            get
            {
                return _SeparateCsvOutput;
            }
            set
            {
                _SeparateCsvOutput = value;
                IsDirt = true;
            }
        }
        
        public UInt32 SeparateCsvLine
        {
            get
            {
                return _SeparateCsvLine;
            }
            set
            {
                _SeparateCsvLine = value;
                IsDirt = true;
            }
        }

        // Add saving option for Error and AOT message highlight
        public bool ErrorHighlight
        {
            get
            {
                return _ErrorHighlight;
            }
            set
            {
                _ErrorHighlight = value;
                IsDirt = true;
            }
        }

        public bool AOTHighlight
        {
            get
            {
                return _AOTHighlight;
            }
            set
            {
                _AOTHighlight = value;
                IsDirt = true;
            }
        }
        #endregion

        #region InnerWorking
        /// <summary>
        /// Lower-cases the row's trace-class cell text and picks colours from it. Error rows become
        /// red on yellow when ErrorHighlight is on. Warning rows also follow ErrorHighlight but
        /// change only the background, keeping the current foreground. AOT rows use a custom RGB
        /// background when AOTHighlight is on. Every other case, including a highlight that is
        /// switched off, resets the row to black on white.
        /// </summary>
        private void UpdateRowHighLightState(DataGridViewRow row)
        {
            try
            {
                // If the cell's Value is null, ToString throws NullReferenceException. The catch
                // below logs it and leaves that row's colours unchanged.
                switch ((row.Cells[Constants.DataColumn_TraceClass].Value.ToString()).ToLower())
                {
                    case "error":
                        if (ErrorHighlight)
                        {
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                            row.DefaultCellStyle.ForeColor = System.Drawing.Color.Yellow;
                        }
                        else
                        {
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                            row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                        }
                        break;
                    case "warning":
                        if (ErrorHighlight)
                        {
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.Yellow;
                        }
                        else
                        {
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                            row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                        }
                        break;
                    case "aot":
                        if (AOTHighlight)
                        {
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(234, 181, 21);
                        }
                        else
                        {
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                            row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                        }
                        break;
                    default:
                        row.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                        row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed per row, so a caller's loop keeps going with
                // the next row.
                Logger.Instance.Error("Error in row highlight", e);
            }
        }
        #endregion

        #region Interface
        /// <summary>
        /// Restyles the rows from rowIndex up to rowIndex + rowCount - 1; for example, rowIndex 10
        /// and rowCount 3 update rows 10, 11 and 12. A rowCount of zero or less updates nothing. A
        /// null grid is ignored.
        /// </summary>
        public void toggleHighlight(DataGridView dataGridView, int rowIndex, int rowCount)
        {
            if (dataGridView == null)
            {
                return;
            }
            for (int i = rowIndex; i < rowIndex + rowCount; i++)
            {
                // An index past the last row makes the Rows indexer throw
                // ArgumentOutOfRangeException, which is not caught here, so the range must lie
                // inside the grid.
                DataGridViewRow row = dataGridView.Rows[i];
                UpdateRowHighLightState(row);
            }
        }

        /// <summary>
        /// Restyles every row, for example after a highlight option changes. A row that fails to
        /// restyle is logged and skipped.
        /// </summary>
        public void toggleHighlight(DataGridView dataGridView)
        {
            if (dataGridView == null)
            {
                return;
            }
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                UpdateRowHighLightState(row);
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds general UI and session options. The constructor's defaults go through the setters, so
    /// each one raises IsDirt.
    /// </summary>
    public class MiscOption : XmlSetting
    {
        #region Field
        private bool _EnableRealTimeSession;
        private bool _NewVersionCheck;
        private string _CDFMarkerText;
        private bool _AutoScroll;
        private bool _ShowGridLine;
        private bool _KeepHistory;
        #endregion

        #region Constructor
        public MiscOption()
        {
            EnableRealTimeSession = true;
            NewVersionCheck = true;
            // The default marker text is taken from the resources, not from a literal.
            CDFMarkerText = Properties.Resources.CDFMark_Default_Trace_Statements;
            AutoScroll = true;
            ShowGridLine = true;
            KeepHistory = true;
        }
        #endregion

        #region Interface
        public bool EnableRealTimeSession
        {
            get
            {
                return _EnableRealTimeSession;
            }
            set
            {
                _EnableRealTimeSession = value;
                IsDirt = true;
            }
        }

        public bool NewVersionCheck
        {
            get
            {
                return _NewVersionCheck;
            }
            set
            {
                _NewVersionCheck = value;
                IsDirt = true;
            }
        }

        public string CDFMarkerText
        {
            get
            {
                return _CDFMarkerText;
            }
            set
            {
                _CDFMarkerText = value;
                IsDirt = true;
            }
        }

        public bool AutoScroll
        {
            get
            {
                return _AutoScroll;
            }
            set
            {
                _AutoScroll = value;
                IsDirt = true;
            }
        }

        public bool ShowGridLine
        {
            get
            {
                return _ShowGridLine;
            }
            set
            {
                _ShowGridLine = value;
                IsDirt = true;
            }
        }

        public bool KeepHistory
        {
            get
            {
                return _KeepHistory;
            }
            set
            {
                _KeepHistory = value;
                IsDirt = true;
            }
        }
        #endregion
    }
}
