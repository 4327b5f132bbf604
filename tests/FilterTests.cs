/*
 * Checks how filter rules turn into DataTable-style filter expressions and how the parsing filter
 * applies them to decoded events. The first test passes single relations to
 * FilterRuleUtil.getActions. The second fills the shared ParsingFilterRulesStore singleton and
 * sends it through a rules file and the -filter option. It then checks the expression
 * FormParsingFilterMain builds, the verdicts of PassesFilter, and how FilterLogic and DisableRules
 * override the rules. The store is a singleton, so the second test clears it before adding its own
 * rules.
 */
using System.IO;
using CDFControl.Properties;
using CDFControl.Trace;
using Xunit;

namespace CDFControl.Tests
{
    public class FilterTests
    {
        [Fact]
        public void GetActionsWritesEachRelationAsAnExpression()
        {
            // The last argument chooses include; with false, as in the CPU case below, the same
            // relation is wrapped in NOT (...).
            Assert.Equal("[TraceClass] = 'Error'", FilterRuleUtil.getActions(Constants.DataColumn_TraceClass, "Error", Resources.FilterRuleActionIs, true));
            // A single quote in the value is doubled so it stays inside the quoted literal.
            Assert.Equal("[ModName] <> 'a''b'", FilterRuleUtil.getActions(Constants.DataColumn_ModName, "a'b", Resources.FilterRuleActionIsNot, true));
            // For LIKE, each of %, [, ] and * is put in brackets so it matches literally, and the
            // quote is doubled, before the value is wrapped in % on both sides.
            Assert.Equal("[Message] LIKE '%50[%] [[]x[]] [*]''%'", FilterRuleUtil.getActions(Constants.DataColumn_Message, "50% [x] *'", Resources.FilterRuleActionContains, true));
            Assert.Equal("[FunctionName] LIKE 'Open%'", FilterRuleUtil.getActions(Constants.DataColumn_FunctionName, "Open", Resources.FilterRuleActionBegins, true));
            Assert.Equal("[SourceFile] LIKE '%.c'", FilterRuleUtil.getActions(Constants.DataColumn_SourceFile, ".c", Resources.FilterRuleActionEnds, true));
            // LineNumber is compared as a number, so the value is left unquoted.
            Assert.Equal("[LineNumber] > 100", FilterRuleUtil.getActions(Constants.DataColumn_LineNumber, "100", Resources.FilterRuleActionMoreThan, true));
            Assert.Equal("NOT ([CPU] < 2)", FilterRuleUtil.getActions(Constants.DataColumn_CPU, "2", Resources.FilterRuleActionLessThan, false));
            // The blank markers test the value converted to text with null taken as empty, so a
            // null Message and an empty one are treated the same.
            Assert.Equal("ISNULL(CONVERT([Message], 'System.String'), '') = ''", FilterRuleUtil.getActions(Constants.DataColumn_Message, Constants.FilterBlanks, Resources.FilterRuleActionIs, true));
            Assert.Equal("NOT (ISNULL(CONVERT([Message], 'System.String'), '') <> '')", FilterRuleUtil.getActions(Constants.DataColumn_Message, Constants.FilterNonBlanks, Resources.FilterRuleActionIs, false));
        }

        [Fact]
        public void ApplyFilterJoinsCheckedRulesOrTakesTheFilterLogic()
        {
            ParsingFilterRulesStore store = ParsingFilterRulesStore.Instance;
            store.ClearRules();
            // The rule's last argument marks it as checked; only checked rules reach the
            // expression, which is why the unchecked AOT rule below never appears in it.
            store.AddRule(new FilterRule(Constants.DataColumn_TraceClass, "Error", Resources.FilterRuleActionIs, Resources.FilterRuleActionInclude, true));
            store.AddRule(new FilterRule(Constants.DataColumn_TraceClass, "Warning", Resources.FilterRuleActionIs, Resources.FilterRuleActionInclude, true));
            store.AddRule(new FilterRule(Constants.DataColumn_Message, "skip", Resources.FilterRuleActionContains, Resources.FilterRuleActionExclude, true));
            store.AddRule(new FilterRule(Constants.DataColumn_LineNumber, "5", Resources.FilterRuleActionLessThan, Resources.FilterRuleActionExclude, true));
            store.AddRule(new FilterRule(Constants.DataColumn_TraceClass, "AOT", Resources.FilterRuleActionIs, Resources.FilterRuleActionInclude, false));

            // As -filter does: the rules file is loaded into the store, then applied.
            string file = "/tmp/cdfcontrol-filter-rules.xml";
            store.Save(file);
            store.ClearRules();
            CommandLine.Instance.ParseOption(new[] { "-filter", file });
            CommandLine.Instance.Process();
            // Include rules on the same column are ORed into one group, and each exclude rule
            // becomes its own AND NOT group.
            Assert.Equal("(([TraceClass] = 'Error') OR ([TraceClass] = 'Warning')) AND (NOT ([Message] LIKE '%skip%')) AND (NOT ([LineNumber] < 5))",
                FormParsingFilterMain.FilterExpression);
            Assert.True(FormParsingFilterMain.PassesFilter(new DecodedEvent { Class = "Warning", Message = "kept", Line = 7 }));
            // Fails because "to skip" matches the excluded %skip% pattern, even though Error is
            // included.
            Assert.False(FormParsingFilterMain.PassesFilter(new DecodedEvent { Class = "Error", Message = "to skip", Line = 7 }));
            Assert.False(FormParsingFilterMain.PassesFilter(new DecodedEvent { Class = "Error", Message = "kept", Line = 3 }));
            // AOT is neither Error nor Warning, so the include group rejects it; its own include
            // rule is unchecked.
            Assert.False(FormParsingFilterMain.PassesFilter(new DecodedEvent { Class = "AOT", Message = "kept", Line = 7 }));

            // A FilterLogic string takes the place of the rules and is used as the expression word
            // for word.
            store.FilterLogic = "[ModName] = 'm' OR [TraceClass] IS NULL";
            FormParsingFilterMain.ApplyFilter();
            Assert.Equal(store.FilterLogic, FormParsingFilterMain.FilterExpression);
            // An event with no fields set passes through the TraceClass IS NULL clause.
            Assert.True(FormParsingFilterMain.PassesFilter(new DecodedEvent()));

            store.FilterLogic = null;
            store.DisableRules();
            // With FilterLogic cleared and the rules disabled, no expression is built, so every
            // event passes.
            FormParsingFilterMain.ApplyFilter();
            Assert.Null(FormParsingFilterMain.FilterExpression);
            Assert.True(FormParsingFilterMain.PassesFilter(new DecodedEvent { Class = "AOT" }));
            File.Delete(file);
        }
    }
}
