using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using CDFControl.Properties;
using CDFControl.Trace;
using CDFControl.TraceCategory;

namespace CDFControl
{
    /// <summary>
    /// The main window: shows the decoded events of trace files in a grid, and starts and stops a
    /// local trace of the providers the command line selected.
    /// </summary>
    public partial class FormMain : Form
    {
        /// <summary>
        /// The start and stop times of the local trace, written into its session info file.
        /// </summary>
        public static string mTraceStartTime;
        public static string mTraceStopTime;

        /// <summary>
        /// Grid column to its header text.
        /// </summary>
        private static readonly Dictionary<string, string> ColumnHeaders = new Dictionary<string, string>
        {
            { Constants.DataColumn_Index, Resources.dataGridViewHeader_pond },
            { Constants.DataColumn_CPU, Resources.dataGridViewHeader_CPU },
            { Constants.DataColumn_Time, Resources.dataGridViewHeader_Time },
            { Constants.DataColumn_ThreadID, Resources.dataGridViewHeader_Tid },
            { Constants.DataColumn_ProcessID, Resources.dataGridViewHeader_Pid },
            { Constants.DataColumn_ProcessName, Resources.dataGridViewHeader_Pname },
            { Constants.DataColumn_SessionID, Resources.dataGridViewHeader_Sid },
            { Constants.DataColumn_ModName, Resources.dataGridViewHeader_Module },
            { Constants.DataColumn_SourceFile, Resources.dataGridViewHeader_Src },
            { Constants.DataColumn_LineNumber, Resources.dataGridViewHeader_Line },
            { Constants.DataColumn_FunctionName, Resources.dataGridViewHeader_Function },
            { Constants.DataColumn_TraceLevel, Resources.dataGridViewHeader_Level },
            { Constants.DataColumn_TraceClass, Resources.dataGridViewHeader_Class },
            { Constants.DataColumn_Message, Resources.dataGridViewHeader_Message },
            { Constants.DataColumn_Comment, Resources.dataGridViewHeader_Comments },
        };

        private DataTable mTable = FormParsingFilterMain.CreateEventTable();
        private DataView mView;
        private MiscOption mMiscOption = OptionUtil.Instance.GetMiscOption();

        /// <summary>
        /// Module name to provider GUID of the providers the command line selected.
        /// </summary>
        private Dictionary<string, Guid> mSelectedModules = new Dictionary<string, Guid>();

        /// <summary>
        /// The consumer whose events the grid shows, and its events not yet added to the grid;
        /// both are guarded by locking mPendingEvents.
        /// </summary>
        private TraceConsumer mConsumer;
        private List<DecodedEvent> mPendingEvents = new List<DecodedEvent>();

        /// <summary>
        /// True when SessionParse holds the process-monitor file of the trace shown.
        /// </summary>
        private bool mHasProcessInfo;

        public FormMain()
        {
            InitializeComponent();
            mView = new DataView(mTable);
            dataGridView.DataSource = mView;
        }

        /// <summary>
        /// Gives each column the grid makes for the table its header text.
        /// </summary>
        private void dataGridView_ColumnAdded(object sender, DataGridViewColumnEventArgs e)
        {
            e.Column.HeaderText = ColumnHeaders[e.Column.Name];
        }

        /// <summary>
        /// Registers the marker hotkey, hands the window to the TMF cache, names the providers the
        /// command line selected, and opens the trace files it was given.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            CDFMarkerUtil.Instance.RegisterHotKey();
            TMFCache.Instance.SetParameters(Handle);
            dataGridView.CellBorderStyle = mMiscOption.ShowGridLine ? DataGridViewCellBorderStyle.Single : DataGridViewCellBorderStyle.None;

            if (!string.IsNullOrEmpty(CommandLine.Instance.AutoSelectedTraceFile))
            {
                mSelectedModules = CtxCtlFile.Read(CommandLine.Instance.AutoSelectedTraceFile);
                providersStatusLabel.Text = string.Join(", ", mSelectedModules.Keys);
            }

