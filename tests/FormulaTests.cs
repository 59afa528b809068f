/*
 * Tests for KDSCaculateService, each run against its own TestDatabase through TestDatabase.Run.
 * The private helpers turn flat params arrays into the DataTables the service reads: relation rows
 * taken two values at a time, item data two at a time, and item rules five at a time. Each test
 * then asserts on the verification results, on the values CalculateExpression returns or on the
 * cells RecalculateReport writes. Calculations use a CalculateAppContext fixed at period 6 and a
 * consolidation-kind report at period 5, so each result shows which of the two a function reads.
 * The tests after the last divider pin edge cases of the same calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Verify;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.BOS.App.KDSCaculateService.Tests
{
    /// <summary>
    /// Relation checks, expression evaluation, book permission and the report functions REF,
    /// RptInfo, RptDate, RptPage and GetCellStyleAndFormula.
    /// </summary>
    public class FormulaTests
    {
        // ---- helpers -------------------------------------------------------------------------

        /// <summary>
        /// In-report relation rows of one sheet, given as formula, control strength pairs.
        /// </summary>
        private static DataTable InnerRelations(EKDReport report, EKDSheet sheet, params string[] rules)
        {
            // The columns have no type, so every value is stored as text, including both ids and
            // the strength. The order of the names must match the order of the values in each
            // Rows.Add below.
            DataTable dt = new DataTable();
            foreach (string column in new[] { "FRptID", "FSheetID", "fformula", "fcode", "fname", "fmessage", "FCONTROLSTRENGTH" })
            {
                dt.Columns.Add(column);
            }
            // The rules are read in pairs, so their count must be even: an odd count makes rules[i
            // + 1] run past the array and throw. The third pair (i = 4) gets code "C2", name "N2"
            // and message "check 2".
            for (int i = 0; i < rules.Length; i += 2)
            {
                dt.Rows.Add(report.FRptID.ToString(), sheet.FSheetID.ToString(), rules[i], "C" + i / 2, "N" + i / 2, "check " + i / 2, rules[i + 1]);
            }
            return dt;
        }

        private static RptVerifyInnerResult VerifyIn(TestDatabase db, EKDReport report, DataTable relations)
        {
            // The result is cast to RptVerifyInnerResult, so a result of any other type throws
            // InvalidCastException here. "Title" is passed as the report title.
            return (RptVerifyInnerResult)new KDSCaculateService().VerifyInReport(db.Context, "Title", report, relations);
        }

        /// <summary>
        /// Item data: item number, amount pairs, all of 2024 period 3, data type "BQ", no dimension.
        /// </summary>
        private static DataTable ItemData(params object[] items)
        {
            // Only Year, Period, FAmount, Row and Column are typed. FAmount is decimal so that
            // amounts such as 10.004 keep every digit.
            DataTable dt = new DataTable();
            dt.Columns.Add("ItemNumber");
            dt.Columns.Add("Year", typeof(int));
            dt.Columns.Add("Period", typeof(int));
            dt.Columns.Add("ItemDataTypeNumber");
            dt.Columns.Add("FAmount", typeof(decimal));
            dt.Columns.Add("RptDimension");
            foreach (string column in new[] { "RptID", "SheetID", "RptTitle", "SheetName" })
            {
                dt.Columns.Add(column);
            }
            dt.Columns.Add("Row", typeof(int));
            dt.Columns.Add("Column", typeof(int));
            for (int i = 0; i < items.Length; i += 2)
            {
                // Each pair becomes one row that sits in report "R1", sheet "S1", column 2, at row
                // i / 2. The first item is row 0 and the second is row 1. Convert.ToDecimal lets
                // callers pass the amount as an int or as a string too.
                dt.Rows.Add(items[i], 2024, 3, "BQ", Convert.ToDecimal(items[i + 1]), "", "R1", "S1", "Report", "Sheet", i / 2, 2);
            }
            return dt;
        }

        /// <summary>
        /// Item relation rules: left, operator, right, error range, control strength.
        /// </summary>
        private static DataTable ItemRules(params object[] rules)
        {
            // The column order here is left, right, operator. The params order, however, is left,
            // operator, right.
            DataTable dt = new DataTable();
            foreach (string column in new[] { "FName", "FNumber", "FLExpress", "FRExpress", "FRelationOperator" })
            {
                dt.Columns.Add(column);
            }
            dt.Columns.Add("FErrorRange", typeof(decimal));
            dt.Columns.Add("FPromptMsg");
            dt.Columns.Add("FCONTROLSTRENGTH");
            for (int i = 0; i < rules.Length; i += 5)
            {
                // rules[i + 2], the right side, goes into FRExpress before rules[i + 1], the
                // operator, because of the column order above. The second rule (i = 5) is named
                // "Rule1" and numbered "R1", and every rule's prompt is "fix it".
                dt.Rows.Add("Rule" + i / 5, "R" + i / 5, rules[i], rules[i + 2], rules[i + 1], Convert.ToDecimal(rules[i + 3]), "fix it", rules[i + 4]);
            }
            return dt;
        }

        private static string Item(string number)
        {
            // For example, Item("I02") gives ITEM("I02",0,0,"BQ"). Its "BQ" matches the data type
            // that ItemData gives every row.
            return "ITEM(\"" + number + "\",0,0,\"BQ\")";
        }

        private static RptVerifyItemResult VerifyItems(TestDatabase db, DataTable rules, DataTable items, long currencyId = 1)
        {
            // Every call builds a new report "R" in the given currency. It passes year 2024 and
            // period 3, which are the same year and period ItemData writes, so the rules find the
            // item rows.
            EKDReport report = TestData.Report("R");
            report.FCurrencyID = currencyId;
            return (RptVerifyItemResult)new KDSCaculateService().VerifyRptItems(db.Context, "Report", report, "AS", "Org", 2024, 3, "Month", "Yuan", rules, items);
        }

        private static CalculateAppContext AppContext(TestDatabase db)
        {
            // The period here is 6, while CrReport gives period 5. This lets a test tell whether a
            // function read the context or the report.
            return new CalculateAppContext { Context = db.Context, AcctSystemID = 1, OrgId = 1, CurrencyId = 1, Year = 2024, Period = 6, Cycle = 3 };
        }

        /// <summary>
        /// A report of the consolidation kind with the given sheets, year 2024, period 5, org 1.
        /// </summary>
        private static CREKDReport CrReport(params EKDSheet[] sheets)
        {
            // RptInfo("SD") prints FDay as "2024-05-31".
            CREKDReport report = new CREKDReport(1) { FName = "Balance", FYear = 2024, FPeriod = 5, FOrgId = 1, FAcctSystemId = 1, FCurrencyID = 1, FDay = new DateTime(2024, 5, 31) };
            for (int i = 0; i < sheets.Length; i++)
            {
                // FIndex follows the argument order, so the sheets are indexed 0, 1, 2 in the
                // order given. FActiveSheetIndex refers to these indexes.
                sheets[i].FIndex = i;
                report.Sheets.Add(sheets[i]);
            }
            return report;
        }

        private static object Calc(TestDatabase db, string formula, CREKDReport report)
        {
            // Each call uses a new service and a new AppContext, so no state carries over between
            // calls.
            return new KDSCaculateService().CalculateExpression(AppContext(db), formula, report);
        }

        // ---- service calls and report functions ------------------------------------------------

        [Fact]
        public void VerifyInReport()
        {
            // On the first sheet, A1=B1+C1 is 3 = 1 + 2 and passes. a2>=b2+c2 is 5 >= 4 and
            // passes, which shows that lower-case references work. A2=B2+C2 is 5 against 4 and
            // fails at strength "1". On the second sheet, A1=B1 is 7 = 7 and passes.
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                EKDSheet first = TestData.Sheet("S1", "A1", 3m, "B1", 1m, "C1", 2m, "A2", 5m, "B2", 2m, "C2", 2m);
                EKDSheet second = TestData.Sheet("S2", "A1", 7m, "B1", 7m);
                EKDReport report = TestData.Report("R", first, second);
                report.FCurrencyID = 1;
                DataTable relations = InnerRelations(report, first, "A1=B1+C1", "1", "a2>=b2+c2", "0", "A2=B2+C2", "1");
                // Each sheet's rules read its own cells; a row of another report is not checked.
                relations.Merge(InnerRelations(report, second, "A1=B1", "1"));
                relations.Rows.Add(Guid.NewGuid().ToString(), first.FSheetID.ToString(), "A1=B1", "X", "X", "", "1");
                RptVerifyInnerResult result = VerifyIn(db, report, relations);
                // There are four flags for the four rows of this report, in row order; the foreign
                // row adds none. The failure at strength "1" makes both IsSuccess and
                // IsAllowNextStep false.
                Assert.Equal(new[] { true, true, false, true }, result.VerifyFormulas.Select(f => f.IsSuccess));
                Assert.False(result.IsSuccess);
                Assert.False(result.IsAllowNextStep);
                Assert.Equal("A1,B1,C1", result.VerifyFormulas[0].RangeList);
                Assert.Contains("左表达式：A2=5", result.Message);
                Assert.Contains("右表达式：B2+C2=4", result.Message);
            });
        }

        /// <summary>
        /// Rule 1 is 10 = 4 + 6 with range 0, and it passes. Rule 2 is 10 against 10.3: the
        /// difference of 0.3 is within 0.5, so it passes. Rule 3 is 10 against 4: the difference of
        /// 6 is over 0.5, so it fails.
        /// </summary>
        [Fact]
        public void VerifyRptItems()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                DataTable items = ItemData("I01", 10m, "I02", 4m, "I03", 6m, "I04", 10.3m);
                DataTable rules = ItemRules(
                    Item("I01"), "=", Item("I02") + "+" + Item("I03"), 0m, "1",
                    Item("I01"), "=", Item("I04"), 0.5m, "1",
                    Item("I01"), "=", Item("I02"), 0.5m, "1");
                RptVerifyItemResult result = VerifyItems(db, rules, items);
                Assert.Equal(new[] { true, true, false }, result.VerifyFormulas.Select(f => f.IsSuccess));
                Assert.False(result.IsSuccess);
                Assert.False(result.IsAllowNextStep);
                Assert.EndsWith("=10", result.VerifyFormulas[2].LeftExpressionInfo);
                Assert.EndsWith("=4", result.VerifyFormulas[2].RightExpressionInfo);
                // RightExprDetailInfo is keyed by the item formula indented by four spaces plus
                // "=4". Its value starts with the report and sheet ids that ItemData wrote.
                Assert.StartsWith("R1|S1|", result.VerifyFormulas[2].RightExprDetailInfo[Item("I02").Replace("ITEM", "    ITEM") + "=4"]);
            });
        }

        [Fact]
        public void CalculateFunction4Excel()
        {
            TestDatabase.Run(db =>
            {
                // The parameters are saved for this user and form id "RPT01" under the key
                // KDSFormulaDefaultParams, as JSON holding a year, a start period and a start
                // date. They hold no report name, which is why "RN" below gives "".
                db.Execute("INSERT INTO T_HOST_USERPARAMETER (FUSERID, FFORMID, FKEY, FVALUE) VALUES (@p0, 'RPT01', 'KDSFormulaDefaultParams', @p1)",
                    db.Context.UserId, "{\"Year\":2023,\"StartPeriod\":2,\"StartDate\":\"2023-02-01T00:00:00\"}");
                KDSCaculateService service = new KDSCaculateService();
                Assert.Equal("2023", service.CalculateFunction4Excel(db.Context, "RPT01", "RptInfo", new[] { "RY" }));
                // The "S" argument picks the start date, 2023-02-01. The pattern "YYYY/mm/DD"
                // gives year, month and day, so here "mm" is the month.
                Assert.Equal("2023/02/01", service.CalculateFunction4Excel(db.Context, "RPT01", "RptDate", new[] { "YYYY/mm/DD", "S" }));
                // No saved parameters for another report id, or no id: the built-in defaults.
                Assert.Equal("0", service.CalculateFunction4Excel(db.Context, "RPT02", "RptInfo", new[] { "RY" }));
                Assert.Equal("", service.CalculateFunction4Excel(db.Context, "RPT01", "RptInfo", new[] { "RN" }));
                // "0001/01/01" is DateTime.MinValue, the start date when no parameters are found.
                Assert.Equal("0001/01/01", service.CalculateFunction4Excel(db.Context, "", "RptDate", new[] { "YYYY/mm/DD", "S" }));
            });
        }

        [Fact]
        public void CalculateExpression()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                KDSCaculateService service = new KDSCaculateService();
                CREKDReport report = CrReport(TestData.Sheet("S1"), TestData.Sheet("S2"), TestData.Sheet("S3"));
                // With FPeriod set to 2, RptInfo("RP") gives 2 and RptPage(2) names the second
                // sheet, "S2". So RptPage counts from 1, not from the zero-based FIndex.
                report.FPeriod = 2;
                // Without a report one is made from the calculation context (year 2024, period 6).
                Assert.Equal("2024", service.CalculateExpression(AppContext(db), "RptInfo(\"RY\")"));
                Assert.Equal("S2", Calc(db, "RptPage(RptInfo(\"RP\"))", report));
                // RptInfo returns text such as "2024", but arithmetic turns it into a decimal:
                // 2024 * 100 + 2 = 202402.
                Assert.Equal(202402m, Calc(db, "RptInfo(\"RY\")*100+RptInfo(\"RP\")", report));
                Assert.Equal(true, Calc(db, "RptInfo(\"RY\")>2000", report));
                Assert.Throws<KDException>(() => Calc(db, "NoSuchFunction(1)", report));
                // The overload that takes an already parsed tree gives the same result as the text
                // form.
                Assert.Equal("Balance", service.CalculateExpression(AppContext(db), new Expression("RptInfo(\"RN\")").ParsedExpression, report));
            });
        }

        [Fact]
        public void CalculateExpressions()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                KDSCaculateService service = new KDSCaculateService();
                CREKDReport report = CrReport(TestData.Sheet("S1"));
                // Text results are keyed by the formula text itself. CrReport's period 5 makes
                // "RptInfo(\"RP\")+1" equal to 6.
                IDictionary<string, object> fromText = service.CalculateExpressions(AppContext(db), new List<string> { "RptInfo(\"RP\")+1", "RptInfo(\"RN\")" }, report);
                Assert.Equal(6m, fromText["RptInfo(\"RP\")+1"]);
                Assert.Equal("Balance", fromText["RptInfo(\"RN\")"]);
                // Results of the tree overload are keyed by the names given, so "year" holds 2024
                // - 1 = 2023.
                IDictionary<string, object> fromTrees = service.CalculateExpressions(AppContext(db),
                    new Dictionary<string, BaseExpression> { { "year", new Expression("RptInfo(\"RY\")-1").ParsedExpression } }, report);
                Assert.Equal(2023m, fromTrees["year"]);
            });
        }

        [Fact]
        public void HasAcctBookPermission()
        {
            // The PermissionService stub reads these rows. Role 10 of user 100001 may use book 1,
            // and role 20 of user 100002 may use book 2, both for form KDS_FormulaParams on
            // BD_AccountBook in org 1.
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                for (int book = 1; book <= 2; book++)
                {
                    db.Execute("INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID, FNUMBER, FNAME, FACCTSYSTEMID, FACCOUNTORGID, FDOCUMENTSTATUS, FFORBIDSTATUS) VALUES (@p0, @p1, @p1, 1, 1, 'C', 'A')", book, "B0" + book);
                }
                db.Execute("INSERT INTO T_HOST_USERROLE (FUSERID, FROLEID) VALUES (100001, 10), (100002, 20)");
                db.Execute("INSERT INTO T_HOST_ROLEDATARULE (FROLEID, FFORMID, FBASEDATAFORMID, FORGID, FFILTERSTRING) VALUES "
                    + "(10, 'KDS_FormulaParams', 'BD_AccountBook', 1, 'FBOOKID IN (1)'), (20, 'KDS_FormulaParams', 'BD_AccountBook', 1, 'FBOOKID IN (2)')");
                KDSCaculateService service = new KDSCaculateService();
                Context other = new Context { DBId = db.Context.DBId, UserId = 100002 };
                // db.Context's user is let through for book 1 but not book 2, which matches role
                // 10's rule.
                Assert.True(service.HasAcctBookPermission(db.Context, 1));
                Assert.False(service.HasAcctBookPermission(db.Context, 2));
                Assert.False(service.HasAcctBookPermission(other, 1));
                Assert.True(service.HasAcctBookPermission(other, 2));
                // Book 3 was never inserted, so it is refused even though only the rule for book 2
                // applies.
                Assert.False(service.HasAcctBookPermission(other, 3));
            });
        }

        [Fact]
        public void REF()
        {
            // S2 holds A1 = 5 and B1 = 1. REF("S2","A1*2+B1") gives 5 * 2 + 1 = 11.
            // REF("S2:S3","A1") adds 5 + 7 = 12.
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                EKDSheet main = TestData.Sheet("Main", "A1", "=REF(\"S2\",\"A1*2+B1\")", "A2", "=REF(\"S2:S3\",\"A1\")", "A3", "=REF(\"Nope\",\"A1\")", "A4", "=REF(\"S2\",\"\")");
                EKDReport report = TestData.Report("R", main, TestData.Sheet("S2", "A1", 5m, "B1", 1m), TestData.Sheet("S3", "A1", 7m));
                // RecalculateReport writes each formula's result into its cell, and TestData.Cell
                // reads it back from the sheet.
                new KDSCaculateService().RecalculateReport(db.Context, new KDSContext { SubSystemName = "KDS" }, report);
                Assert.Equal(11m, TestData.Cell(report.Sheets[0], "A1"));
                Assert.Equal(12m, TestData.Cell(report.Sheets[0], "A2"));
                Assert.Equal(0m, Convert.ToDecimal(TestData.Cell(report.Sheets[0], "A3")));
                // An empty formula gives "#VALUE?", with a question mark, which is a different
                // text from the "#VALUE!" that RptDate and GetCellStyleAndFormula give.
                Assert.Equal("#VALUE?", TestData.Cell(report.Sheets[0], "A4"));
            });
        }

        [Fact]
        public void RptInfo()
        {
            // The report is at period 5, and EndPeriod is set to 7 in the formula defaults. Every
            // result comes back as text, numbers included.
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                CREKDReport report = CrReport(TestData.Sheet("S1"));
                report.GetEKDReportFormulaDefaultParams().EndPeriod = 7;
                Assert.Equal("Balance", Calc(db, "RptInfo(\"RN\")", report));
                Assert.Equal("2024", Calc(db, "RptInfo(\"RY\")", report));
                Assert.Equal("5", Calc(db, "RptInfo(\"RP\")", report));
                // The start period is not set, and it reads as the report's period 5.
                Assert.Equal("5", Calc(db, "RptInfo(\"SP\")", report));
                Assert.Equal("7", Calc(db, "RptInfo(\"EP\")", report));
                Assert.Equal("Head office", Calc(db, "RptInfo(\"O\")", report));
                Assert.Equal("2024-05-31", Calc(db, "RptInfo(\"SD\")", report));
                // An unknown code gives a single space, not an empty string.
                Assert.Equal(" ", Calc(db, "RptInfo(\"XX\")", report));
            });
        }

        [Fact]
        public void RptDate()
        {
            // EndDate carries a time of 13:45, and none of it shows in the results. In "YYYY-mm
            // MMM", "mm" gives 05, the month, not the minutes 45.
            TestDatabase.Run(db =>
            {
                CREKDReport report = CrReport(TestData.Sheet("S1"));
                report.GetEKDReportFormulaDefaultParams().StartDate = new DateTime(2024, 5, 1);
                report.GetEKDReportFormulaDefaultParams().EndDate = new DateTime(2024, 5, 31, 13, 45, 0);
                Assert.Equal("2024-05-31", Calc(db, "RptDate(\"\")", report));
                Assert.Equal("31.05.2024", Calc(db, "RptDate(\"DD.mm.YYYY\",\"D\")", report));
                // The lower-case "yyyy" and upper-case "MM" and "dd" are accepted as well. With
                // "S", the start date 2024-05-01 is used.
                Assert.Equal("2024/05/01", Calc(db, "RptDate(\"yyyy/MM/dd\",\"S\")", report));
                Assert.Equal("2024-05 May", Calc(db, "RptDate(\"YYYY-mm MMM\",\"E\")", report));
                Assert.Equal("#VALUE!", Calc(db, "RptDate(\"%\",\"E\")", report));
            });
        }

        [Fact]
        public void RptPage()
        {
            // RptPage(0) gives the sheet the formula is on. RptPage(n) gives the nth sheet
            // counting from 1, so RptPage(2) on "Second" names itself and RptPage(1) on "First"
            // does too.
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                EKDReport report = TestData.Report("R",
                    TestData.Sheet("First", "A1", "=RptPage(0)", "A2", "=RptPage(1)"),
                    TestData.Sheet("Second", "A1", "=RptPage(0)", "A2", "=RptPage(2)"));
                new KDSCaculateService().RecalculateReport(db.Context, new KDSContext { SubSystemName = "KDS" }, report);
                Assert.Equal("First", TestData.Cell(report.Sheets[0], "A1"));
                Assert.Equal("First", TestData.Cell(report.Sheets[0], "A2"));
                Assert.Equal("Second", TestData.Cell(report.Sheets[1], "A1"));
                Assert.Equal("Second", TestData.Cell(report.Sheets[1], "A2"));
            });
        }

        [Fact]
        public void GetCellStyleAndFormula()
        {
            // GetStyle(1, 1) is row 1, column 1 counted from zero, which is cell B2.
            // SetColumnWidth(1, ...) is column B.
            TestDatabase.Run(db =>
            {
                EKDSheet styled = TestData.Sheet("Styled", "B2", 1m);
                var model = styled.GetDefaultDataModel().DataModel;
                model.GetStyle(1, 1).BackColor = "Red";
                model.SetColumnWidth(1, 120f);
                CREKDReport report = CrReport(TestData.Sheet("S1"), styled);
                // The sheet is named "styled" in lower case and still found, so the name lookup
                // ignores case.
                JObject style = JObject.Parse((string)Calc(db, "GetCellStyleAndFormula(\"styled\",\"B2\")", report));
                // The BackColor value is itself JSON text, so its string form keeps the quotes:
                // "\"Red\"".
                Assert.Equal("\"Red\"", (string)style["BackColor"]);
                Assert.Equal(120f, (float)style["ColumnWidth"]);
                // No row height was set, and 20 is what comes back.
                Assert.Equal(20f, (float)style["RowHeight"]);
                Assert.Equal("#VALUE!", Calc(db, "GetCellStyleAndFormula(\"Nope\",\"B2\")", report));
            });
        }

        // ---- faults ----------------------------------------------------------------------------

        [Fact]
        public void VerifyInReportRangesSplitPerCell()
        {
            TestDatabase.Run(db =>
            {
                EKDSheet sheet = TestData.Sheet("S1", "A1", 1m, "A2", 2m, "A3", 3m, "B1", 1m, "B2", 9m, "B3", 3m, "C1", 2m);
                EKDReport report = TestData.Report("R", sheet);
                RptVerifyInnerResult result = VerifyIn(db, report, InnerRelations(report, sheet,
                    "A1:A3=B1:B3|2", "1", "A1:A3=B1:B3", "0", "A1:A2=B1:B3", "0", "A1:A2<=C1", "0"));
                // A holds 1, 2, 3 and B holds 1, 9, 3. With "|2", the rule passes and A2 and B2
                // are left out of RangeList. Without it, the rule fails at 2 against 9. A1:A2<=C1
                // checks 1 <= 2 and 2 <= 2, so it passes.
                Assert.Equal(new[] { true, false, false, true }, result.VerifyFormulas.Select(f => f.IsSuccess));
                // The message names the failing pair on a line of its own, followed by its
                // indented left expression.
                Assert.Contains("A2=B2" + Environment.NewLine + "    左表达式：A2=2", result.Message);
                // Only the cells compared are listed: the shorter range stops the split, and a
                // single cell compared with every cell of a range is listed too.
                Assert.Equal(new[] { "A1,A3,B1,B3", "A1,A2,A3,B1,B2,B3", "A1,A2,B1,B2", "A1,A2,C1" }, result.VerifyFormulas.Select(f => f.RangeList));
            });
        }

        [Fact]
        public void VerifyInReportStrengthRoundingAndParseErrors()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                EKDSheet sheet = TestData.Sheet("S1", "A1", 1.004m, "B1", 1m, "A2", 2m);
                EKDReport report = TestData.Report("R", sheet);
                report.FCurrencyID = 1;
                // Cells are rounded to the currency's two places; a failing rule of strength "0"
                // lets the next step go on.
                RptVerifyInnerResult result = VerifyIn(db, report, InnerRelations(report, sheet, "A1=B1", "1", "A2=B1", "0"));
                Assert.Equal(new[] { true, false }, result.VerifyFormulas.Select(f => f.IsSuccess));
                Assert.False(result.IsSuccess);
                Assert.True(result.IsAllowNextStep);
                // A formula that does not parse, has no comparison or has two blocks whatever its strength.
                foreach (string formula in new[] { "A1=(B1", "A1+B1", "A1=B1=A2" })
                {
                    // Each case is a single row at strength "0", and still the next step is
                    // refused.
                    result = VerifyIn(db, report, InnerRelations(report, sheet, formula, "0"));
                    Assert.False(result.IsAllowNextStep);
                    // FailMessage quotes the formula text exactly as it was given.
                    Assert.Contains("公式" + formula + "不合法", result.VerifyFormulas.Single().FailMessage);
                }
            });
        }

        [Fact]
        public void VerifyRptItemsToleranceOperatorsAndDigits()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                // Currency 2 keeps three amount digits, while the report built by VerifyItems uses
                // currency 1 by default.
                db.Execute("INSERT INTO T_BD_CURRENCY (FCURRENCYID, FNUMBER, FNAME, FAMOUNTDIGITS) VALUES (2, 'USD', 'Dollar', 3)");
                DataTable items = ItemData("I01", 10m, "I02", 10m, "I03", 10.3m, "I04", 10.004m);
                DataTable rules = ItemRules(
                    Item("I01"), "<>", Item("I02"), 0.5m, "0",
                    Item("I01"), ">", Item("I02"), 0.5m, "0",
                    Item("I01"), ">", Item("I03"), 0.5m, "0",
                    Item("I01"), "=", Item("I04"), 0m, "0",
                    Item("I01"), "=", Item("NONE"), 0m, "1");
                // Equal sides fail "<>" and ">" whatever the tolerance; a ">" short by less than
                // the error range passes; 10.004 is 10 at the currency's two places; a rule on an
                // item without data is skipped.
                RptVerifyItemResult result = VerifyItems(db, rules, items);
                // There are five rules and only four results, because the rule on "NONE" is
                // dropped. The third rule passes because 10 is short of 10.3 by only 0.3.
                Assert.Equal(new[] { false, false, true, true }, result.VerifyFormulas.Select(f => f.IsSuccess));
                // Every failing rule here has strength "0", and the strength "1" rule was skipped,
                // so the next step may go on.
                Assert.True(result.IsAllowNextStep);
                // At three places it is not.
                result = VerifyItems(db, ItemRules(Item("I01"), "=", Item("I04"), 0m, "1"), items, 2);
                // At three places, 10.004 no longer equals 10, and the rule's strength "1" blocks
                // the next step.
                Assert.False(result.VerifyFormulas.Single().IsSuccess);
                Assert.False(result.IsAllowNextStep);
            });
        }

        [Fact]
        public void HasAcctBookPermissionWithOrInRule()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                for (int book = 1; book <= 3; book++)
                {
                    db.Execute("INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID, FNUMBER, FNAME, FACCTSYSTEMID, FACCOUNTORGID, FDOCUMENTSTATUS, FFORBIDSTATUS) VALUES (@p0, @p1, @p1, 1, 1, 'C', 'A')", book, "B0" + book);
                }
                db.Execute("INSERT INTO T_HOST_USERROLE (FUSERID, FROLEID) VALUES (100001, 10)");
                // The doubled quote is SQL for a single quote, so the filter matches FNUMBER =
                // 'B02'. Book 2 is reached through its number, not its id.
                db.Execute("INSERT INTO T_HOST_ROLEDATARULE (FROLEID, FFORMID, FBASEDATAFORMID, FORGID, FFILTERSTRING) VALUES (10, 'KDS_FormulaParams', 'BD_AccountBook', 1, 'FBOOKID = 1 OR FNUMBER = ''B02''')");
                KDSCaculateService service = new KDSCaculateService();
                Assert.True(service.HasAcctBookPermission(db.Context, 2));
                Assert.False(service.HasAcctBookPermission(db.Context, 3));
                // A user with no data rule may use every book there is.
                Context free = new Context { DBId = db.Context.DBId, UserId = 100009 };
                Assert.True(service.HasAcctBookPermission(free, 3));
                // Book 4 does not exist, so even a user without rules is refused.
                Assert.False(service.HasAcctBookPermission(free, 4));
            });
        }

        [Fact]
        public void RptInfoRelativeStartAndEndPeriod()
        {
            TestDatabase.Run(db =>
            {
                CREKDReport report = CrReport(TestData.Sheet("S1"));
                report.GetEKDReportFormulaDefaultParams().StartPeriod = -1;
                report.GetEKDReportFormulaDefaultParams().EndPeriod = -2;
                // A negative setting counts back from the report's period 5: -1 gives 4 and -2
                // gives 3.
                Assert.Equal("4", Calc(db, "RptInfo(\"SP\")", report));
                Assert.Equal("3", Calc(db, "RptInfo(\"EP\")", report));
            });
        }

        [Fact]
        public void RptInfoDimensionsWithoutPropertyRow()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                db.Execute("INSERT INTO t_bd_flexitemproperty (FID, FVALUETYPE, FVALUESOURCE) VALUES (1, '0', 'ORG_Organizations'), (2, '2', 'PRJ')");
                db.Execute("INSERT INTO t_bd_flexitemproperty_L (FID, FLOCALEID, FNAME) VALUES (1, 2052, 'Org'), (2, 2052, 'Project')");
                CREKDReport report = CrReport(TestData.Sheet("S1"));
                // A typed-in dimension has no property row to read names from, so it adds an empty
                // entry.
                var dimensions = report.GetEKDReportFormulaDefaultParams().FlexItemParamList;
                dimensions.Add(new Kingdee.BOS.KDSReportEntity.BusinessClass.FlexItemParam { FlexItemName = "PRJ", FlexItemNumberFrom = "P1" });
                dimensions.Add(new Kingdee.BOS.KDSReportEntity.BusinessClass.FlexItemParam { FlexItemName = "ORG_Organizations", FlexItemNumberFrom = "ORG01", FlexItemNumberTo = "ORG01" });
                // The entries are joined by commas in list order, so the empty "PRJ" entry leaves
                // the result starting with a comma. The org entry is the property's name, a colon,
                // then the names of the from and to orgs joined by "-".
                Assert.Equal(",Org:Head office-Head office", Calc(db, "RptInfo(\"FI\")", report));
            });
        }

        [Fact]
        public void RptPageOutOfRangeAndSample()
        {
            TestDatabase.Run(db =>
            {
                CREKDReport report = CrReport(TestData.Sheet("S1"), TestData.Sheet("S2"));
                // With two sheets, 3 is past the end and -1 is before it, and both give "".
                Assert.Equal("", Calc(db, "RptPage(3)", report));
                Assert.Equal("", Calc(db, "RptPage(-1)", report));
                report.FIsSample = true;
                // Once FIsSample is set, even a valid page number gives "".
                Assert.Equal("", Calc(db, "RptPage(1)", report));
            });
        }

        [Fact]
        public void REFTextValuesAndReversedRange()
        {
            TestDatabase.Run(db =>
            {
                EKDSheet main = TestData.Sheet("Main", "A1", "=REF(\"S2:S3\",\"C1\")", "A2", "=REF(\"S3:S2\",\"A1\")", "A3", "=REF(\"S2:Nope\",\"A1\")");
                EKDReport report = TestData.Report("R", main, TestData.Sheet("S2", "A1", 5m, "C1", "N/A"), TestData.Sheet("S3", "A1", 7m, "C1", "x"));
                new KDSCaculateService().RecalculateReport(db.Context, new KDSContext { SubSystemName = "KDS" }, report);
                // Text cells over a range are joined with a space: "N/A" from S2 and "x" from S3.
                Assert.Equal("N/A x", TestData.Cell(report.Sheets[0], "A1"));
                // A range written in reverse order, S3 to S2, gives 0. So does a range that ends
                // at a missing sheet.
                Assert.Equal(0m, Convert.ToDecimal(TestData.Cell(report.Sheets[0], "A2")));
                Assert.Equal(0m, Convert.ToDecimal(TestData.Cell(report.Sheets[0], "A3")));
            });
        }

        [Fact]
        public void GetCellStyleAndFormulaOfActiveSheet()
        {
            TestDatabase.Run(db =>
            {
                EKDSheet active = TestData.Sheet("Active", "A1", 1m);
                // SetRowHeight(0, ...) sets row 0, the row that holds A1.
                active.GetDefaultDataModel().DataModel.SetRowHeight(0, 33f);
                CREKDReport report = CrReport(TestData.Sheet("S1"), active);
                report.FActiveSheetIndex = 1;
                // An empty sheet name picks the active sheet, which is index 1 ("Active"), so the
                // row height set above is read.
                Assert.Equal(33f, (float)JObject.Parse((string)Calc(db, "GetCellStyleAndFormula(\"\",\"A1\")", report))["RowHeight"]);
                // An empty cell address gives "#VALUE!" even though the sheet exists.
                Assert.Equal("#VALUE!", Calc(db, "GetCellStyleAndFormula(\"S1\",\"\")", report));
            });
        }
    }
}
