/*
 * Exercises KDSCaculateService's recalculation entry points against a test database that
 * TestDatabase.Run sets up for each test, with sheets and reports built by TestData helpers. Each
 * test seeds tables or system parameters and builds sheets whose cells hold values, spreadsheet
 * formulas, platform functions such as SumAmt, RptInfo and REF, or item formulas placed in cell
 * tags. It then calls one service method and checks the calculated cells, each sheet's success
 * flag and message, and the returned objects. Helpers write stale values and tags straight into a
 * sheet's default data model, build item tables, switch the memory-table parameter and serialize a
 * report to a spread blob. Tests that change parameters depend on call order within one database,
 * because a parameter row stays in place for every later call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using FarPoint.Win.Spread;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.BusinessClass;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Xunit;

namespace Kingdee.BOS.App.KDSCaculateService.Tests
{
    /// <summary>
    /// Recalculation of spread blobs, data models, reports, sheets, item
    /// formulas, background compute tasks and spreadsheet JSON, all through KDSCaculateService.
    /// </summary>
    public class RecalculationTests
    {
        /// <summary>
        /// Passed as the KDS context argument of every service call; its subsystem name is the same
        /// string as the subsystem id under which the FIsLockedSheetCanRecal row is inserted later.
        /// </summary>
        private static KDSContext Kds()
        {
            return new KDSContext { SubSystemName = "KDS" };
        }

        /// <summary>
        /// Amount rows (number, amount): A 10 and 5, B 7; SumAmt sums them by number, so
        /// SumAmt("A") = 15 and SumAmt("B") = 7.
        /// </summary>
        private static void Amounts(TestDatabase db)
        {
            // Basics runs first, so the amount table and its function are added on top of the
            // shared base data.
            TestData.Basics(db);
            db.Execute("CREATE TABLE T_TEST_AMT (FNUMBER TEXT, FAMOUNT REAL)");
            db.Execute("INSERT INTO T_TEST_AMT VALUES ('A', 10), ('A', 5), ('B', 7)");
            // Registers SumAmt with id 100 over the amount table; RecalculateSpreadReport later
            // moves the function with that id into a user group.
            TestData.SqlFunction(db, 100, "SumAmt", "T_TEST_AMT t1", 1, "=");
        }

        /// <summary>
        /// Convert.ToDecimal turns null into 0, so an empty cell reads 0, while an error text in a
        /// cell throws; that is why text results are checked through TestData.Cell instead.
        /// </summary>
        private static decimal Num(EKDSheet sheet, string cell)
        {
            return Convert.ToDecimal(TestData.Cell(sheet, cell));
        }

        /// <summary>
        /// Gives a cell a value while keeping its formula (a value left from an earlier calculation).
        /// </summary>
        private static void Stale(EKDSheet sheet, string cell, object value)
        {
            int row, col;
            // Cell names map to zero-based positions, so "B1" gives row 0, column 1, the same
            // indices the tests pass to GetValue and GetFormula.
            Kingdee.BOS.KDSReportEntity.Expressions.CellReference.TryParse(cell, out row, out col);
            // Writing through the data model changes only the value, so the formula set by
            // TestData.Sheet stays, and a test can tell whether recalculation replaced the value.
            sheet.GetDefaultDataModel().DataModel.SetValue(row, col, value);
        }

        private static void Tag(EKDSheet sheet, string cell, string tag)
        {
            int row, col;
            Kingdee.BOS.KDSReportEntity.Expressions.CellReference.TryParse(cell, out row, out col);
            // The tag holds an item formula text; the item recalculation methods read these tags,
            // not the cell formulas.
            sheet.GetDefaultDataModel().DataModel.SetTag(row, col, tag);
        }

        /// <summary>
        /// Item data rows: number, year, period, data type, dimension, FAmount, OccurAmount,
        /// AdjustAmount.
        /// </summary>
        private static DataTable Items(params object[][] rows)
        {
            // Column order matches the positions in each row array, because Rows.Add with an
            // object array fills columns by position.
            DataTable table = new DataTable();
            table.Columns.Add("ItemNumber");
            table.Columns.Add("Year", typeof(int));
            table.Columns.Add("Period", typeof(int));
            table.Columns.Add("ItemDataTypeNumber");
            table.Columns.Add("RptDimension");
            table.Columns.Add("FAmount", typeof(decimal));
            table.Columns.Add("OccurAmount", typeof(decimal));
            table.Columns.Add("AdjustAmount", typeof(decimal));
            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }
            return table;
        }

        private static void UseMemoryDB(TestDatabase db, bool on)
        {
            // Deleting first makes the switch repeatable: two calls with true leave one row, and a
            // call with false leaves none.
            db.Execute("DELETE FROM T_CR_SYSPARAMETER WHERE FKEY = 'FIsUseMemoryDB'");
            if (on)
            {
                // The row is stored under subsystem 'CR' with the value '1'.
                db.Execute("INSERT INTO T_CR_SYSPARAMETER (FSUBSYSTEMID, FKEY, FVALUE) VALUES ('CR', 'FIsUseMemoryDB', '1')");
            }
        }

        private static byte[] Blob(EKDReport report)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // SaveXml writes the spread built from the report into memory as XML, the same
                // form the batch test later reopens with FpSpread.Open.
                SpreadSerializer.SaveXml(report.TurnToSpread(), stream, false);
                return stream.ToArray();
            }
        }

        // ---- BatchCalculateAll, reports -------------------------------------------------------

        /// <summary>
        /// Two reports of different content recalculated together (a thousand rows each, so that
        /// both are at work at once): each blob comes back with its own sheet and its own formulas
        /// calculated, and the reports are returned.
        /// </summary>
        [Fact]
        public void BatchCalculateAll_Reports()
        {
            TestDatabase.Run(db =>
            {
                List<EKDReport> reports = new List<EKDReport>();
                // Values start at n * 10000, so report 1 holds 10000 to 10999 and report 2 holds
                // 20000 to 20999; a blob carrying the other report's results would fail the check.
                for (int n = 1; n <= 2; n++)
                {
                    EKDSheet sheet = TestData.Sheet("S" + n);
                    for (int r = 0; r < 1000; r++)
                    {
                        sheet.GetDefaultDataModel().DataModel.SetValue(r, 0, (decimal)(n * 10000 + r));
                        // Formula row numbers are one-based: row index r in column B refers to
                        // A(r+1) in the same row.
                        sheet.GetDefaultDataModel().DataModel.SetFormula(r, 1, "A" + (r + 1) + "*2");
                    }
                    EKDReport report = TestData.Report("R" + n, sheet);
                    // The blob is filled before the call; the loop below reads each report's Blob
                    // again afterwards, so the service must rewrite it in place.
                    report.Blob = Blob(report);
                    reports.Add(report);
                }

                List<EKDReport> result = new KDSCaculateService().BatchCalculateAll(db.Context, Kds(), reports);

                for (int n = 1; n <= 2; n++)
                {
                    FpSpread spread = new FpSpread();
                    spread.Open(new MemoryStream(reports[n - 1].Blob));
                    Assert.Equal("S" + n, spread.Sheets[0].SheetName);
                    // For report 2 the last row holds 20999, so B1000 must be 2 * 20999 = 41998;
                    // for report 1 it is 21998.
                    Assert.Equal(2m * (n * 10000 + 999), Convert.ToDecimal(spread.Sheets[0].GetValue(999, 1)));
                }
                // The returned list must hold reports equal to the inputs, in the same order.
                Assert.Equal(reports, result);
            });
        }

        // ---- BatchCalculateAll, data models ---------------------------------------------------

        [Fact]
        public void BatchCalculateAll_DataModels()
        {
            TestDatabase.Run(db =>
            {
                KDDefaultSheetDataModel first = TestData.Sheet("S1", "A1", 2m, "B1", "=A1*3").GetDefaultDataModel();
                KDDefaultSheetDataModel second = TestData.Sheet("S2", "A1", 5m, "B1", "=Sum(A1,A1)+1").GetDefaultDataModel();
                KDSCaculateService service = new KDSCaculateService();

                // The list overload and the single-model overload are both called on one service
                // instance.
                List<KDDefaultSheetDataModel> result = service.BatchCalculateAll(db.Context, Kds(), new List<KDDefaultSheetDataModel> { first, second });
                KDDefaultSheetDataModel single = service.BatchCalculateAll(db.Context, Kds(), TestData.Sheet("S3", "A1", 4m, "B1", "=A1-1").GetDefaultDataModel());

                Assert.Equal(new[] { first, second }, result);
                // Checks read the original model objects, so they are calculated in place: 2 * 3 =
                // 6, Sum(5, 5) + 1 = 11 and 4 - 1 = 3.
                Assert.Equal(6m, Convert.ToDecimal(first.DataModel.GetValue(0, 1)));
                Assert.Equal(11m, Convert.ToDecimal(second.DataModel.GetValue(0, 1)));
                Assert.Equal(3m, Convert.ToDecimal(single.DataModel.GetValue(0, 1)));
            });
        }

        // ---- RecalculateReport ----------------------------------------------------------------

        /// <summary>
        /// Plain values, spreadsheet formulas, a custom SQL function, RptInfo and REF over two
        /// sheets; a third sheet whose function fails records the error while the others are
        /// calculated.
        /// </summary>
        [Fact]
        public void RecalculateReport()
        {
            TestDatabase.Run(db =>
            {
                Amounts(db);
                // BadAmt reads a table that does not exist, so evaluating it fails and marks sheet
                // S0 as failed.
                TestData.SqlFunction(db, 101, "BadAmt", "T_MISSING t1", 1, "=");
                EKDSheet bad = TestData.Sheet("S0", "A1", 1m, "B1", "=BadAmt(\"A\")", "C1", "=A1+1");
                // Expected S1 results: B1 = 2 * 3 = 6, C1 = 15 + 6 = 21, D1 is the report name, E1
                // = 40 + 1 = 41, F1 = 2 + 6 + 21 = 29; G1, a REF without a cell, gives an error
                // text.
                EKDSheet s1 = TestData.Sheet("S1", "A1", 2m, "B1", "=A1*3", "C1", "=SumAmt(\"A\")+B1", "D1", "=RptInfo(\"RN\")", "E1", "=REF(\"S2\",\"A1\")+1", "F1", "=Sum(A1:C1)", "G1", "=REF(\"S2\")");
                // S2 B1 = SumAmt("B") * 2 = 7 * 2 = 14.
                EKDSheet s2 = TestData.Sheet("S2", "A1", 40m, "B1", "=SumAmt(\"B\")*2");
                EKDReport report = TestData.Report("Balance", bad, s1, s2);

                // The result is indexed by sheet position: 0 is S0, 1 is S1 and 2 is S2.
                EKDReport result = new KDSCaculateService().RecalculateReport(db.Context, Kds(), report);

                Assert.Equal(6m, Num(result[1], "B1"));
                Assert.Equal(21m, Num(result[1], "C1"));
                Assert.Equal("Balance", TestData.Cell(result[1], "D1"));
                Assert.Equal(41m, Num(result[1], "E1"));
                Assert.Equal(29m, Num(result[1], "F1"));
                Assert.StartsWith("#", (string)TestData.Cell(result[1], "G1"));
                Assert.Equal(14m, Num(result[2], "B1"));
                Assert.True(result[1].SheetRecalulateResult.Scucess && result[2].SheetRecalulateResult.Scucess);
                // The failed sheet's message names the missing table, ignoring case, yet its plain
                // formula C1 = 1 + 1 = 2 is still calculated.
                Assert.False(result[0].SheetRecalulateResult.Scucess);
                Assert.Contains("T_MISSING", result[0].SheetRecalulateResult.ResultMessage, StringComparison.OrdinalIgnoreCase);
                Assert.Equal(2m, Num(result[0], "C1"));
                // Formulas stay in the cells after calculation, stored without the leading "=", so
                // the sheet can be recalculated again.
                Assert.Equal("SumAmt(\"A\")+B1", result[1].GetDefaultDataModel().DataModel.GetFormula(0, 2));
            });
        }

        /// <summary>
        /// With a recalculation order, only the listed sheets have their platform formulas
        /// calculated, RptPage(0) names the sheet being calculated, and REF reads a sheet
        /// calculated earlier in the run as recalculated, a later one as stored.
        /// </summary>
        [Fact]
        public void RecalculateReport_RecalSheetOrder()
        {
            TestDatabase.Run(db =>
            {
                Amounts(db);
                EKDSheet s1 = TestData.Sheet("S1", "A1", "=RptPage(0)", "B1", "=SumAmt(\"A\")", "C1", "=REF(\"S2\",\"B1\")");
                EKDSheet s2 = TestData.Sheet("S2", "A1", "=RptPage(0)", "B1", "=SumAmt(\"B\")", "C1", "=REF(\"S1\",\"B1\")");
                // A stale value of 1 shows which platform formulas ran: a B1 that still reads 1
                // was not recalculated.
                Stale(s1, "B1", 1m);
                Stale(s2, "B1", 1m);
                // S3 is left out of the order set below.
                EKDSheet s3 = TestData.Sheet("S3", "A1", 3m, "B1", "=SumAmt(\"A\")", "C1", "=A1*2");
                Stale(s3, "B1", 1m);
                EKDReport report = TestData.Report("R", s1, s2, s3);
                // The keys give the run order: S2 first, then S1.
                report.RecalSheetOrder = new Dictionary<int, string> { { 1, "S2" }, { 2, "S1" } };

                EKDReport result = new KDSCaculateService().RecalculateReport(db.Context, Kds(), report);

                Assert.Equal("S1", TestData.Cell(result[0], "A1"));
                Assert.Equal("S2", TestData.Cell(result[1], "A1"));
                // S1 B1 = SumAmt("A") = 15 and S2 B1 = SumAmt("B") = 7.
                Assert.Equal(15m, Num(result[0], "B1"));
                Assert.Equal(7m, Num(result[1], "B1"));
                // S1 runs after S2, so its REF reads S2's recalculated 7; S2 runs first, so its
                // REF reads S1's stored stale 1.
                Assert.Equal(7m, Num(result[0], "C1"));
                Assert.Equal(1m, Num(result[1], "C1"));
                // S3's SumAmt does not run and keeps 1, while its spreadsheet formula A1 * 2 = 3 *
                // 2 = 6 is still calculated.
                Assert.Equal(1m, Num(result[2], "B1"));
                Assert.Equal(6m, Num(result[2], "C1"));
            });
        }

        /// <summary>
        /// A locked sheet keeps its values (spreadsheet and platform formulas) in report, sheet and
        /// item recalculation, unless the KDS parameter FIsLockedSheetCanRecal allows it.
        /// </summary>
        [Fact]
        public void LockedSheetKeepsItsValues()
        {
            TestDatabase.Run(db =>
            {
                Amounts(db);
                // A fresh report is built for each call, so every check starts from the locked
                // sheet's stale values and not from an earlier call's results.
                Func<EKDReport> build = () =>
                {
                    EKDSheet locked = TestData.Sheet("L", "A1", 2m, "B1", "=A1*3", "C1", "=SumAmt(\"A\")");
                    // Stale values: 99 in B1 over =A1*3, 1 in C1 over =SumAmt("A"), and 1 in D1
                    // under an item tag.
                    Stale(locked, "B1", 99m);
                    Stale(locked, "C1", 1m);
                    Tag(locked, "D1", "Item(I01,0,0,YE)");
                    Stale(locked, "D1", 1m);
                    locked.FIsLocked = true;
                    // The locked sheet sits at index 1, after the unlocked sheet S.
                    return TestData.Report("R", TestData.Sheet("S", "A1", 2m, "B1", "=A1*3"), locked);
                };
                // One item row for I01 at 2024, period 3, with amount 100, which D1 reads once
                // recalculation is allowed.
                DataTable items = Items(new object[] { "I01", 2024, 3, "YE", "", 100m, 0m, 0m });
                KDSCaculateService service = new KDSCaculateService();

                EKDReport report = service.RecalculateReport(db.Context, Kds(), build());
                EKDSheet sheet = service.RecalculateSheet(db.Context, Kds(), build(), 1);
                EKDSheet itemSheet = service.RecalculateSheetItem(db.Context, Kds(), build(), items, 1);

                // The unlocked sheet is still calculated: 2 * 3 = 6.
                Assert.Equal(6m, Num(report[0], "B1"));
                foreach (EKDSheet kept in new[] { report[1], sheet, itemSheet })
                {
                    Assert.Equal(new[] { 99m, 1m, 1m }, new[] { Num(kept, "B1"), Num(kept, "C1"), Num(kept, "D1") });
                    // Each of the three methods reports no success for a sheet it kept.
                    Assert.False(kept.SheetRecalulateResult.Scucess);
                }

                // The parameter row is added partway through the test, so only the calls below run
                // with it set.
                db.Execute("INSERT INTO T_CR_SYSPARAMETER (FSUBSYSTEMID, FKEY, FVALUE) VALUES ('KDS', 'FIsLockedSheetCanRecal', '1')");
                report = service.RecalculateReport(db.Context, Kds(), build());
                sheet = service.RecalculateSheet(db.Context, Kds(), build(), 1);
                itemSheet = service.RecalculateSheetItem(db.Context, Kds(), build(), items, 1);

                // With the parameter set, B1 = 6 and C1 = 15, D1 takes the item's 100, and every
                // call reports success.
                Assert.Equal(new[] { 6m, 15m }, new[] { Num(report[1], "B1"), Num(report[1], "C1") });
                Assert.Equal(new[] { 6m, 15m }, new[] { Num(sheet, "B1"), Num(sheet, "C1") });
                Assert.Equal(100m, Num(itemSheet, "D1"));
                Assert.True(report[1].SheetRecalulateResult.Scucess && sheet.SheetRecalulateResult.Scucess && itemSheet.SheetRecalulateResult.Scucess);
            });
        }

        // ---- RecalculateReportItem ------------------------------------------------------------

        /// <summary>
        /// Item formulas in cell tags take their values from the item rows, with year and period
        /// relative to the report's (0 = current, negative = back); a cell formula that reads the
        /// item cells is calculated after them. The memory-table path (here with a sheet order)
        /// gives the same values.
        /// </summary>
        [Fact]
        public void RecalculateReportItem()
        {
            TestDatabase.Run(db =>
            {
                DataTable items = Items(
                    new object[] { "I01", 2024, 3, "YE", "", 100m, 0m, 0m },
                    new object[] { "I01", 2023, 3, "YE", "", 80m, 0m, 0m },
                    new object[] { "I01", 2024, 2, "YE", "", 90m, 0m, 0m },
                    new object[] { "I01", 2023, 1, "YE", "", 70m, 0m, 0m },
                    new object[] { "I02", 2024, 3, "YE", "", 5m, 0m, 0m });
                // Both paths run against the same item rows and must give the same numbers.
                foreach (bool memory in new[] { false, true })
                {
                    UseMemoryDB(db, memory);
                    EKDSheet s1 = TestData.Sheet("S1", "B1", "=A1+A2+A3-A4");
                    // The expected values place the report at 2024, period 3, so this cell reads
                    // that row: 100.
                    Tag(s1, "A1", "Item(I01,0,0,YE)");
                    // One year back: 2023, period 3, which is 80.
                    Tag(s1, "A2", "Item(I01,-1,0,YE)");
                    // A year of 2024 is taken as absolute, with the period one back: 2024, period
                    // 2, which is 90.
                    Tag(s1, "A3", "Item(I01,2024,-1,YE)");
                    // One year and two periods back: 2023, period 1, which is 70.
                    Tag(s1, "A4", "Item(I01,-1,-2,YE)");
                    // S2 B1 = I02's 5 * 2 = 10.
                    EKDSheet s2 = TestData.Sheet("S2", "B1", "=A1*2");
                    Tag(s2, "A1", "Item(I02,0,0,YE)");

                    EKDReport report = TestData.Report("R", s1, s2);
                    // The order is set only on the memory pass; the plain pass runs with none.
                    report.RecalSheetOrder = memory ? new Dictionary<int, string> { { 1, "S2" }, { 2, "S1" } } : null;

                    EKDReport result = new KDSCaculateService().RecalculateReportItem(db.Context, Kds(), report, items);

                    // B1 = 100 + 80 + 90 - 70 = 200, which needs the item cells filled before the
                    // cell formula runs.
                    Assert.Equal(new[] { 100m, 80m, 90m, 70m, 200m }, new[] { "A1", "A2", "A3", "A4", "B1" }.Select(c => Num(result[0], c)).ToArray());
                    Assert.Equal(new[] { 5m, 10m }, new[] { Num(result[1], "A1"), Num(result[1], "B1") });
                    Assert.True(result[0].SheetRecalulateResult.Scucess && result[1].SheetRecalulateResult.Scucess);
                }
            });
        }

        // ---- RecalculateSheetItem -------------------------------------------------------------

        /// <summary>
        /// Item, DItem, SDItem, SFItem, GZDGItem, and Item as Summary (summary report) and
        /// Consolidated (consolidated report), each from its rows, through the plain and the
        /// memory-table path; a work paper whose fill info has no adjustment adds AdjustAmount.
        /// </summary>
        [Fact]
        public void RecalculateSheetItem_ItemFunctions()
        {
            TestDatabase.Run(db =>
            {
                // Rows differ by dimension: I01 has a plain row and a "Summary" row, I02 has "D1"
                // and plain rows, I03 has only "D3" and I05 only "C1". Three separate amounts per
                // row show which column each function reads.
                DataTable items = Items(
                    new object[] { "I01", 2024, 3, "YE", "", 100m, 11m, 1m },
                    new object[] { "I01", 2024, 3, "YE", "Summary", 300m, 33m, 3m },
                    new object[] { "I02", 2024, 3, "YE", "D1", 200m, 22m, 2m },
                    new object[] { "I02", 2024, 3, "YE", "", 150m, 15m, 1m },
                    new object[] { "I03", 2024, 3, "YE", "D3", 500m, 55m, 5m },
                    new object[] { "I05", 2024, 3, "YE", "C1", 400m, 44m, 4m });
                EKDSheet sheet = TestData.Sheet("S1");
                Tag(sheet, "A1", "Item(I01,0,0,YE)");
                // The text after "$" is JSON holding the item, the relative year and period, the
                // data type and the dimension key; DItem reads I02 at D1, FAmount 200.
                Tag(sheet, "A2", "DItem(I02)$" + "{\"ItemNumber\":\"I02\",\"Year\":0,\"Period\":0,\"ItemDataTypeNumber\":\"YE\",\"DimensionKey\":\"D1\"}");
                // SDItem with Occur reads I02's OccurAmount at D1: 22.
                Tag(sheet, "A3", "SDItem(Occur,0,0,YE,I02,x)$" + "{\"DimensionKey\":\"D1\"}");
                // SFItem with Occur on I01 is expected to give 33, the OccurAmount of the Summary
                // row.
                Tag(sheet, "A4", "SFItem(I01,0,0,YE,Occur)");
                // GZDGItem with SingleOccur on I03 is expected to give 55, the OccurAmount of the
                // D3 row.
                Tag(sheet, "A5", "GZDGItem(I03,0,0,YE,SingleOccur)");
                // I05 has only a C1 row, so it reads 0 except in the consolidated report, where it
                // gives 400.
                Tag(sheet, "A6", "Item(I05,0,0,YE)");
                // On the work paper, this fill info without adjustment adds AdjustAmount: SFItem
                // 33 + 3 = 36 and GZDGItem 55 + 5 = 60.
                sheet.SheetTag = new Dictionary<string, object> { { "WokingPaperSampleFillInfo", new WokingPaperSampleFillInfo { HasFillAdjust = false } } };
                EKDReport report = TestData.Report("R", sheet);
                KDSCaculateService service = new KDSCaculateService();
                // A1 of the consolidated report matches both I01 rows (no dimension filter): not checked.
                var expected = new Dictionary<KDSEnums.enuReportType, decimal?[]>
                {
                    { KDSEnums.enuReportType.NORMAL, new decimal?[] { 100m, 200m, 22m, 33m, 55m, 0m } },
                    { KDSEnums.enuReportType.EnumSummaryReport, new decimal?[] { 300m, 200m, 22m, 33m, 55m, 0m } },
                    { KDSEnums.enuReportType.EnumConsolidatedReportTable, new decimal?[] { null, 200m, 22m, 33m, 55m, 400m } },
                    { KDSEnums.enuReportType.EnumWorkPaper, new decimal?[] { 100m, 200m, 22m, 36m, 60m, 0m } }
                };

                // Eight runs: each report type on both paths, reusing one report whose FRptType is
                // switched each time.
                foreach (bool memory in new[] { false, true })
                {
                    UseMemoryDB(db, memory);
                    foreach (var type in expected)
                    {
                        // The summary report reads the Summary row for A1, which is 300.
                        report.FRptType = type.Key;
                        EKDSheet result = service.RecalculateSheetItem(db.Context, Kds(), report, items, 0);
                        // The message is passed so that a failed run shows the service's error
                        // text.
                        Assert.True(result.SheetRecalulateResult.Scucess, result.SheetRecalulateResult.ResultMessage);
                        var actual = new[] { "A1", "A2", "A3", "A4", "A5", "A6" }.Select(c => (decimal?)Num(result, c)).ToArray();
                        // Where the expected A1 is null, the actual value is masked to null, so
                        // only that cell is skipped.
                        actual[0] = type.Value[0] == null ? null : actual[0];
                        Assert.Equal(type.Value, actual);
                    }
                }
            });
        }

        /// <summary>
        /// Relative periods: one period back from period 1 is period 0 for every item function
        /// (it is not resolved twice), and DItem on a date-report sheet reads its own arguments;
        /// there an Item with four arguments (no data type) gives an error text.
        /// </summary>
        [Fact]
        public void RecalculateSheetItem_RelativePeriodAndDateSheet()
        {
            TestDatabase.Run(db =>
            {
                // Two I01 rows at D1, periods 0 and 1; resolving one period back twice from period
                // 1 would give -1, which has no row.
                DataTable items = Items(
                    new object[] { "I01", 2024, 0, "YE", "D1", 50m, 5m, 0m },
                    new object[] { "I01", 2024, 1, "YE", "D1", 70m, 7m, 0m });
                EKDSheet sheet = TestData.Sheet("S1");
                Tag(sheet, "A1", "DItem(I01)$" + "{\"ItemNumber\":\"I01\",\"Year\":0,\"Period\":-1,\"ItemDataTypeNumber\":\"YE\",\"DimensionKey\":\"D1\"}");
                Tag(sheet, "A2", "SDItem(Occur,0,-1,YE,I01,x)$" + "{\"DimensionKey\":\"D1\"}");
                Tag(sheet, "A3", "Item(I01,0,0,YE)");
                EKDReport report = TestData.Report("R", sheet);
                // With the current period at 1, the DItem JSON and SDItem period -1 both point to
                // period 0: FAmount 50 and OccurAmount 5.
                report.FPeriod = 1;
                KDSCaculateService service = new KDSCaculateService();

                EKDSheet result = service.RecalculateSheetItem(db.Context, Kds(), report, items, 0);
                Assert.Equal(new[] { 50m, 5m }, new[] { Num(result, "A1"), Num(result, "A2") });

                // The same sheet object is switched to the date-report cycle and recalculated.
                sheet.FCycleID = KDSEnums.enuCycle.DateReport;
                result = service.RecalculateSheetItem(db.Context, Kds(), report, items, 0);
                Assert.True(result.SheetRecalulateResult.Scucess, result.SheetRecalulateResult.ResultMessage);
                Assert.Equal(50m, Num(result, "A1"));
                // On the date sheet this Item gives an error text, while the run as a whole still
                // succeeds.
                Assert.StartsWith("#", (string)TestData.Cell(result, "A3"));
            });
        }

        /// <summary>
        /// An item formula with too few or too many arguments gives an error text starting with
        /// "#" in its cell; the other cells are calculated.
        /// </summary>
        [Fact]
        public void RecalculateSheetItem_ArgumentCounts()
        {
            TestDatabase.Run(db =>
            {
                EKDSheet sheet = TestData.Sheet("S1");
                // Three arguments: too few.
                Tag(sheet, "A1", "Item(I01,0,0)");
                // Eight arguments: too many.
                Tag(sheet, "A2", "Item(I01,0,0,YE,a,b,c,d)");
                // Five arguments are accepted and read I01 at 2024, period 3: 100.
                Tag(sheet, "A3", "Item(I01,0,0,YE,a)");

                EKDSheet result = new KDSCaculateService().RecalculateSheetItem(db.Context, Kds(), TestData.Report("R", sheet), Items(new object[] { "I01", 2024, 3, "YE", "", 100m, 0m, 0m }), 0);

                Assert.StartsWith("#", (string)TestData.Cell(result, "A1"));
                Assert.StartsWith("#", (string)TestData.Cell(result, "A2"));
                Assert.Equal(100m, Num(result, "A3"));
                // Argument errors stay in their cells and do not fail the sheet.
                Assert.True(result.SheetRecalulateResult.Scucess);
            });
        }

        // ---- RecalculateSheet -----------------------------------------------------------------

        [Fact]
        public void RecalculateSheet()
        {
            TestDatabase.Run(db =>
            {
                Amounts(db);
                EKDReport report = TestData.Report("R",
                    TestData.Sheet("S1", "A1", 2m, "B1", "=A1*3", "C1", "=SumAmt(\"A\")+B1"),
                    TestData.Sheet("S2", "A1", 4m, "B1", "=SumAmt(\"B\")-A1", "C1", "=RptInfo(\"RN\")"));
                KDSCaculateService service = new KDSCaculateService();

                // The index overload calculates S1: B1 = 6 and C1 = 15 + 6 = 21.
                EKDSheet first = service.RecalculateSheet(db.Context, Kds(), report, 0);
                // The task overload carries the same inputs in a CalcReportTask; S2 B1 = 7 - 4 =
                // 3, and C1 takes the report name "R".
                EKDSheet second = service.RecalculateSheet(new CalcReportTask { Ctx = db.Context, KDSCtx = Kds(), Report = report, SheetIndex = 1 });

                Assert.Equal(new[] { 6m, 21m }, new[] { Num(first, "B1"), Num(first, "C1") });
                Assert.Equal(3m, Num(second, "B1"));
                Assert.Equal("R", TestData.Cell(second, "C1"));
            });
        }

        // ---- compute tasks --------------------------------------------------------------------

        /// <summary>
        /// One task per sheet and one more for a single sheet, run in the background; each comes
        /// back with its sheet calculated.
        /// </summary>
        [Fact]
        public void AddRecalculateReportComputeTask()
        {
            TestDatabase.Run(db =>
            {
                Amounts(db);
                EKDReport report = TestData.Report("R",
                    TestData.Sheet("S1", "A1", 2m, "B1", "=A1*3", "C1", "=SumAmt(\"A\")+B1"),
                    TestData.Sheet("S2", "A1", 4m, "B1", "=SumAmt(\"B\")-A1"),
                    TestData.Sheet("S3", "A1", 5m, "B1", "=SumAmt(\"A\")*A1"));
                KDSCaculateService service = new KDSCaculateService();

                // Returns a map from task id to sheet index as a string, one entry per sheet.
                Dictionary<string, string> tasks = service.AddRecalculateReportComputeTask(db.Context, Kds(), report);
                // A separate task for sheet 1 alone; its id joins the list polled below.
                string single = service.AddRecalculateSheetComputeTask(db.Context, Kds(), report, 1);
                List<string> ids = tasks.Keys.Concat(new[] { single }).ToList();
                Dictionary<string, EKDSheet> done = new Dictionary<string, EKDSheet>();
                // Polling checks every 50 ms and stops once all four results are back or 60
                // seconds have passed.
                DateTime deadline = DateTime.Now.AddSeconds(60);
                while (done.Count < ids.Count && DateTime.Now < deadline)
                {
                    Thread.Sleep(50);
                    // Each poll replaces done with the results finished so far.
                    done = service.GetRecalculateSheetByComputeIds(db.Context, Kds(), ids);
                }

                // Four results: three from the report tasks and one from the single-sheet task.
                Assert.Equal(4, done.Count);
                // Finds the task id whose value is the given sheet index, then looks up its
                // finished sheet.
                Func<string, EKDSheet> sheet = index => done[tasks.Single(t => t.Value == index).Key];
                Assert.Equal(new[] { 6m, 21m }, new[] { Num(sheet("0"), "B1"), Num(sheet("0"), "C1") });
                // S2 B1 = 7 - 4 = 3 from both tasks, and S3 B1 = 15 * 5 = 75.
                Assert.Equal(new[] { 3m, 3m, 75m }, new[] { Num(sheet("1"), "B1"), Num(done[single], "B1"), Num(sheet("2"), "B1") });
            });
        }

        // ---- RecalculateSpreadReport, RecalculateSpreadSheet, RecalculateFormula --------------

        /// <summary>
        /// The batch values of the custom (non-system) functions used in spreadsheet JSON: by
        /// report (sheets in AcctParameter.RecalSheetOrder), by sheet and by formula list.
        /// </summary>
        [Fact]
        public void RecalculateSpreadReport()
        {
            TestDatabase.Run(db =>
            {
                Amounts(db);
                // Adds group 2, named User, with status 'A'.
                db.Execute("INSERT INTO T_CR_FUNCTIONGROUP (FID, FNUMBER, FNAME, FFORBIDSTATUS) VALUES (2, 'User', 'User', 'A')");
                // Puts SumAmt into that group; the results then list SumAmt but not RptInfo, which
                // the JSON also uses.
                db.Execute("UPDATE T_CR_CUSTOMFUNCTION SET FGROUPID = 2 WHERE FID = 100");
                // S1 and S2 call SumAmt with "A" and "B"; S3 calls it with "C", which has no
                // amount rows.
                JSONObject json = JSONObject.Parse(@"{""sheets"": {
                    ""S1"": {""rowCount"": 2, ""columnCount"": 2, ""data"": {""dataTable"": {
                        ""0"": {""0"": {""formula"": ""SumAmt(\""A\"")*2""}, ""1"": {""value"": 3}},
                        ""1"": {""1"": {""formula"": ""RptInfo(\""RN\"")""}}}}},
                    ""S2"": {""rowCount"": 1, ""columnCount"": 1, ""data"": {""dataTable"": {
                        ""0"": {""0"": {""formula"": ""SumAmt(\""B\"")+A1""}}}}},
                    ""S3"": {""rowCount"": 1, ""columnCount"": 1, ""data"": {""dataTable"": {
                        ""0"": {""0"": {""formula"": ""SumAmt(\""C\"")""}}}}}}}");
                EKDReport report = TestData.Report("R", TestData.Sheet("S1"), TestData.Sheet("S2"), TestData.Sheet("S3"));
                // S3 is not in the order, so its "C" call does not appear in the report results.
                report.RecalSheetOrder = new Dictionary<int, string> { { 1, "S1" }, { 2, "S2" } };
                // The property overload gets the same report's properties and must give the same
                // results.
                ReportProperty property = report.GetReportProperty();
                KDSCaculateService service = new KDSCaculateService();

                var byReport = service.RecalculateSpreadReport(db.Context, Kds(), report, json);
                var byProperty = service.RecalculateSpreadReport(db.Context, Kds(), property, json);
                // The sheet overload takes only S2's JSON object.
                var bySheet = service.RecalculateSpreadSheet(db.Context, Kds(), property, (JSONObject)((JSONObject)json["sheets"])["S2"]);
                // The formula overload takes formula texts without "="; one formula with two
                // SumAmt calls yields both keys.
                var byFormula = service.RecalculateFormula(db.Context, Kds(), property, new List<string> { "SumAmt(\"A\")+SumAmt(\"B\")", "RptInfo(\"RN\")" });

                foreach (var result in new[] { byReport, byProperty, byFormula })
                {
                    Assert.Equal(new[] { "SumAmt" }, result.Keys.ToArray());
                    // Each function name maps to values keyed by its argument text as the service
                    // formats it, here "A__" and "B__".
                    Assert.Equal(new[] { "A__", "B__" }, result["SumAmt"].Keys.OrderBy(k => k).ToArray());
                    // These match the amount rows: 15 for "A" and 7 for "B".
                    Assert.Equal(new[] { 15m, 7m }, new[] { Convert.ToDecimal(result["SumAmt"]["A__"]), Convert.ToDecimal(result["SumAmt"]["B__"]) });
                }
                // S2 holds only the "B" call, so the sheet result has a single entry: 7.
                Assert.Equal(7m, Convert.ToDecimal(bySheet["SumAmt"].Single(p => p.Key == "B__").Value));
                Assert.Single(bySheet["SumAmt"]);
            });
        }
    }
}