            if (CommandLine.Instance.AutoParseEtlFiles != null && CommandLine.Instance.AutoParseEtlFiles.Count != 0)
            {
                OpenTraceFiles(CommandLine.Instance.AutoParseEtlFiles.ToArray());
            }
        }

        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (mPendingEvents)
            {
                if (mConsumer != null)
                {
                    mConsumer.Stop();
                    mConsumer = null;
                }
            }
        }

        private void openTraceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = Resources.File_Filter_Etl;
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenTraceFiles(dialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Loads a parsing filter file, applies its rules, and shows only the rows that pass.
        /// </summary>
        private void loadParsingFilterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CommandLine.Instance.LoadParsingFilter();
                FormParsingFilterMain.ApplyFilter();
                mView.RowFilter = FormParsingFilterMain.FilterExpression;
                OptionUtil.Instance.GetConsumerOption().toggleHighlight(dataGridView);
                dataGridView.Invalidate();
            }
            catch (Exception ex)
            {
                Utility.ReportError(ex.Message);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Starts a local trace of the selected providers as the command line's -start does.
        /// </summary>
        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (mSelectedModules.Count == 0)
            {
                MessageBox.Show(this, Resources.No_Module_Selected_Warning, Constants.ApplicationTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                CommandLine.Instance.StartLocalTrace();
                traceStatusLabel.Text = Resources.Trace_Start;
            }
            catch (Exception ex)
            {
                Utility.ReportError(ex.Message);
            }
        }

        /// <summary>
        /// Stops the local trace as the command line's -stop does, then opens its logs.
        /// </summary>
        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CommandLine.Instance.StopLocalTrace();
                traceStatusLabel.Text = Resources.Trace_Stop;
                string folder = FileUtil.Instance.GetPathName(OptionUtil.Instance.GetControllerOption().LogPath, false);
                OpenTraceFiles(Utility.GetSortedEtlFiles(folder, null));
            }
            catch (Exception ex)
            {
                Utility.ReportError(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the rows with the decoded events of the files, read by a new consumer; the
        /// process names and sessions come from the process-monitor file in the first file's
        /// folder.
        /// </summary>
        private void OpenTraceFiles(string[] files)
        {
            TraceConsumer consumer = new TraceConsumer(files, 0);
            lock (mPendingEvents)
            {
                if (mConsumer != null)
                {
                    mConsumer.Stop();
                }
                mConsumer = consumer;
                mPendingEvents.Clear();
            }
            mTable.Rows.Clear();
            mHasProcessInfo = files.Length != 0 &&
                SessionParse.Instance.ReadProcessInfoFile(Path.GetDirectoryName(Path.GetFullPath(files[0])));
            traceStatusLabel.Text = Resources.Trace_Processing;

            consumer.MessageReceived += Consumer_MessageReceived;
            consumer.TraceWorkerComplete = () => Consumer_WorkerComplete(consumer);
            consumer.Start();
        }

        /// <summary>
        /// On the consumer's thread: keeps the event for the grid, and asks the window's thread to
        /// add the kept events when this is the first one since they were last added. Events of a
        /// consumer the window no longer shows are dropped.
        /// </summary>
        private void Consumer_MessageReceived(object sender, LogMessageEventArg e)
        {
            lock (mPendingEvents)
            {
                if (sender != mConsumer)
                {
                    return;
                }
                mPendingEvents.Add(e.DecodedEvent);
                if (mPendingEvents.Count == 1)
                {
                    BeginInvoke(new MethodInvoker(AddPendingEvents));
                }
            }
        }

        /// <summary>
        /// On the consumer's thread when it ends: asks the window's thread to finish the loading,
        /// unless the window has closed or opened other files since.
        /// </summary>
        private void Consumer_WorkerComplete(TraceConsumer consumer)
        {
            lock (mPendingEvents)
            {
                if (consumer == mConsumer)
                {
                    BeginInvoke(new Action<TraceConsumer>(LoadCompleted), consumer);
                }
            }
        }

        /// <summary>
        /// Adds the kept events to the grid as rows.
        /// </summary>
        private void AddPendingEvents()
        {
            List<DecodedEvent> events;
            lock (mPendingEvents)
            {
                events = new List<DecodedEvent>(mPendingEvents);
                mPendingEvents.Clear();
            }

            mTable.BeginLoadData();
            foreach (DecodedEvent decodedEvent in events)
            {
                DataRow row = mTable.NewRow();
                FormParsingFilterMain.SetEventColumns(row, decodedEvent);
                int processId = (int)decodedEvent.ProcessId;
                row[Constants.DataColumn_ProcessName] = mHasProcessInfo ? SessionParse.Instance.getProcessName(processId) : "Unknown";
                row[Constants.DataColumn_SessionID] = mHasProcessInfo ? SessionParse.Instance.getSidByPid(processId) : Constants.SessionUnknown;
                mTable.Rows.Add(row);
            }
            mTable.EndLoadData();
        }

        /// <summary>
        /// After the consumer's last event: adds what is left, colours the rows and, with
        /// AutoScroll, shows the last one.
        /// </summary>
        private void LoadCompleted(TraceConsumer consumer)
        {
            lock (mPendingEvents)
            {
                if (consumer != mConsumer)
                {
                    return;
                }
            }
            AddPendingEvents();
            OptionUtil.Instance.GetConsumerOption().toggleHighlight(dataGridView);
            // Mono's grid does not repaint a row whose style changes.
            dataGridView.Invalidate();
            if (mMiscOption.AutoScroll && dataGridView.Rows.Count != 0)
            {
                // Making the last row current scrolls it into view; Mono's grid does not scroll
                // when FirstDisplayedScrollingRowIndex is set.
                dataGridView.CurrentCell = dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[0];
            }
            traceStatusLabel.Text = string.Format(Resources.Trace_Process_Complete, mTable.Rows.Count);
        }
    }
}
