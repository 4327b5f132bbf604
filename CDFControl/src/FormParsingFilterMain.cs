using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using CDFControl.Properties;
using CDFControl.Trace;

namespace CDFControl
{
    /// <summary>
    /// Keeps the applied parsing filter: the expression that the consumers and the window's view
    /// apply to decoded events.
    /// </summary>
    public class FormParsingFilterMain : Form
    {
        /// <summary>
        /// The System.Data expression of the applied parsing filter (DataView.RowFilter,
        /// DataTable.Select); null when no filter applies.
        /// </summary>
        public static string FilterExpression { get; private set; }

        /// <summary>
        /// One row with the Constants.DataColumn_* columns and a "Passes" column computed by the
        /// filter expression, per thread, so consumers on several threads can check their events
        /// at once. The expression is compiled once, when it is set on the column.
        /// </summary>
        [ThreadStatic]
        private static DataTable mRowTable;

        /// <summary>
        /// Builds the filter from ParsingFilterRulesStore and applies it: its FilterLogic when
        /// set, else the checked include rules joined by OR, AND-ed with each checked exclude rule.
        /// With no checked rule no filter applies.
        /// </summary>
        public static void ApplyFilter()
        {
            ParsingFilterRulesStore store = ParsingFilterRulesStore.Instance;
            if (!string.IsNullOrEmpty(store.FilterLogic))
            {
                FilterExpression = store.FilterLogic;
            }
            else
            {
                List<string> includes = new List<string>();
                List<string> parts = new List<string>();
                foreach (FilterRule rule in store.GetRules().Values)
                {
                    if (!rule.IsChecked)
                    {
                        continue;
                    }

                    if (rule.Action == Resources.FilterRuleActionInclude)
                    {
                        includes.Add("(" + rule.ruleValue + ")");
                    }
                    else
                    {
                        parts.Add("(" + rule.ruleValue + ")");
                    }
                }

                if (includes.Count > 0)
                {
                    parts.Insert(0, "(" + string.Join(" OR ", includes) + ")");
                }

                FilterExpression = parts.Count > 0 ? string.Join(" AND ", parts) : null;
            }

            Logger.Instance.Info("ApplyFilter: " + FilterExpression);
        }

        /// <summary>
        /// A table with the Constants.DataColumn_* columns, which the filter expression and the
        /// window's grid use.
        /// </summary>
        public static DataTable CreateEventTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add(Constants.DataColumn_Index, typeof(long));
            table.Columns.Add(Constants.DataColumn_CPU, typeof(int));
            table.Columns.Add(Constants.DataColumn_Time, typeof(DateTime));
            table.Columns.Add(Constants.DataColumn_ThreadID, typeof(uint));
            table.Columns.Add(Constants.DataColumn_ProcessID, typeof(uint));
            table.Columns.Add(Constants.DataColumn_ProcessName, typeof(string));
            table.Columns.Add(Constants.DataColumn_SessionID, typeof(int));
            table.Columns.Add(Constants.DataColumn_ModName, typeof(string));
            table.Columns.Add(Constants.DataColumn_SourceFile, typeof(string));
            table.Columns.Add(Constants.DataColumn_LineNumber, typeof(int));
            table.Columns.Add(Constants.DataColumn_FunctionName, typeof(string));
            table.Columns.Add(Constants.DataColumn_TraceLevel, typeof(string));
            table.Columns.Add(Constants.DataColumn_TraceClass, typeof(string));
            table.Columns.Add(Constants.DataColumn_Message, typeof(string));
            table.Columns.Add(Constants.DataColumn_Comment, typeof(string));
            return table;
        }

        /// <summary>
        /// Sets the row's columns that the event holds; null texts become empty cells.
        /// </summary>
        public static void SetEventColumns(DataRow row, DecodedEvent decodedEvent)
        {
            row[Constants.DataColumn_Index] = decodedEvent.Index;
            row[Constants.DataColumn_CPU] = decodedEvent.CPU;
            row[Constants.DataColumn_Time] = decodedEvent.Time;
            row[Constants.DataColumn_ThreadID] = decodedEvent.ThreadId;
            row[Constants.DataColumn_ProcessID] = decodedEvent.ProcessId;
            row[Constants.DataColumn_ModName] = (object)decodedEvent.Module ?? DBNull.Value;
            row[Constants.DataColumn_SourceFile] = (object)decodedEvent.Source ?? DBNull.Value;
            row[Constants.DataColumn_LineNumber] = decodedEvent.Line;
            row[Constants.DataColumn_FunctionName] = (object)decodedEvent.Function ?? DBNull.Value;
            row[Constants.DataColumn_TraceLevel] = (object)decodedEvent.Level ?? DBNull.Value;
            row[Constants.DataColumn_TraceClass] = (object)decodedEvent.Class ?? DBNull.Value;
            row[Constants.DataColumn_Message] = (object)decodedEvent.Message ?? DBNull.Value;
        }

        /// <summary>
        /// True when the event's columns pass the applied filter, or no filter applies. The
        /// columns the event does not hold (ProcessName, SessionID, Comment) are empty.
        /// </summary>
        public static bool PassesFilter(DecodedEvent decodedEvent)
        {
            string expression = FilterExpression;
            if (expression == null)
            {
                return true;
            }

            if (mRowTable == null)
            {
                mRowTable = CreateEventTable();
                mRowTable.Columns.Add("Passes", typeof(bool));
                mRowTable.Rows.Add(mRowTable.NewRow());
            }

            if (mRowTable.Columns["Passes"].Expression != expression)
            {
                mRowTable.Columns["Passes"].Expression = expression;
            }

            DataRow row = mRowTable.Rows[0];
            row.BeginEdit();
            SetEventColumns(row, decodedEvent);
            row.EndEdit();
            // A comparison with an empty cell gives DBNull, which does not pass, as in Select.
            return true.Equals(row["Passes"]);
        }
    }
}
