using System;
using System.Globalization;
using System.Text;
using CDFControl.Properties;

namespace CDFControl
{
    /// <summary>
    /// Turns a parsing filter rule into a System.Data expression (DataView.RowFilter,
    /// DataTable.Select) over the grid's columns.
    /// </summary>
    public static class FilterRuleUtil
    {
        /// <summary>
        /// The rule as an expression over the column named by a Constants.DataColumn_* name. The
        /// relation is one of the FilterRuleAction* texts: Is "=", Is not "&lt;&gt;", Contains,
        /// Begins with and Ends with as LIKE, More than "&gt;" and Less than "&lt;". The values
        /// Constants.FilterBlanks and FilterNonBlanks test for an empty or non-empty cell whatever
        /// the relation. More than and Less than write a number unquoted; every other value is
        /// quoted, and System.Data converts it to the column's type. An exclude rule is wrapped in
        /// NOT (...). For example, column "TraceClass", value "Error", relation "Is" and include
        /// give "[TraceClass] = 'Error'".
        /// </summary>
        public static string getActions(string column, string value, string relation, bool include)
        {
            string name = "[" + column + "]";
            string quoted = "'" + value.Replace("'", "''") + "'";
            // In a LIKE pattern *, % and brackets are escaped by enclosing them in brackets.
            StringBuilder like = new StringBuilder();
            foreach (char c in value.Replace("'", "''"))
            {
                if ("*%[]".IndexOf(c) >= 0)
                {
                    like.Append('[').Append(c).Append(']');
                }
                else
                {
                    like.Append(c);
                }
            }

            double number;
            string operand = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? value : quoted;
            string expression;

            if (value == Constants.FilterBlanks)
            {
                expression = string.Format("ISNULL(CONVERT({0}, 'System.String'), '') = ''", name);
            }
            else if (value == Constants.FilterNonBlanks)
            {
                expression = string.Format("ISNULL(CONVERT({0}, 'System.String'), '') <> ''", name);
            }
            else if (relation == Resources.FilterRuleActionIs)
            {
                expression = name + " = " + quoted;
            }
            else if (relation == Resources.FilterRuleActionIsNot)
            {
                expression = name + " <> " + quoted;
            }
            else if (relation == Resources.FilterRuleActionContains)
            {
                expression = name + " LIKE '%" + like + "%'";
            }
            else if (relation == Resources.FilterRuleActionBegins)
            {
                expression = name + " LIKE '" + like + "%'";
            }
            else if (relation == Resources.FilterRuleActionEnds)
            {
                expression = name + " LIKE '%" + like + "'";
            }
            else if (relation == Resources.FilterRuleActionMoreThan)
            {
                expression = name + " > " + operand;
            }
            else if (relation == Resources.FilterRuleActionLessThan)
            {
                expression = name + " < " + operand;
            }
            else
            {
                throw new ArgumentOutOfRangeException("relation", relation, null);
            }

            return include ? expression : "NOT (" + expression + ")";
        }
    }
}
