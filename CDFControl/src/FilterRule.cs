/*
 * Keeps filter rules in one process-wide store and saves them to or loads them from XML. Each
 * FilterRule holds a column, relation, value, action and checked flag. ParsingFilterRulesStore is
 * a lazily created singleton that keys rules by their ToString text and holds a filter logic
 * string with a one-step backup. Save copies the rules into a CDFControlFilterRules object for
 * XmlSerializer, and Load clears the store and refills it from that object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace CDFControl
{
    public class FilterRule
    {
        /// <summary>
        /// The parameterless constructor lets XmlSerializer create rules during Load, and it
        /// computes no ruleValue.
        /// </summary>
        public FilterRule()
        {
        }

        public string ColumnaName { get; set; }
        public string Relation { get; set; }
        public string Value { get; set; }
        public string Action { get; set; }
        public Boolean IsChecked { get; set; }
        public string ColumnCaption { get; set; }
        public string ruleValue { get; set; }  // 前端的动作描述翻译成后台动作的描述

        /// <summary>
        /// Builds the store key from column, relation, value and action. For example, "Id", "=",
        /// "5", "Exclude" gives "Id_=_5_Exclude". IsChecked and ColumnCaption are not part of the
        /// key, so rules that differ only in those share one key.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}_{1}_{2}_{3}", ColumnaName, Relation, Value, Action);
        }

        /// <summary>
        /// The arguments come in the order column, value, relation, action. A null or empty caption
        /// falls back to the column name. ruleValue is derived from the inputs, with a flag telling
        /// whether the action equals the include resource text.
        /// </summary>
        public FilterRule(string column, string value, string relation, string action, bool isChecked, string caption = null)
        {
            this.ColumnaName = column;
            this.Relation = relation;
            this.Value = value;
            this.Action = action;
            this.IsChecked = isChecked;
            if (string.IsNullOrEmpty(caption))
            {
                this.ColumnCaption = this.ColumnaName;
            }
            else
            {
                this.ColumnCaption = caption;
            }
            ruleValue = FilterRuleUtil.getActions(column, value, relation, action.Equals(Properties.Resources.FilterRuleActionInclude));
        }
    }

    /// <summary>
    /// This is the root object of the XML file: the rule list plus the filter logic string.
    /// </summary>
    public class CDFControlFilterRules
    {
        public List<FilterRule> FilterRules { get; set; }

        public string FilterLogic = null;
    }

    public sealed class ParsingFilterRulesStore
    {
        private static volatile ParsingFilterRulesStore instance = null;
        private static object syncRoot = new object();
        private Dictionary<string, FilterRule> FilterRules;
        private string _FilterLogic = null;
        private string _backupFilterLogic = null;

        /// <summary>
        /// The first check skips the lock once the instance exists, and the second check inside the
        /// lock stops two threads from each creating one.
        /// </summary>
        public static ParsingFilterRulesStore Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new ParsingFilterRulesStore();
                    }
                }

                return instance;
            }
        }

        private ParsingFilterRulesStore()
        {
            this.FilterRules = new Dictionary<string, FilterRule>();
        }

        public string FilterLogic
        {
            get
            {
                return _FilterLogic;
            }

            // Each assignment keeps the previous value, so RestoreFilterLogic undoes only the
            // latest assignment.
            set
            {
                _backupFilterLogic = _FilterLogic;
                _FilterLogic = value;
            }
        }

        public void RestoreFilterLogic()
        {
            _FilterLogic = _backupFilterLogic;
        }
        /// <summary>
        /// A new key adds the rule. For an existing key only IsChecked is copied onto the stored
        /// rule, and the passed object is dropped. By default the filter logic is then cleared, and
        /// the old value stays available to RestoreFilterLogic.
        /// </summary>
        public void AddRule(FilterRule rule, bool delFilterLogc = true)
        {
            if (!this.FilterRules.ContainsKey(rule.ToString()))
            {
                this.FilterRules.Add(rule.ToString(), rule);
            }
            else
            {
                this.FilterRules[rule.ToString()].IsChecked = rule.IsChecked;
            }

            if (delFilterLogc)
            {
                FilterLogic = null;
            }   
        }

        public void UpdateRule(string Key, bool isCheck)
        {
            if (this.FilterRules.ContainsKey(Key))
            {
                this.FilterRules[Key].IsChecked = isCheck;
            }
        }

        public void DisableRules()
        {
            foreach (FilterRule f in this.FilterRules.Values)
            {
                f.IsChecked = false;
            }
        }

        public void RemoveRule(FilterRule rule)
        {
            if (this.FilterRules.ContainsKey(rule.ToString()))
            {
                this.FilterRules.Remove(rule.ToString());
            }
        }

        public void RemoveRule(string Key)
        {
            if (this.FilterRules.ContainsKey(Key))
            {
                this.FilterRules.Remove(Key);
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by callers alter the store.
        /// </summary>
        public Dictionary<string, FilterRule> GetRules()
        {
            return this.FilterRules;
        }

        public FilterRule GetRule(string Key)
        {
            if (this.FilterRules.ContainsKey(Key))
            {
                return this.FilterRules[Key];
            }

            return null;
        }

        public void ClearRules()
        {
            this.FilterRules.Clear();
        }

        public int Count()
        {
            return this.FilterRules.Count;
        }

        /// <summary>
        /// Rules are written in dictionary order together with the current logic. Errors inside the
        /// try block are logged and reported instead of thrown. The StreamWriter is opened before
        /// the try block.
        /// </summary>
        public void Save(string path)
        {
            var serializer = new XmlSerializer(typeof(CDFControlFilterRules));
            StreamWriter writer = new StreamWriter(path);
            try
            {
                CDFControlFilterRules rules = new CDFControlFilterRules();
                rules.FilterRules = new List<FilterRule>();
                foreach (KeyValuePair<string, FilterRule> pair in this.FilterRules)
                {
                    rules.FilterRules.Add(pair.Value);
                }

                rules.FilterLogic = FilterLogic;
                serializer.Serialize(writer, rules);
            }
            catch (Exception e)
            {
                string message = string.Format(Properties.Resources.FilterRule_XmlFile_SaveError, e.Message);
                Logger.Instance.Error(message);
                Utility.ReportError(message);
                return;
            }
            finally
            {
                writer.Close();
            }
        }

        public void Load(string path)
        {
            var serializer = new XmlSerializer(typeof(CDFControlFilterRules));
            var reader = new StreamReader(path);
            try
            {
                // Deserialization runs before ClearRules, so a file that fails to parse leaves the
                // current rules untouched.
                CDFControlFilterRules rules = (serializer.Deserialize(reader)) as CDFControlFilterRules;
                ClearRules();
                foreach (FilterRule rule in rules.FilterRules)
                {
                    // Passing false stops each add from clearing the logic. Setting FilterLogic
                    // afterwards moves the previous logic into the backup.
                    AddRule(rule, false);
                }
 
                FilterLogic = rules.FilterLogic;
                Logger.Instance.Debug("Load: FilterLogic:" + FilterLogic);
            }
            catch (Exception e)
            {
                string message = string.Format(Properties.Resources.FilterRule_XmlFile_LoadError, e.Message);
                Logger.Instance.Error(message);
                Utility.ReportError(message);
                return;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
