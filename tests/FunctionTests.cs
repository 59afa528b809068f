/*
 * Exercises the report function engine end to end. Each test runs inside TestDatabase.Run, seeds
 * tables with SQL, then drives a calculation service and asserts the numbers it returns. Sales and
 * Define register SQL-backed functions by writing their header, setting and parameter rows, and
 * tests later patch those rows by id to change behaviour. Batch sends formulas through the sheet
 * recalculation and returns its per-function cache, which Cached reads by function name and
 * argument key. Several tests run the same formulas twice, turning on the memory-table parameter
 * only for the second pass. SalesPlugIn is loaded by its type name as the PLUG function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Kingdee.BOS.App.KDSCaculateService.Recalculate;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.BOS.App.KDSCaculateService.Tests
{
    /// <summary>
    /// The function calculation service, the budget recalculation, the
    /// function cache, the queue, the GL period, custom SQL functions, data-service plug-ins,
    /// ReAcct expansion and the function data services.
    /// </summary>
    public class FunctionTests
    {
        /// <summary>
        /// Sales rows (number, amount): A 10 and 5, B 7, C 2.5; and SALESUM summing them by number.
        /// </summary>
        private static void Sales(TestDatabase db)
        {
            // FORGID is read only by GetBuilderFilter, whose organisation filter compares
            // t1.FORGID with the report's organisation.
            db.Execute("CREATE TABLE T_TEST_SALES (FNUMBER TEXT, FAMOUNT REAL, FORGID INTEGER)");
            // Per number: A sums to 15 from 2 rows, with a largest amount of 10 and a smallest of
            // 5; B is 7 and C is 2.5. Every row except the second A row belongs to organisation 1.
            db.Execute("INSERT INTO T_TEST_SALES VALUES ('A', 10, 1), ('A', 5, 2), ('B', 7, 1), ('C', 2.5, 1)");
            // Later tests address this definition as FID 100 in T_CR_CUSTOMFUNCTION and its first
            // parameter as 1001. The 1 matches Define's fetch type for a sum, since SALECOUNT
            // below passes 2 and gets a row count.
            TestData.SqlFunction(db, 100, "SALESUM", "T_TEST_SALES t1", 1, "=");
        }

        /// <summary>
        /// A custom SQL function over sqlFrom fetching column by fetchType, with one parameter per
        /// (number, type, compare operator, column) and the @ReturnValPos parameter last.
        /// </summary>
        private static void Define(TestDatabase db, long id, string name, string sqlFrom, string dataSource, int fetchType, string column, params Tuple<string, int, string, string>[] parameters)
        {
            // sqlFrom is stored as the FROM clause with its alias, for example "T_TEST_SALES t1",
            // so every column in the other rows must carry that alias. dataSource is stored
            // unchanged and may be empty.
            db.Execute("INSERT INTO T_CR_CUSTOMFUNCTION (FID, FNUMBER, FUSETYPE, FISSYSPRESET, FGROUPID, FSOURCETYPE, FDATASOURCE, FSQLFROM, FFORBIDSTATUS) VALUES (@p0, @p1, 0, 0, 1, 3, @p2, @p3, 'A')", id, name, dataSource, sqlFrom);
            // The setting row reuses the function id as its entry id. The field key is the column
            // with dots replaced, so "t1.FAMOUNT" becomes "t1_FAMOUNT", the same key
            // CustomFunctionReturnValuePosition writes for its extra setting 1002.
            db.Execute("INSERT INTO T_CR_CUSTOMFUNCTIONSETTING (FENTRYID, FID, FFETCHTYPE, FSETTINGFIELDKEY, FSETTINGFIELDNAME) VALUES (@p0, @p0, @p1, @p2, @p3)", id, fetchType, column.Replace(".", "_"), column);
            // The type-11 @ReturnValPos parameter is always appended last. Every function defined
            // here therefore accepts an optional trailing argument that picks which setting row's
            // value is returned.
            var all = parameters.Concat(new[] { Tuple.Create("@ReturnValPos", 11, "", "") }).ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                // Entry ids are id*10 plus the position, so function 150 gets 1500 for its first
                // parameter and 1501 for @ReturnValPos. CustomFunctionProfitCentre patches row
                // 1500 by that number.
                long entry = id * 10 + i;
                // FNAME repeats the number, and FOBJECTKEY starts empty until a test sets a
                // base-data object key on the row.
                db.Execute("INSERT INTO T_CR_FUNCTIONPARAMETER (FID, FNUMBER, FNAME, FPARAMETERTYPE, FOBJECTKEY) VALUES (@p0, @p1, @p1, @p2, '')", entry, all[i].Item1, all[i].Item2);
                // FSEQ is the 1-based argument position. Only the type-11 return position gets the
                // default "0"; other parameters have no default, and none is marked required.
                db.Execute("INSERT INTO T_CR_CUSTOMFUNCTIONPARAM (FENTRYID, FID, FSEQ, FPARAMKEY, FPARAMETERID, FCOMPAREOPERATOR, FPARAMFIELDNAME, FDEFVALUE, FISPARAMMUST) VALUES (@p0, @p1, @p2, @p3, @p0, @p4, @p5, @p6, 0)",
                    entry, id, i + 1, all[i].Item1, all[i].Item3, all[i].Item4, all[i].Item2 == 11 ? "0" : null);
            }
        }

        /// <summary>
        /// Item1 is the parameter number, Item2 its type, Item3 the compare operator and Item4 the
        /// filtered column, in the order Define reads them.
        /// </summary>
        private static Tuple<string, int, string, string> P(string number, int type, string op, string column)
        {
            return Tuple.Create(number, type, op, column);
        }

        private static void UseMemoryDB(TestDatabase db)
        {
            // This inserts a row rather than updating one. Every test calls it at most once per
            // database, and the flag stays on for the rest of that test.
            db.Execute("INSERT INTO T_CR_SYSPARAMETER (FSUBSYSTEMID, FKEY, FVALUE) VALUES ('CR', 'FIsUseMemoryDB', '1')");
        }

        /// <summary>
        /// The values the batch fetch caches for each function: name -> argument key -> value.
        /// </summary>
        private static Dictionary<string, object> Batch(TestDatabase db, params string[] formulas)
        {
            // Cells are keyed by position, so three formulas become A1, A2 and A3. The same
            // formula given twice still gets two cells.
            var cells = formulas.Select((f, i) => new { Key = "A" + (i + 1), f }).ToDictionary(c => c.Key, c => c.f);
            // A fresh report property is built for each call. The result is the cache of fetched
            // function values, keyed by function name and then by argument key.
            return new RecalBudgetFormulaService().RecalculateSheetFormula(db.Context, Property(), cells);
        }

        private static decimal Cached(Dictionary<string, object> cache, string function, string key)
        {
            // Argument keys end each argument with "__", so SALESUM("A",1) is stored under
            // "A__1__". A missing function or key throws and fails the test.
            return Convert.ToDecimal(((Dictionary<string, object>)cache[function])[key]);
        }

        private static ReportProperty Property()
        {
            // Year 2024 and period 3 give RptInfo("RY")*100+RptInfo("RP") = 202403. A new
            // FormulaDefaultParams is created each time, so tests that change it affect only their
            // own copy.
            return new ReportProperty { Name = "R", Year = 2024, Period = 3, ReportDate = new DateTime(2024, 3, 31), OrgId = 1, AcctSystemId = 1, AcctParameter = new FormulaDefaultParams() };
        }

        [Fact]
        public void CalculateFunctionExpression()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                var service = new KDSFunctionCalculateService();
                // Multiplication binds first: 15 + 7*2 = 29.
                Assert.Equal(29m, Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, "=SALESUM(\"A\")+SALESUM(\"B\")*2")));
                // The batch result is keyed by each expression string as given, with or without a
                // leading "=".
                var batch = service.BatchCalculateFunctionExpression(db.Context, new List<string> { "SALESUM(\"C\")", "=SALESUM(\"A\")-SALESUM(\"B\")" });
                Assert.Equal(2.5m, Convert.ToDecimal(batch["SALESUM(\"C\")"]));
                // 15 - 7 = 8.
                Assert.Equal(8m, Convert.ToDecimal(batch["=SALESUM(\"A\")-SALESUM(\"B\")"]));
                // A value handed in for the call is taken instead of a query.
                var cache = new Dictionary<string, object> { { "salesum", new Dictionary<string, object> { { "A__", 100m } } } };
                // The cache entry is written in lower case and still serves SALESUM("A") as 100. B
                // is absent from it and is queried as 7, so 100 + 7 = 107.
                Assert.Equal(107m, Convert.ToDecimal(service.CalculateEachFuncExpression(db.Context, "SALESUM(\"A\")+SALESUM(\"B\")", cache)));
            });
        }

        [Fact]
        public void CalculateFunctionExpressionComparison()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                var service = new KDSFunctionCalculateService();
                // Only a leading "=" marks a formula; any other is a comparison.
                Assert.Equal(true, service.CalculateFunctionExpression(db.Context, "=SALESUM(\"A\")=SALESUM(\"B\")+8"));
                // With or without a leading "=", 15 = 7 + 8 evaluates to true.
                Assert.Equal(true, service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\")=SALESUM(\"B\")+8"));
                // 15 <> 15 is false.
                Assert.Equal(false, service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\")<>15"));
            });
        }

        [Fact]
        public void BatchCalculateFunctionExpression()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                // The third cell names a function that has no definition, to check how an error is
                // reported per cell.
                var cells = new Dictionary<string, KDSFuncInfo>
                {
                    { "A1", new KDSFuncInfo { FuncStr = "=SALESUM(\"A\")*2" } },
                    { "A2", new KDSFuncInfo { FuncStr = "=SALESUM(\"B\")+SALESUM(\"C\")" } },
                    { "A3", new KDSFuncInfo { FuncStr = "=NOSUCHFUNC(\"A\")" } },
                };
                var result = new KDSFunctionCalculateService().BatchCalculateFunctionExpression(db.Context, cells, false);
                // 15 * 2 = 30, and a cell that succeeded carries an empty Tag.
                Assert.Equal(30m, result["A1"].FuncValue);
                Assert.Equal("", result["A1"].Tag);
                Assert.Equal(9.5m, result["A2"].FuncValue);
                // The failing cell gets value 0 and a Tag starting with "#", while the other cells
                // still compute.
                Assert.Equal(0m, result["A3"].FuncValue);
                Assert.StartsWith("#", result["A3"].Tag);
                // The passed-in info keeps FuncValue 0, so results come back only through the
                // returned dictionary.
                Assert.Equal(0m, cells["A1"].FuncValue);
            });
        }

        [Fact]
        public void GetBuilderFilter()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                Sales(db);
                // The parameter names an organisation by number, defaulting to the report's.
                db.Execute("UPDATE T_CR_FUNCTIONPARAMETER SET FOBJECTKEY='ORG_Organizations', FPKFIELDNAME='FOrgID', FNUMBERFIELDNAME='FNumber' WHERE FID=1001");
                // FPARAMFIELDKEY 'FOrgId' is the name that appears in the built filter. The
                // default rule supplies organisation 1 when the argument is empty.
                db.Execute("UPDATE T_CR_CUSTOMFUNCTIONPARAM SET FPARAMFIELDKEY='FOrgId', FPARAMFIELDNAME='t1.FORGID', FDEFVALUERULE='{\"ValueType\":1,\"Value\":1}' WHERE FENTRYID=1001");
                // The data source set here is what comes back in formId.
                db.Execute("UPDATE T_CR_CUSTOMFUNCTION SET FDATASOURCE='TEST_Sales' WHERE FID=100");
                string formId;
                var service = new KDSFunctionCalculateService();
                // The single empty argument makes the default rule apply. The clause is joined to
                // the given filter with " AND (...)" and the value is quoted.
                string filter = service.GetBuilderFilter(db.Context, new StringBuilder("FAMOUNT > 0"), "{\"OrgId\":1,\"AcctSystemId\":1}", new[] { "" }, "SALESUM", out formId);
                Assert.Equal("FAMOUNT > 0 AND (FOrgId = '1')", filter);
                Assert.Equal("TEST_Sales", formId);
                // Without a report property the context's organisation is taken.
                filter = service.GetBuilderFilter(db.Context, new StringBuilder("FAMOUNT > 0"), null, new[] { "" }, "SALESUM", out formId);
                Assert.Equal("FAMOUNT > 0 AND (FOrgId = '1')", filter);
            });
        }

        [Fact]
        public void GenReportProperty()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                // Book B01 in account system 1 and organisation 1 is the one the result reports as
                // the default book.
                db.Execute("INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID, FNUMBER, FNAME, FBOOKTYPE, FACCTSYSTEMID, FACCOUNTORGID, FDOCUMENTSTATUS, FFORBIDSTATUS) VALUES (1, 'B01', 'Book', '1', 1, 1, 'C', 'A')");
                db.Execute("INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID, FNUMBER, FNAME, FORGID, FFORBIDSTATUS) VALUES (5, 'PC05', 'Centre', 1, 'A')");
                db.Execute("INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID, FNUMBER, FNAME) VALUES (3, 'POL3', 'Policy')");
                // Each id is turned into the number of the matching row, for example profit centre
                // 5 into PC05 and policy 3 into POL3.
                var property = new ReportProperty { AcctSystemId = 1, OrgId = 1, CurrencyId = 1, ProfitCenterId = 5, AcctPolicyId = 3 };
                var result = new KDSFunctionCalculateService().GenReportProperty(db.Context, property);
                Assert.Equal(new[] { "AS01", "ORG01", "CNY", "PC05", "POL3", "B01" },
                    new[] { result.AcctSystemNumber, result.OrgNumber, result.CurrencyNumber, result.ProfitCenterNumber, result.AcctPolicyNumber, result.DefaultAcctBookNumber });
            });
        }

        [Fact]
        public void RecalculateFormula()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                var service = new RecalBudgetFormulaService();
                // The functions read the report property given.
                Assert.Equal("202403", service.RecalculateFormula(db.Context, Property(), "RptInfo(\"RY\")*100+RptInfo(\"RP\")"));
                // SALESUM("A") occurs in both cells but is stored once, under "A__".
                var cache = service.RecalculateSheetFormula(db.Context, Property(), new Dictionary<string, string> { { "A1", "SALESUM(\"A\")+1" }, { "B1", "SALESUM(\"B\")*SALESUM(\"A\")" } });
                var values = (Dictionary<string, object>)cache["SALESUM"];
                Assert.Equal(15m, Convert.ToDecimal(values["A__"]));
                Assert.Equal(7m, Convert.ToDecimal(values["B__"]));
            });
        }

        [Fact]
        public void RefreshFunctionObjectCache()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                var service = new KDSFunctionCalculateService();
                // The first call loads the function cache while only SALESUM exists.
                Assert.Equal(15m, Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\")")));
                // A function added after the first load is found after a refresh.
                TestData.SqlFunction(db, 101, "SALECOUNT", "T_TEST_SALES t1", 2, "=");
                // SALECOUNT was inserted after that load, so the cache does not yet know it.
                Assert.Null(FunctionObjectCache.Instance.GetFunctionObject(db.Context, "SALECOUNT"));
                CommonHelper.RefreshFunctionObjectCache(db.Context);
                // The count of A rows is 2.
                Assert.Equal(2m, Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, "SALECOUNT(\"A\")")));
                // An updated definition is used at once.
                DynamicObject row = ServiceFactory.GetViewService(db.Context).Load(db.Context, "CR_CustomFunction", null, Kingdee.BOS.Core.Metadata.OQLFilter.CreateHeadEntityFilter("FID=100"))[0];
                // Only A rows above 6 remain, so the sum drops from 15 to 10 at the next assert.
                row["SQLWhere"] = "t1.FAMOUNT > 6";
                var rule = new DynamicObject();
                rule["RulaDesc"] = "One letter";
                // The validator is a regular expression that accepts a single capital letter.
                rule["RulaValidator"] = "^[A-Z]$";
                ((DynamicObject)((DynamicObjectCollection)row["ParameterEntry"])[0]["ParameterId"])["ParameterRula"] = new DynamicObjectCollection { rule };
                CommonHelper.UpdateFunctionObject(db.Context, row);
                Assert.Equal(10m, Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\")")));
                // The regular expression is carried through to the first parameter's validator
                // list, which holds exactly one entry.
                Assert.Equal("^[A-Z]$", FunctionObjectCache.Instance.GetFunctionDatas(db.Context)["SALESUM"].ParameterList[0].ValidatorList.Single().Validator);
                // A deleted one is gone.
                CommonHelper.DeleteFunctionObject(db.Context, "SALECOUNT");
                // The function must be gone from the object cache, from the element cache and from
                // the factory. SALESUM must stay in the factory.
                Assert.Null(FunctionObjectCache.Instance.GetFunctionObject(db.Context, "SALECOUNT"));
                Assert.Null(FunctionObjectCache.Instance.GetFunctionElement(db.Context, "SALECOUNT", false));
                Assert.Null(KDSFunctionFactory.Instance(db.Context).GetFunction("SALECOUNT"));
                Assert.NotNull(KDSFunctionFactory.Instance(db.Context).GetFunction("SALESUM"));
            });
        }

        [Fact]
        public void FunctionElementLinkedDataOptions()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                // The parameter offers the entries of a linked-data category; one has no caption
                // in the user's language.
                db.Execute("UPDATE T_CR_FUNCTIONPARAMETER SET FPARAMETERTYPE=2, FOBJECTKEY='CAT1' WHERE FID=1001");
                // E2 gets no row in the language table, which is the entry without a caption.
                db.Execute("INSERT INTO T_BAS_ASSISTANTDATAENTRY VALUES ('E1', 'CAT1', '01', 1), ('E2', 'CAT1', '02', 2)");
                // 2052 is the language of the caption read back at the next step.
                db.Execute("INSERT INTO T_BAS_ASSISTANTDATAENTRY_L VALUES ('E1', 2052, 'North')");
                var items = FunctionObjectCache.Instance.GetFunctionElement(db.Context, "SALESUM", false).Params["Number"].Parameter.EnumItems;
                // An entry without a caption in that language comes back with an empty caption,
                // "|02", rather than being left out. Entries keep the order 01, 02.
                Assert.Equal(new[] { "North|01", "|02" }, items.Select(i => i.Caption + "|" + i.Value));
            });
        }

        [Fact]
        public void AddKDSTaskQueue()
        {
            var queue = new KDSQueueService();
            // Reflection reads the private _cacQueue list so its contents can be checked. This
            // breaks if that field is renamed.
            var tasks = (List<CalcReportTask>)typeof(KDSQueueService).GetField("_cacQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
            CalcReportTask first = new CalcReportTask { SheetIndex = 0 }, second = new CalcReportTask { SheetIndex = 1 };
            // A successful add returns an empty string.
            Assert.Equal("", queue.AddKDSTaskQueue(first));
            queue.AddKDSTaskQueue(second);
            queue.RemoveKDSTaskQueue(first);
            // Removing the first task leaves only the second one in the queue.
            Assert.Equal(new[] { second }, tasks);
            queue.Clear();
            // Clear empties the same list object that was read by reflection.
            Assert.Empty(tasks);
        }

        [Fact]
        public void ReportGLPeriod()
        {
            TestDatabase.Run(db =>
            {
                EKDReport quarterly = TestData.Report("Q");
                quarterly.FCycleID = KDSEnums.enuCycle.QUARTER;
                quarterly.FPeriod = 2;
                // Quarter 2 spans months 4 to 6.
                Assert.Equal(Tuple.Create(4, 6), new KDSReportGLPeriodService(db.Context, quarterly).ReportGLPeriod);
                // An accounting-period report takes the period of its policy's calendar holding its date.
                db.Execute("INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID, FNUMBER, FACCTCALENDARID) VALUES (3, 'P3', 7)");
                db.Execute("INSERT INTO T_BD_ACCOUNTCALENDAR (FID, FPERIODCOUNT) VALUES (7, 13)");
                // Period 4 ends on 2024-03-31, and period 5 runs from 2024-04-01 to 2024-04-28.
                db.Execute("INSERT INTO T_BD_ACCOUNTPERIOD (FID, FYEAR, FPERIOD, FPERIODSTARTDATE, FPERIODENDDATE) VALUES (7, 2024, 4, '2024-03-04 00:00:00', '2024-03-31 00:00:00'), (7, 2024, 5, '2024-04-01 00:00:00', '2024-04-28 00:00:00')");
                EKDReport glPeriod = TestData.Report("G");
                glPeriod.FCycleID = KDSEnums.enuCycle.GLPERIOD;
                glPeriod.FAcctPolicyId = 3;
                // 10 April falls inside period 5, so both the start and the end period are 5.
                glPeriod.FDay = new DateTime(2024, 4, 10);
                Assert.Equal(Tuple.Create(5, 5), new KDSReportGLPeriodService(db.Context, glPeriod).ReportGLPeriod);
            });
        }

        [Fact]
        public void BatchEvaluate()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                // Index 0 is blank so that names[fetch] lines up with fetch types 1 to 5: sum,
                // count, max, min and first.
                string[] names = { "", "S_SUM", "S_COUNT", "S_MAX", "S_MIN", "S_FIRST" };
                for (int fetch = 1; fetch <= 5; fetch++)
                {
                    // Functions 111 to 115 differ only in fetch type. Each filters t1.FNUMBER
                    // equal to its one argument.
                    Define(db, 110 + fetch, names[fetch], "T_TEST_SALES t1", "", fetch, "t1.FAMOUNT", P("Number", 1, "=", "t1.FNUMBER"));
                }
                // "X" matches no row, which the assert expects as 0.
                string[] formulas = { "S_SUM(\"A\")+S_SUM(\"B\")", "S_COUNT(\"A\")", "S_MAX(\"A\")", "S_MIN(\"A\")", "S_FIRST(\"A\")", "S_SUM(\"X\")" };
                // The plain path filters the fetched rows itself, the memory-table path through SQL.
                foreach (bool memory in new[] { false, true })
                {
                    // The first pass runs with the flag off, the second with it on, and the same
                    // answers are expected both times.
                    if (memory)
                    {
                        UseMemoryDB(db);
                    }
                    var cache = Batch(db, formulas);
                    // For A: sum 10 + 5 = 15, count 2, max 10 and min 5. First is 10, the A row
                    // inserted first. B sums to 7, and X, having no rows, gives 0.
                    Assert.Equal(new[] { 15m, 7m, 2m, 10m, 5m, 10m, 0m },
                        new[] { Cached(cache, "S_SUM", "A__"), Cached(cache, "S_SUM", "B__"), Cached(cache, "S_COUNT", "A__"), Cached(cache, "S_MAX", "A__"), Cached(cache, "S_MIN", "A__"), Cached(cache, "S_FIRST", "A__"), Cached(cache, "S_SUM", "X__") });
                }
            });
        }

        [Fact]
        public void CustomFunctionCompareOperators()
        {
            TestDatabase.Run(db =>
            {
                db.Execute("CREATE TABLE T_TEST_OPS (FNUMBER TEXT, FAMOUNT REAL)");
                db.Execute("INSERT INTO T_TEST_OPS VALUES ('X-01', 1), ('X-02', 2), ('Y-01', 4), ('Z-03', 8)");
                // Functions 120 to 123 each test one text compare operator on t1.FNUMBER.
                string[] ops = { "BETWEEN", "IN", "CONTAIN", "NOTCONTAIN" };
                for (int i = 0; i < ops.Length; i++)
                {
                    Define(db, 120 + i, "OP_" + ops[i], "T_TEST_OPS t1", "", 1, "t1.FAMOUNT", P("Number", 1, ops[i], "t1.FNUMBER"));
                }
                // A number parameter (type 3) compares numbers.
                Define(db, 125, "OP_AMOUNT", "T_TEST_OPS t1", "", 1, "t1.FAMOUNT", P("Amount", 3, "BETWEEN", "t1.FAMOUNT"));
                string[] formulas = { "OP_BETWEEN(\"X-02:Y-01\")", "OP_IN(\"X-01,Z-03\")", "OP_CONTAIN(\"01\")", "OP_NOTCONTAIN(\"X\")", "OP_AMOUNT(\"1.5:10\")" };
                // BETWEEN X-02:Y-01 takes 2 + 4 = 6. IN X-01,Z-03 takes 1 + 8 = 9. CONTAIN 01
                // takes 1 + 4 = 5. NOTCONTAIN X takes 4 + 8 = 12. Amount 1.5:10 takes 2 + 4 + 8 =
                // 14.
                decimal[] expected = { 6m, 9m, 5m, 12m, 14m };
                var service = new KDSFunctionCalculateService();
                // The single-formula path has to give the same numbers as both batch passes.
                Assert.Equal(expected, formulas.Select(f => Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, f))));
                foreach (bool memory in new[] { false, true })
                {
                    if (memory)
                    {
                        UseMemoryDB(db);
                    }
                    var cache = Batch(db, formulas);
                    // The function name is the text before "(" and the key is the first quoted
                    // argument plus "__", for example OP_IN and "X-01,Z-03__".
                    Assert.Equal(expected, formulas.Select(f => Cached(cache, f.Split('(')[0], f.Split('"')[1] + "__")));
                }
            });
        }

        [Fact]
        public void CustomFunctionNullAmounts()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                // The added A row has no amount.
                db.Execute("INSERT INTO T_TEST_SALES VALUES ('A', NULL, 1)");
                // Fetch types 3 and 4 are max and min, as in BatchEvaluate.
                Define(db, 113, "S_MAX", "T_TEST_SALES t1", "", 3, "t1.FAMOUNT", P("Number", 1, "=", "t1.FNUMBER"));
                Define(db, 114, "S_MIN", "T_TEST_SALES t1", "", 4, "t1.FAMOUNT", P("Number", 1, "=", "t1.FNUMBER"));
                string[] formulas = { "SALESUM(\"A\")", "S_MAX(\"A\")", "S_MIN(\"A\")" };
                // The minimum stays 5 rather than 0, so the empty amount is not read as zero.
                decimal[] expected = { 15m, 10m, 5m };
                // A row without an amount counts for nothing, on the single path and on both batch paths.
                var service = new KDSFunctionCalculateService();
                Assert.Equal(expected, formulas.Select(f => Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, f))));
                foreach (bool memory in new[] { false, true })
                {
                    if (memory)
                    {
                        UseMemoryDB(db);
                    }
                    var cache = Batch(db, formulas);
                    Assert.Equal(expected, new[] { "SALESUM", "S_MAX", "S_MIN" }.Select(f => Cached(cache, f, "A__")));
                }
            });
        }

        [Fact]
        public void CustomFunctionPriceTable()
        {
            TestDatabase.Run(db =>
            {
                db.Execute("CREATE TABLE T_TEST_PRICE (FNUMBER TEXT, FPRICE REAL, FEFFECTIVEDATE TEXT, FEXPIRYDATE TEXT)");
                // Three prices for M1, taking effect in January (10), March (12) and June (15),
                // all expiring at year end.
                db.Execute("INSERT INTO T_TEST_PRICE VALUES ('M1', 10, '2024-01-01 00:00:00', '2024-12-31 00:00:00'), ('M1', 12, '2024-03-01 00:00:00', '2024-12-31 00:00:00'), ('M1', 15, '2024-06-01 00:00:00', '2024-12-31 00:00:00')");
                // Fetch type 5 is the "first" type from BatchEvaluate. The second parameter is
                // type 4 and is bound to the expiry date column.
                Define(db, 130, "PRICE", "T_TEST_PRICE t1", "BD_ProfitCenterPrice", 5, "t1.FPRICE", P("Material", 1, "=", "t1.FNUMBER"), P("SYS_JSRQ", 4, "=", "t1.FEXPIRYDATE"));
                // The price in force on the date is the newest one that has taken effect.
                Assert.Equal(12m, Convert.ToDecimal(new KDSFunctionCalculateService().CalculateFunctionExpression(db.Context, "PRICE(\"M1\",\"2024-04-01\")")));
                // On 2024-04-01 the January and March prices have taken effect and the June one
                // has not, so the answer is 12. The batch key is "M1__2024-04-01__".
                Assert.Equal(12m, Cached(Batch(db, "PRICE(\"M1\",\"2024-04-01\")"), "PRICE", "M1__2024-04-01__"));
                UseMemoryDB(db);
                // The memory-table path has to give the same price.
                Assert.Equal(12m, Cached(Batch(db, "PRICE(\"M1\",\"2024-04-01\")"), "PRICE", "M1__2024-04-01__"));
            });
        }

        [Fact]
        public void CustomFunctionProfitCentre()
        {
            TestDatabase.Run(db =>
            {
                // Profit centres PC01 (department 10, and cost centre 20 of department 10), PC02 (no
                // cost centre or department), PC03 (department 12); sales by department, read
                // within the permitted departments.
                db.Execute("INSERT INTO T_BD_PROFITSYSTEM VALUES (1, 1)");
                // All three profit centres belong to profit system 1 and organisation 1, with no
                // parent centre.
                db.Execute("INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID, FNUMBER, FNAME, FPROFITSYSTEMID, FORGID, FPARENTPROFITCENTERID, FFORBIDSTATUS) VALUES (1, 'PC01', 'One', 1, 1, 0, 'A'), (2, 'PC02', 'Two', 1, 1, 0, 'A'), (3, 'PC03', 'Three', 1, 1, 0, 'A')");
                // PC01 links department 10 and cost centre 20, PC02 links nothing, and PC03 links
                // department 12.
                db.Execute("INSERT INTO T_BD_PROFITCBCENTER VALUES (1, 1, 10, 'BD_Department'), (1, 1, 20, 'CB_COSTCENTER'), (2, 1, NULL, NULL), (3, 1, 12, 'BD_Department')");
                // Cost centre 20 belongs to department 10, so PC01 reaches department 10 by both
                // routes.
                db.Execute("INSERT INTO T_CB_COSTCENTER VALUES (20, 10)");
                db.Execute("INSERT INTO T_BD_DEPARTMENT VALUES (10, 10), (11, 11), (12, 12)");
                db.Execute("CREATE TABLE T_TEST_DEPTSALES (FDEPTID INTEGER, FAMOUNT REAL)");
                // Department 10 sold 5, department 11 sold 7 and department 12 sold 100.
                db.Execute("INSERT INTO T_TEST_DEPTSALES VALUES (10, 5), (11, 7), (12, 100)");
                Define(db, 150, "PCSALES", "T_TEST_DEPTSALES t1", "", 1, "t1.FAMOUNT", P("ProfitCenter", 1, "BETWEEN", "t1.FDEPTID"));
                // 1500 is PCSALES's first parameter entry under Define's id*10 numbering. The
                // object key makes its codes profit-centre numbers.
                db.Execute("UPDATE T_CR_FUNCTIONPARAMETER SET FOBJECTKEY='BD_ProfitCenter' WHERE FID=1500");
                // The rule names BD_Department with key FDEPTID, which is how the profit centres'
                // departments become the values filtered.
                db.Execute("UPDATE T_CR_CUSTOMFUNCTIONPARAM SET FRULE='{\"CheckObjectKey\":\"BD_Department\",\"PKFieldName\":\"FDEPTID\"}' WHERE FENTRYID=1500");
                // Without a profit centre the permitted departments stay as they are.
                Define(db, 151, "DEPTSALES", "T_TEST_DEPTSALES t1", "", 1, "t1.FAMOUNT", P("Dept", 3, "BETWEEN", "t1.FDEPTID"));
                // json_each reads @ParamFDeptID as a JSON array of department ids in SQLite, so
                // the permitted departments reach the query in that form.
                db.Execute("UPDATE T_CR_CUSTOMFUNCTION SET FSQLWHERE='t1.FDEPTID IN (SELECT value FROM json_each(@ParamFDeptID))' WHERE FID IN (150, 151)");
                var service = new KDSFunctionCalculateService();
                // PC01:PC02 covers department 10 (5) and nothing from PC02, so the sum is 5.
                // PC03's department 12, with 100, stays out.
                Assert.Equal("5", service.CalculateFunctionExpression(db.Context, "PCSALES(\"PC01:PC02\")").ToString());
                // Departments 10 to 11 give 5 + 7 = 12.
                Assert.Equal("12", service.CalculateFunctionExpression(db.Context, "DEPTSALES(\"10:11\")").ToString());
                var cache = Batch(db, "PCSALES(\"PC01:PC02\")", "DEPTSALES(\"10:11\")");
                Assert.Equal(5m, Cached(cache, "PCSALES", "PC01:PC02__"));
                // The batch keys are the whole quoted argument plus "__".
                Assert.Equal(12m, Cached(cache, "DEPTSALES", "10:11__"));
            });
        }

        [Fact]
        public void CustomFunctionReturnValuePosition()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                // A second fetched value, the largest amount: @ReturnValPos picks the column.
                db.Execute("INSERT INTO T_CR_CUSTOMFUNCTIONSETTING (FENTRYID, FID, FFETCHTYPE, FSETTINGFIELDKEY, FSETTINGFIELDNAME) VALUES (1002, 100, 3, 't1_FAMOUNT', 't1.FAMOUNT')");
                var service = new KDSFunctionCalculateService();
                // Without a position the sum, 15, is returned.
                Assert.Equal(15m, Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\")")));
                // Position 1 picks the second setting, the maximum 10.
                Assert.Equal(10m, Convert.ToDecimal(service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\",1)")));
                // Position 2 has no setting, and a negative position is also rejected. Both come
                // back as a message starting with "# ".
                Assert.StartsWith("# ", service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\",2)").ToString());
                Assert.StartsWith("# ", service.CalculateFunctionExpression(db.Context, "SALESUM(\"A\",-1)").ToString());
                var cache = Batch(db, "SALESUM(\"A\")", "SALESUM(\"A\",1)");
                Assert.Equal(15m, Cached(cache, "SALESUM", "A__"));
                // The position is part of the key, "A__1__", so both values are cached side by
                // side.
                Assert.Equal(10m, Cached(cache, "SALESUM", "A__1__"));
            });
        }

        [Fact]
        public void AbstractCustomServicePlugIn()
        {
            TestDatabase.Run(db =>
            {
                Sales(db);
                // FDATASERVICECLASS holds "type full name,assembly name", which is how PLUG finds
                // SalesPlugIn. No SQL FROM clause is given for this function.
                db.Execute("INSERT INTO T_CR_CUSTOMFUNCTION (FID, FNUMBER, FDATASERVICECLASS, FUSETYPE, FISSYSPRESET, FGROUPID, FSOURCETYPE, FDATASOURCE, FFORBIDSTATUS) VALUES (140, 'PLUG', @p0, 0, 0, 1, 1, '', 'A')",
                    typeof(SalesPlugIn).FullName + "," + typeof(SalesPlugIn).Assembly.GetName().Name);
                var service = new KDSCaculateService();
                // The plug-in's default factor is 2, a given one is used as it is.
                Assert.Equal("30", service.CalculateFunction4Excel(db.Context, "", "PLUG", new[] { "A", "" }));
                // B's sales 7 times 3 is 21.
                Assert.Equal("21", service.CalculateFunction4Excel(db.Context, "", "PLUG", new[] { "B", "3" }));
                // Its own check and its argument counts give their messages.
                Assert.Equal("#number", Assert.Throws<KDException>(() => service.CalculateFunction4Excel(db.Context, "", "PLUG", new[] { "" })).Message);
                // Three arguments exceed MaxArgs, and the message names the function.
                Assert.Contains("PLUG", Assert.Throws<KDException>(() => service.CalculateFunction4Excel(db.Context, "", "PLUG", new[] { "A", "1", "2" })).Message);
                // Through the function calculation service the plug-in is prepared and checked the same way.
                var calculation = new KDSFunctionCalculateService();
                // This path returns the same errors as values rather than throwing, as the next
                // two lines show.
                Assert.Equal(30m, Convert.ToDecimal(calculation.CalculateFunctionExpression(db.Context, "PLUG(\"A\",\"\")")));
                Assert.Equal("#number", calculation.CalculateFunctionExpression(db.Context, "PLUG(\"\")").ToString());
                Assert.Contains("PLUG", calculation.CalculateFunctionExpression(db.Context, "PLUG(\"A\",\"1\",\"2\")").ToString());
            });
        }

        [Fact]
        public void GetFunctionService()
        {
            TestDatabase.Run(db =>
            {
                var factory = new KDSFunctionServiceFactory();
                ReportProperty property = Property();
                property.AcctParameter.Year = 2023;
                // The "S" variants below read this start date rather than the report date.
                property.AcctParameter.StartDate = new DateTime(2023, 7, 1);
                var kds = new KDSContext();
                // The third argument is null for every service built here.
                var date = factory.GetFunctionService(db.Context, "RptDate", null);
                date.ReportProperty = property;
                Assert.Equal("2024/03/31", date.GetFunctionValue(db.Context, kds, new[] { "YYYY/mm/DD" }));
                Assert.Equal("2023-07", date.GetFunctionValue(db.Context, kds, new[] { "yyyy-mm", "S" }));
                // "%" is not an accepted format, and the value is "#VALUE!".
                Assert.Equal("#VALUE!", date.GetFunctionValue(db.Context, kds, new[] { "%", "D" }));
                var info = factory.GetFunctionService(db.Context, "RptInfo", null);
                info.ReportProperty = property;
                // RY gives 2023, the AcctParameter year, not the property's Year 2024. SD is the
                // start date in yyyy-MM-dd form.
                Assert.Equal(new object[] { "R", "2023", "3", "2023-07-01" }, new[] { "RN", "RY", "RP", "SD" }.Select(t => info.GetFunctionValue(db.Context, kds, new[] { t })).ToArray());
                var page = factory.GetFunctionService(db.Context, "RptPage", null);
                property.SheetPropertyList = new List<SheetProperty> { new SheetProperty { SheetIndex = 0, SheetName = "S1" }, new SheetProperty { SheetIndex = 1, SheetName = "S2" } };
                page.ReportProperty = property;
                // The active sheet index is stored in a named slot of the thread, which RptPage
                // reads.
                KdsCalcCacheMananger.SetNamedSlotData("KDSCalContext", new KDSCalContext { ActivieSheetIndex = 1 });
                // "0" gives the active sheet, S2. "1" and "2" give the sheet at that 1-based
                // position. "3" has no sheet and gives an empty string.
                Assert.Equal(new object[] { "S2", "S1", "S2", "" }, new[] { "0", "1", "2", "3" }.Select(n => page.GetFunctionValue(db.Context, kds, new[] { n })).ToArray());
                // REF reads the report of the thread, which the calculation service hands it.
                EKDReport report = TestData.Report("R", TestData.Sheet("S1", "A1", 2m, "B1", 3m), TestData.Sheet("S2", "A1", 5m));
                KdsCalcCacheMananger.SetNamedSlotData("EKDReport", report);
                // REF("S2","A1*2") is 5*2 = 10, and REF("S1:S2","A1") is 2 + 5 = 7, for a total of
                // 17.
                Assert.Equal(17m, new KDSFunctionCalculateService().CalculateFunctionExpression(db.Context, "REF(\"S2\",\"A1*2\")+REF(\"S1:S2\",\"A1\")"));
                // RptDate through the function calculation service reads the report property of the thread.
                KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", property);
                // The "S" variant formats the start date 2023-07-01 as 2023/07.
                Assert.Equal("2023/07", new KDSFunctionCalculateService().CalculateFunctionExpression(db.Context, "RptDate(\"yyyy/mm\",\"S\")"));
            });
        }

        /// <summary>
        /// Two dimensions of base data: CUST (customers C001-C003) and DEPT (departments D01, D02).
        /// </summary>
        private static void FlexItems(TestDatabase db)
        {
            db.Execute("CREATE TABLE T_TEST_CUST (FCUSTID INTEGER, FNUMBER TEXT, FNAME TEXT)");
            db.Execute("INSERT INTO T_TEST_CUST VALUES (1, 'C001', 'One'), (2, 'C002', 'Two'), (3, 'C003', 'Three')");
            db.Execute("CREATE TABLE T_TEST_DEPT (FDEPTID INTEGER, FNUMBER TEXT, FNAME TEXT)");
            db.Execute("INSERT INTO T_TEST_DEPT VALUES (1, 'D01', 'Sales'), (2, 'D02', 'Stores')");
            // The lookup rows tell the expansion which table, id column and number column hold
            // each object's codes.
            db.Execute("INSERT INTO T_META_LOOKUPCLASS VALUES ('BD_Customer', 'T_TEST_CUST', 'FCUSTID', 0, 'FNUMBER', 'FNAME', 0, ''), ('BD_Department', 'T_TEST_DEPT', 'FDEPTID', 0, 'FNUMBER', 'FNAME', 0, '')");
            // CUST is stored in column FFLEX4 and DEPT in FFLEX5 of the detail table, as the
            // T_BD_FLEXITEMDETAIL rows below assume.
            db.Execute("INSERT INTO t_bd_flexitemproperty VALUES (1, 'CUST', 'FFLEX4', '0', 'BD_Customer', 'C', 'A'), (2, 'DEPT', 'FFLEX5', '0', 'BD_Department', 'C', 'A')");
            db.Execute("INSERT INTO t_bd_flexitemproperty_L VALUES (1, 2052, 'Customer'), (2, 2052, 'Department')");
        }

        [Fact]
        public void AnalyseReAcctFormula()
        {
            TestDatabase.Run(db =>
            {
                FlexItems(db);
                // Receivables less advances, per customer C001-C002 and department, positive part.
                string dims = "[CUST~+~ ~+~C001:C002]|[DEPT~+~ ~+~ALL]";
                // ListFunctions[0] is the parsed ReAcct call. Its fetch type is "Y" and it has an
                // empty second argument.
                var reAcct = new Expression("ReAcct(\"[1122]|" + dims + "-[2203]|" + dims + "\",\"\",\"Y\",0)").ListFunctions[0];
                var result = KDSCalSvcCommonFunction.AnalyseReAcctFormula(db.Context, reAcct);
                // Customers C001 and C002, departments D01 and D02, each plus the FlexNumber_IsWLR
                // entry the expansion adds: 3 × 3 = 9 combinations.
                var combinations = from c in new[] { "C001", "C002", "FlexNumber_IsWLR" } from d in new[] { "D01", "D02", "FlexNumber_IsWLR" } select "|[CUST~+~ ~+~" + c + "]|[DEPT~+~ ~+~" + d + "]";
                Func<string, string, string> acct = (a, c) => "Acct(\"\",\"" + a + c + "\",\"Y\",\"\",0,0,0)";
                // Item2 holds one Acct call per account and combination, 2 × 9 = 18, compared here
                // without regard to order.
                Assert.Equal(combinations.SelectMany(c => new[] { acct("1122", c), acct("2203", c) }).OrderBy(f => f), result.Item2.OrderBy(f => f));
                // Item1 is a single formula that adds, per combination, the positive part of 1122
                // less 2203.
                Assert.Equal(new[] { string.Join("+", combinations.Select(c => "Max(" + acct("1122", c) + "-" + acct("2203", c) + ",0)")) }, result.Item1);
                // An account without dimensions takes each combination of the first account's.
                Assert.Equal(result.Item1, KDSCalSvcCommonFunction.AnalyseReAcctFormula(db.Context, "ReAcct(\"[1122]|" + dims + "-[2203]\",\"\",\"Y\",0)").Item1);
                // The recalculation files the expanded calls under Acct, next to the Acct calls it had.
                var other = new Expression("Acct(\"\",\"1001\",\"Y\",\"\",0,0,0)").ListFunctions[0];
                // The keys compare without regard to case, as the recalculation's category lookup
                // may use either spelling.
                var categories = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ReAcct", new List<FunctionExpression> { reAcct } },
                    { "Acct", new List<FunctionExpression> { other } },
                };
                BaseRecalFormulaService.ConvertReAcctToAcct(db.Context, categories, Property());
                Assert.Equal(new[] { "Acct" }, categories.Keys);
                // The existing 1001 call stays first, followed by the expanded calls in Item2's
                // order. Split('"')[3] takes an Acct call's second argument, the account with its
                // dimensions.
                Assert.Equal(new[] { "1001" }.Concat(result.Item2.Select(f => f.Split('"')[3])), categories["Acct"].Select(f => f.ParamerValue[1].Trim('"')));
            });
        }

        /// <summary>
        /// The customers of the Acct calls that a ReAcct of account 1122 over the given CUST codes
        /// and fetch type expands into, in order.
        /// </summary>
        private static IEnumerable<string> ReAcctCustomers(TestDatabase db, string codes, string fetchType)
        {
            // "C001:C001,C003:C003" becomes "[CUST~+~ ~+~C001:C001]|[CUST~+~ ~+~C003:C003]".
            string dims = string.Join("|", codes.Split(',').Select(c => "[CUST~+~ ~+~" + c + "]"));
            var reAcct = new Expression("ReAcct(\"[1122]|" + dims + "\",\"\",\"" + fetchType + "\",0)").ListFunctions[0];
            // The text after the second "~+~" and before "]" is the customer code of each expanded
            // call.
            return KDSCalSvcCommonFunction.AnalyseReAcctFormula(db.Context, reAcct).Item2.Select(f => f.Split(new[] { "~+~" }, StringSplitOptions.None)[2].Split(']')[0]).OrderBy(c => c);
        }

        [Fact]
        public void AnalyseReAcctFormulaMultiSelect()
        {
            TestDatabase.Run(db =>
            {
                FlexItems(db);
                // Codes of one dimension are alternatives, also past ten of them behind a range.
                Assert.Equal(new[] { "C001", "C003", "FlexNumber_IsWLR" }, ReAcctCustomers(db, "C001:C001,C003:C003", "Y"));
                // Nine codes with no matching customer, X01 to X09, each as its own range.
                // Together with the two real ranges that makes eleven alternatives.
                string unknown = string.Join(",", Enumerable.Range(1, 9).Select(i => "X0" + i + ":X0" + i));
                Assert.Equal(new[] { "C001", "C002", "C003", "FlexNumber_IsWLR" }, ReAcctCustomers(db, "C001:C002," + unknown + ",C003:C003", "Y"));
            });
        }

        [Fact]
        public void AnalyseReAcctFormulaFetchTypes()
        {
            TestDatabase.Run(db =>
            {
                FlexItems(db);
                UseMemoryDB(db);
                // The report's default book, in period 2024/6; C001 has a balance in period 1, C002 in period 3.
                db.Execute("INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID, FNUMBER, FNAME, FBOOKTYPE, FACCTSYSTEMID, FACCOUNTORGID, FCURRENTYEAR, FCURRENTPERIOD, FDOCUMENTSTATUS, FFORBIDSTATUS) VALUES (1, 'B01', 'Book', '1', 1, 1, 2024, 6, 'C', 'A')");
                db.Execute("INSERT INTO T_BD_FLEXITEMDETAIL (FID, FFLEX4) VALUES (11, 1), (12, 2)");
                // The balances reference details 11 and 12, that is customer 1 (C001) in period 1
                // and customer 2 (C002) in period 3.
                db.Execute("INSERT INTO T_GL_BALANCE VALUES (1, 2024, 1, 202401, 11), (1, 2024, 3, 202403, 12)");
                // The property read from the thread is at period 3.
                KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", Property());
                // The year's opening takes the items of period 1, the end of period 3 those of period 3.
                Assert.Equal(new[] { "C001", "FlexNumber_IsWLR" }, ReAcctCustomers(db, "ALL", "C"));
                Assert.Equal(new[] { "C002", "FlexNumber_IsWLR" }, ReAcctCustomers(db, "ALL", "Y"));
            });
        }

        [Fact]
        public void AnalyseReAcctFormulaWithUnpostedVouchers()
        {
            TestDatabase.Run(db =>
            {
                FlexItems(db);
                UseMemoryDB(db);
                // Book B01 in 2024/3, balances on details 1 (customer C001) and 2 (C001, department
                // D01); the report includes unposted vouchers, so each expansion makes a balance table.
                db.Execute("INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID, FNUMBER, FNAME, FACCTSYSTEMID, FACCOUNTORGID, FACCTTABLEID, FCURRENTYEAR, FCURRENTPERIOD, FDOCUMENTSTATUS, FFORBIDSTATUS) VALUES (1, 'B01', 'Book', 1, 1, 1, 2024, 3, 'C', 'A')");
                // Detail 1 carries customer 1 only, and detail 2 carries customer 1 and department
                // 1.
                db.Execute("INSERT INTO T_BD_FLEXITEMDETAIL (FID, FFLEX4, FFLEX5) VALUES (1, 1, 0), (2, 1, 1)");
                db.Execute("INSERT INTO T_GL_BALANCE VALUES (1, 2024, 3, 202403, 1), (1, 2024, 3, 202403, 2)");
                var property = Property();
                property.AcctParameter.AcctBookNumber = "B01";
                // With unposted vouchers included, each expansion builds a balance table of its
                // own.
                property.AcctParameter.IncludeUnPostVch = true;
                KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", property);
                // The string overload of the expansion is used, and only its list of Acct calls is
                // kept.
                Func<string, List<string>> expand = f => KDSCalSvcCommonFunction.AnalyseReAcctFormula(db.Context, "ReAcct(\"" + f + "\",\"\",\"Y\",0)").Item2;
                Assert.Contains("Acct(\"\",\"1122|[CUST~+~ ~+~C001]\",\"Y\",\"\",0,0,0)", expand("[1122]|[CUST~+~ ~+~C001:C002]"));
                // A second formula in the same call does not join the first one's dropped table.
                Assert.Contains("Acct(\"\",\"1122|[DEPT~+~ ~+~D01]\",\"Y\",\"\",0,0,0)", expand("[1122]|[DEPT~+~ ~+~ALL]"));
                // An expansion that fails drops its table as well.
                db.Execute("DROP TABLE T_TEST_CUST");
                Assert.ThrowsAny<Exception>(() => expand("[1122]|[CUST~+~ ~+~C001:C003]"));
                // sqlite_master lists every table in the database. A count of 0 for TMP names
                // means neither the successful nor the failed expansions left a table behind.
                Assert.Equal(0L, Kingdee.BOS.App.Data.DBUtils.ExecuteScalar<long>(db.Context, "SELECT COUNT(*) FROM sqlite_master WHERE name LIKE 'TMP%'", -1L));
            });
        }

        [Fact]
        public void GetFlexDetailIdFilter()
        {
            TestDatabase.Run(db =>
            {
                FlexItems(db);
                // Details 1 (customer C001), 2 (C001 and department D01), 3 (no dimension).
                db.Execute("INSERT INTO T_BD_FLEXITEMDETAIL (FID, FFLEX4, FFLEX5) VALUES (1, 1, 0), (2, 1, 1), (3, 0, 0)");
                // Detail 2 carries a department as well, and still matches the customer filter
                // when the last argument is false.
                Assert.Equal("1,2", KDSCalSvcCommonFunction.GetFlexDetailIdFilter(db.Context, new Dictionary<string, string> { { "CUST", "C001" } }, 1, false));
                // No dimension and no full match: every detail.
                Assert.Equal("1,2,3", KDSCalSvcCommonFunction.GetFlexDetailIdFilter(db.Context, new Dictionary<string, string>(), 1, false));
            });
        }

        [Fact]
        public void AnalyseReAcctFormulaWithControlDimension()
        {
            TestDatabase.Run(db =>
            {
                TestData.Basics(db);
                FlexItems(db);
                // Organisations ORG01, ORG02 and profit centres PC05 (of ORG01) and PC06 (of none),
                // dimensions ORG and PC; the control maps each profit centre to its organisation.
                db.Execute("INSERT INTO T_ORG_ORGANIZATIONS (FORGID, FNUMBER, FNAME) VALUES (2, 'ORG02', 'Branch')");
                db.Execute("INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID, FNUMBER, FNAME, FORGID, FFORBIDSTATUS) VALUES (5, 'PC05', 'Five', 1, 'A'), (6, 'PC06', 'Six', 0, 'A')");
                db.Execute("INSERT INTO T_META_LOOKUPCLASS VALUES ('ORG_Organizations', 'T_ORG_ORGANIZATIONS', 'FORGID', 0, 'FNUMBER', 'FNAME', 0, ''), ('BD_ProfitCenter', 'T_BD_PROFITCENTER', 'FPROFITCENTERID', 0, 'FNUMBER', 'FNAME', 0, '')");
                // ORG is stored in FFLEX6 and PC in FFLEX7.
                db.Execute("INSERT INTO t_bd_flexitemproperty VALUES (3, 'ORG', 'FFLEX6', '0', 'ORG_Organizations', 'C', 'A'), (4, 'PC', 'FFLEX7', '0', 'BD_ProfitCenter', 'C', 'A')");
                // The second argument, "[ORG]:[PC].[FOrgID]", is the control that ties each PC
                // code to an ORG through FOrgID.
                var reAcct = new Expression("ReAcct(\"[1122]|[ORG~+~ ~+~ALL]|[DEPT~+~ ~+~D01:D01]-[2203]|[PC~+~ ~+~ALL]|[DEPT~+~ ~+~D01:D01]+[6001]|[CUST~+~ ~+~C001:C001]\",\"[ORG]:[PC].[FOrgID]\",\"Y\",0)").ListFunctions[0];
                var result = KDSCalSvcCommonFunction.AnalyseReAcctFormula(db.Context, reAcct);
                // Each account is expanded over its own dimensions only; an organisation takes its
                // profit centre's 2203 and keeps the department.
                const string wlr = "FlexNumber_IsWLR";
                // D01:D01 expands to D01 plus the added entry, for every account carrying DEPT.
                var depts = new[] { "D01", wlr };
                var expected = (from o in new[] { "ORG01", "ORG02", wlr } from d in depts select "1122|[ORG~+~ ~+~" + o + "]|[DEPT~+~ ~+~" + d + "]")
                    .Concat(from p in new[] { "PC05", "PC06", wlr } from d in depts select "2203|[PC~+~ ~+~" + p + "]|[DEPT~+~ ~+~" + d + "]")
                    .Concat(from c in new[] { "C001", wlr } select "6001|[CUST~+~ ~+~" + c + "]");
                // 1122 gives 3 × 2 = 6 calls, 2203 gives 3 × 2 = 6, and 6001 gives 2, for 14 in
                // all. No account picks up another account's dimensions.
                Assert.Equal(expected.Select(a => "Acct(\"\",\"" + a + "\",\"Y\",\"\",0,0,0)").OrderBy(f => f), result.Item2.OrderBy(f => f));
            });
        }
    }

    /// <summary>
    /// A data-service plug-in: the sales of a number (FAMOUNT of T_TEST_SALES) times a factor, 2
    /// when none is given.
    /// </summary>
    public class SalesPlugIn : Function.AbstractCustomServicePlugIn
    {
        /// <summary>
        /// A call with no arguments is rejected by argument count before Validate runs.
        /// </summary>
        public override int MinArgs { get { return 1; } }

        /// <summary>
        /// Three arguments exceed this limit, which the plug-in test expects to fail with a message
        /// naming PLUG.
        /// </summary>
        public override int MaxArgs { get { return 2; } }

        public override void SetDefaultValue(string[] args)
        {
            // The blank factor is replaced inside the caller's array. A one-argument call is left
            // unchanged, and GetFunctionValue then multiplies by 1.
            if (args.Length > 1 && string.IsNullOrWhiteSpace(args[1]))
            {
                args[1] = "2";
            }
        }

        public override void Validate(string[] args)
        {
            // Only the number is checked. A blank number gives the "#number" message the tests
            // expect.
            if (string.IsNullOrWhiteSpace(args[0]))
            {
                throw new KDException("", "#number");
            }
        }

        public override object GetFunctionValue(Context ctx, KDSContext kdsContext, params string[] args)
        {
            // These base-class properties have to be filled before evaluation. The tests reaching
            // a value show that both services fill them.
            if (Context == null || FunctionElement == null || ReportProperty == null)
            {
                throw new KDException("", "#not set up");
            }
            // The query runs on the Context property, not the ctx argument, and sums FAMOUNT for
            // the given number, for example 15 for A.
            decimal sales = Kingdee.BOS.App.Data.DBUtils.ExecuteScalar<decimal>(Context, "SELECT SUM(FAMOUNT) FROM T_TEST_SALES WHERE FNUMBER = @p", 0m,
                new SqlParam("@p", KDDbType.String, args[0]));
            // The factor text is parsed as a decimal, so B with "3" gives 7 × 3 = 21.
            return sales * (args.Length > 1 ? decimal.Parse(args[1]) : 1m);
        }
    }
}
