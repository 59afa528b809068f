/*
 * Runs report calculation for the reporting module: it checks templates and item data through
 * verifier objects, evaluates single formula expressions, and recalculates whole reports, single
 * sheets or spread data. Direct evaluation and report recalculation first store the context,
 * report, KDSContext and ReportProperty in named slots through KdsCalcCacheMananger (or
 * KDSCalSvcCommonFunction.SetSlotData), and only then call the function factory. Report
 * recalculation pulls the platform-function formulas out of the spread and runs the injected
 * per-sheet calculation. It then lets the spread recalculate its own formulas and puts the removed
 * formulas back. Sheet work can also go through the compute service: AddComputeTask submits a
 * CalcReportTask, Execute runs it, and GetRecalculateSheetByComputeIds reads the finished sheet
 * back under a shared property key.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity;
using System.Data;
using System.Text;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.App;
using Kingdee.BOS.KDSReportEntity.Verify;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Resource;
using Kingdee.BOS.KDSReportEntity.Expressions;
using System.Data.OleDb;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Util;
using System.Data.SqlClient;
using Kingdee.BOS.KDSReportCommon.Utils;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.Util;
using System.Threading.Tasks;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ReportKDSDataBasicsOperation;
using System.IO;
using Kingdee.BOS.KDSReportEntity.SpreadParser;
using Kingdee.BOS.KDSReportCommon.Constant;
using System.Runtime.Remoting.Messaging;
using System.Collections.Concurrent;
using Kingdee.BOS.MemoryDBAccess;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.App.LogService;
using Kingdee.BOS.KDSReportEntity.Model.Verify;
using SpreadChartBase = Kingdee.BOS.KDSReportEntity.SpreadChart;
using BusinessClass = Kingdee.BOS.KDSReportEntity.BusinessClass;
using System.Diagnostics;
using Kingdee.BOS.Computing;
using Kingdee.BOS.App.KDSCaculateService.Recalculate;

using static Kingdee.BOS.KDSReportEntity.GlobalData;
using Kingdee.BOS.App.KDSCaculateService.Verification;
using Kingdee.BOS.KDSReportEntity.BusinessClass.FormulaDefination;
using Kingdee.BOS.KDSReportEntity.BusinessClass.Common;
using Kingdee.BOS.KDSReportEntity.Util.Helper;
using Kingdee.BOS.KDSReportEntity.SpreadHandler;
using Kingdee.BOS.KDSReportCommon.Classes;
using Kingdee.BOS.KDSReportEntity.Handler;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// The class is both the calculation service and the compute task executor. AddComputeTask
    /// names this type as the task's executor type, so the compute service creates an instance of
    /// it and calls Execute for each submitted sheet task.
    /// </summary>
    [HotUpdate]
    public class KDSCaculateService : IKDSCaculateService, IComputeTaskExecutor
    {
        /// <summary>
        /// Property key under which Execute stores the recalculated EKDSheet on the task.
        /// GetRecalculateSheetByComputeIds reads results back under this same key.
        /// </summary>
        const string sResultKey = "calcresult";
        /// <summary>
        /// Property key for the CalcReportTask parameter. AddComputeTask writes the parameter under
        /// this key and Execute reads it back, so both sides must use the same value.
        /// </summary>
        const string sCalcParamKey = "CalcParam";

        #region 报表模版校验
        /// <summary>
        /// Template check only: it fills a KDSVerifyInReport with the relation table, the report
        /// entity and the title, and returns that verifier's result unchanged.
        /// </summary>
        public IRptVerifyResult VerifyInReport(Context ctx, string reportTitle, EKDReport report, DataTable dtRelations)
        {
            KDSVerifyInReport rptVerifyIn = new KDSVerifyInReport();
            rptVerifyIn.VerifyRelations = dtRelations;
            rptVerifyIn.ReportEntity = report;
            rptVerifyIn.ReportTitle = reportTitle;

            return rptVerifyIn.Verify(ctx);


        }

        #endregion 报表模版校验

        #region 专项报表校验

        public IRptVerifyResult VerifyRptItems(Context ctx,
            string rptTitle,
            EKDReport report,
            string acctSystemName, string orgName,
            Int32 year, int period,
            string cycleName, string currencyName,
            DataTable dtRelations,
             DataTable dtItemData)
        {
            // The number of decimal places comes from the report's currency and is handed to the
            // verifier with the other item-check inputs.
            int decimalCount = KDSCalSvcCommonFunction.GetCurrencyDigits(ctx, report.FCurrencyID);

            // Every caller argument is copied onto the verifier as given. No filtering or
            // defaulting happens here apart from the currency digits above.
            KDSVerifyReportItem rptItemVerify = new KDSVerifyReportItem();
            rptItemVerify.VerifyRelations = dtRelations;
            rptItemVerify.RelationItemData = dtItemData;
            rptItemVerify.ReportTitle = rptTitle;
            rptItemVerify.AcctSystemName = acctSystemName;
            rptItemVerify.CurrencyName = currencyName;
            rptItemVerify.CycleName = cycleName;
            rptItemVerify.OrgName = orgName;
            rptItemVerify.Period = period;
            rptItemVerify.Year = year;
            rptItemVerify.DecimalPlaces = decimalCount;

            return rptItemVerify.Verify(ctx);
        }
        #endregion

        #region 计算过程及结果表达式直接计算

        /// <summary>
        /// Builds the call text for a function: each argument is wrapped in double quotes and the
        /// arguments are joined with commas. For example, "ACCT" with ["1001","Y"] gives
        /// ACCT("1001","Y"), and an empty argument array gives ACCT().
        /// </summary>
        private string GetExpression(string strFuncName, string[] strArgs)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(strFuncName).Append("(");
            for (int i = 0; i < strArgs.Length; i++)
            {
                builder.Append("\"").Append(strArgs[i]).Append("\"");
                if (i != strArgs.Length - 1)
                {
                    builder.Append(",");
                }
            }
            builder.Append(")");
            return builder.ToString();
        }

        /// <summary>
        /// Evaluates one function call for a spreadsheet client. It loads any formula defaults
        /// saved for the report, builds a temporary CREKDReport around them, fills the named slots,
        /// evaluates the generated call text with the function factory, and returns the result as a
        /// string.
        /// </summary>
        public string CalculateFunction4Excel(Context ctx,
            string excelRptId, string strFuncName, string[] strArgs)
        {
            string strParams = string.Empty;
            // A blank report id skips the lookup and leaves strParams empty, which sends the code
            // into the built-in-defaults branch below.
            if (!string.IsNullOrWhiteSpace(excelRptId))
            {
                IUserParameterService userParameterService = ServiceFactory.GetUserParameterService(ctx);
                strParams = userParameterService.Load(ctx, excelRptId, -1, "KDSFormulaDefaultParams");
            }

            //1、先用报表的默认的口径体系、组织、账簿等几个数据组织Expression对象
            string strExpression = GetExpression(strFuncName, strArgs);

            CREKDReport ekdReport = new CREKDReport(1);

            // With no saved parameters the report takes its built-in formula defaults. Otherwise
            // the stored text is deserialized into FormulaDefaultParams and applied to the report.
            if (string.IsNullOrWhiteSpace(strParams))
            {
                ekdReport.SetEKDReportFormulaDefaultParams(true);
            }
            else
            {
                BusinessClass.FormulaDefaultParams paraSet =
                        KDObjectConverter.DeserializeObject<BusinessClass.FormulaDefaultParams>(strParams);
                ekdReport.SetEKDReportFormulaDefaultParams(paraSet, true);

            }

            // The ReportProperty is derived from the report after the defaults have been applied,
            // so it reflects the saved or built-in parameters.
            ReportProperty rptProperty = CommonHelper.GenReportProperty(ctx, ekdReport);

            //组织参数
            KdsCalcCacheMananger.SetNamedSlotData("Context", ctx);
            // These slots are filled before the factory and evaluator are created. The report and
            // property put here are the ones built above for this call, and each call replaces the
            // earlier values.
            KdsCalcCacheMananger.SetNamedSlotData("EKDReport", ekdReport);
            KdsCalcCacheMananger.SetNamedSlotData("KDSContext", new KDSContext());
            KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", rptProperty);

            //2、用会计平台的函数工厂进行处理
            KDSFunctionFactory calFuncs =
                    KDSFunctionFactory.Instance(ctx);
            // The evaluator walks the parse tree through Accept and resolves function names
            // through the factory. The value ends up on ParsedExpression.ExpressionResult, which
            // is read below.
            ExpressionEvaluator evaluator = new ExpressionEvaluator();
            evaluator.FunctionProvider = calFuncs;

            Expression expression = new Expression(strExpression);
            expression.ParsedExpression.Accept(evaluator);

            return expression.ParsedExpression.ExpressionResult.ToString();
        }

        /// <summary>
        /// String overload: it parses the text into an Expression and passes its ParsedExpression,
        /// with every optional argument unchanged, to the BaseExpression overload.
        /// </summary>
        public object CalculateExpression(CalculateAppContext ctx, string expression,
            CREKDReport ekdReport = null,
            ReportProperty reportProperty = null,
            KDSFunctionFactory funcs = null,
            bool isSetNamedSlotData = false
            )
        {
            Expression exp = new Expression(expression);
            return CalculateExpression(ctx, exp.ParsedExpression, ekdReport, reportProperty, funcs, isSetNamedSlotData);
        }

        /// <summary>
        /// Evaluates a parsed expression. Missing report data is built from the calculation
        /// context, and an exception during evaluation reaches the caller.
        /// </summary>
        public Object CalculateExpression(CalculateAppContext ctx, BaseExpression expression,
            CREKDReport ekdReport = null,
            ReportProperty reportProperty = null,
            KDSFunctionFactory funcs = null,
            bool isSetNamedSlotData = false
            )
        {
            #region 默认补齐数据
            // 处理数据环册
            if (ekdReport == null)
            {
                // When no report is supplied, one is built from the calculation context:
                // accounting system, organization, profit center, scope type and scope, currency
                // and unit, year and period. The integer cycle is cast to the KDSEnums.enuCycle
                // enum.
                ekdReport = new CREKDReport(1);

                ekdReport.SetEKDReportFormulaDefaultParams(true);

                ekdReport.FAcctSystemId = ctx.AcctSystemID;
                ekdReport.FOrgId = ctx.OrgId;
                ekdReport.FProfitCenterId = ctx.ProfitCenterId;
                ekdReport.FScopeTypeId = ctx.ScopeTypeID;
                ekdReport.FScopeId = ctx.ScopeID;
                ekdReport.FCurrencyID = ctx.CurrencyId;
                ekdReport.FCurrUnitID = ctx.CurrencyUnitId;

                ekdReport.FYear = ctx.Year;
                ekdReport.FPeriod = ctx.Period;

                ekdReport.FCycleID = (KDSEnums.enuCycle)ctx.Cycle;

            }
            // A supplied ReportProperty is not used as it is. It is always passed through
            // GenReportProperty, in the same way as one derived from the report.
            if (reportProperty == null)
            {
                //ReportProperty
                reportProperty = CommonHelper.GenReportProperty(ctx.Context, ekdReport);
            }
            else
            {
                reportProperty = CommonHelper.GenReportProperty(ctx.Context, reportProperty);
            }
            #endregion

            // The flag is written to the CallContext and is not cleared in this method, so it
            // stays in place for later code that reads it from the same call context.
            CallContext.SetData("IsCulateFormulaWithoutCacheData", "1");
            // Callers that have already filled the named slots pass true to keep their values. The
            // CalculateExpressions overloads forward the flag, so every expression in a batch
            // makes the same choice.
            if (!isSetNamedSlotData)
            {
                //组织参数
                KdsCalcCacheMananger.SetNamedSlotData("Context", ctx.Context);
                KdsCalcCacheMananger.SetNamedSlotData("EKDReport", ekdReport);
                // SubSystemName becomes "CR" when either the scope type id or the scope id is
                // positive, and "KDS" otherwise. For example, ScopeTypeID 0 with ScopeID 5 gives
                // "CR".
                KdsCalcCacheMananger.SetNamedSlotData("KDSContext", new KDSContext()
                {
                    SubSystemName = (ctx.ScopeTypeID > 0 || ctx.ScopeID > 0) ? "CR" : "KDS"
                });
                KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", reportProperty);
            }
            #region 计算函数工厂

            // A factory is fetched for the context only when the caller did not pass one in.
            // Passing one in lets a batch reuse the same factory.
            if (funcs == null)
            {
                funcs = KDSFunctionFactory.Instance(ctx.Context);
            }

            #endregion 计算函数工厂

            #region 表达式计算处理
            ExpressionEvaluator evaluator = new ExpressionEvaluator();
            evaluator.FunctionProvider = funcs;
            try
            {
                // Accept evaluates the tree in place and stores the outcome on the expression
                // node. Any exception goes to the caller unchanged through the bare rethrow.
                expression.Accept(evaluator);
            }
            catch (Exception)
            {
                throw;
            }
            return expression.ExpressionResult;
            #endregion 表达式计算处理
        }

        /// <summary>
        /// Each text is parsed and evaluated separately with the same optional arguments, and the
        /// result is keyed by the text itself. A text that appears twice in the list makes
        /// Dictionary.Add throw ArgumentException on its second occurrence.
        /// </summary>
        public IDictionary<string, Object> CalculateExpressions(CalculateAppContext ctx, IList<string> expressions,
            CREKDReport ekdReport = null, ReportProperty reportProperty = null,
            KDSFunctionFactory funcs = null, bool isSetNamedSlotData = false)
        {
            Dictionary<string, Object> result = new Dictionary<string, object>();
            foreach (string exp in expressions)
            {
                result.Add(exp, CalculateExpression(ctx, exp, ekdReport, reportProperty, funcs, isSetNamedSlotData));
            }

            return result;
        }

        /// <summary>
        /// Keys are copied from the input dictionary, so they are already unique. Each parsed
        /// expression is evaluated with the shared optional arguments.
        /// </summary>
        public IDictionary<string, Object> CalculateExpressions(CalculateAppContext ctx, IDictionary<string, BaseExpression> expressions,
            CREKDReport ekdReport = null, ReportProperty reportProperty = null,
            KDSFunctionFactory funcs = null, bool isSetNamedSlotData = false)
        {
            Dictionary<string, Object> result = new Dictionary<string, object>();
            foreach (KeyValuePair<string, BaseExpression> kvp in expressions)
            {
                result.Add(kvp.Key, CalculateExpression(ctx, kvp.Value, ekdReport, reportProperty, funcs, isSetNamedSlotData));
            }

            return result;
        }
        #endregion 计算过程及结果表达式直接计算


        #region 重算报表
        /// <summary>
        /// Reopens each report blob in a spread control of its own, reloads its formulas and writes
        /// the XML back into the report's Blob. The reports are returned.
        /// </summary>
        public List<EKDReport> BatchCalculateAll(Context ctx, KDSContext kdsContext, List<EKDReport> listReport)
        {
            List<EKDReport> result = new List<EKDReport>();
            // A null or empty list returns a new empty list and starts no parallel work.
            if (null == listReport || listReport.Count == 0)
                return result;

            // Each index gets its own FpSpread, so no spread control is shared between the
            // parallel iterations. Each iteration writes only to its own listReport[i].
            Parallel.For(0, listReport.Count,
                    i =>
                    {
                        try
                        {
                            FpSpread mKDSCtrl = new FpSpread();
                            var one = listReport[i];

                            // The report's stored Blob is opened as the spread content. The new
                            // XML later replaces this same array reference on the report.
                            MemoryStream mOStream = new MemoryStream(one.Blob);

                            mKDSCtrl.Open(mOStream);

                            mKDSCtrl.LoadFormulas(true);

                            MemoryStream bufferStream = new MemoryStream();
                            StreamWriter streamWriter = new StreamWriter(bufferStream);
                            // The control is saved as XML into the memory buffer. The position is
                            // then reset to 0 so that the whole buffer can be read back into a
                            // byte array of exactly its length.
                            SpreadSerializer.SaveXml(mKDSCtrl, bufferStream, false);
                            bufferStream.Position = 0;
                            byte[] byArry = new byte[bufferStream.Length];
                            bufferStream.Read(byArry, 0, Convert.ToInt32(bufferStream.Length));
                            bufferStream.Close();

                            // The input report object is changed in place. The list returned at
                            // the end holds these same instances, not copies.
                            listReport[i].Blob = byArry;
                            mKDSCtrl.Dispose();
                            mKDSCtrl = null;
                        }
                        catch (Exception e)
                        {
                            // Every failure is wrapped in a KDException with a localized message
                            // and the original exception as its inner exception. Parallel.For then
                            // surfaces it to the caller inside an AggregateException.
                            throw new KDException("", ResManager.LoadKDString("重算失败", "002407030027633", SubSystemType.KDS), e);
                        }

                        return;
                    });

            result.AddRange(listReport);
            return result;
        }

        /// <summary>
        /// Output positions match input positions. A model whose RecalculateAll returns false is
        /// represented by null. For example, three models where the second fails give [m0, null,
        /// m2].
        /// </summary>
        public List<KDDefaultSheetDataModel> BatchCalculateAll(Context ctx,
            KDSContext kdsContext, List<KDDefaultSheetDataModel> listDataModel)
        {
            List<KDDefaultSheetDataModel> listResult = new List<KDDefaultSheetDataModel>();

            KDDefaultSheetDataModel one = null;
            bool isResult = false;
            if (null == listDataModel || listDataModel.Count == 0)
                return listResult;

            for (int i = 0; i < listDataModel.Count; i++)
            {
                one = listDataModel[i];
                isResult = one.RecalculateAll();
                if (isResult)
                {
                    listResult.Add(one);
                }
                else
                {
                    listResult.Add(null);
                }
            }

            return listResult;
        }

        /// <summary>
        /// Returns the same model instance when RecalculateAll succeeds and null when it reports
        /// failure.
        /// </summary>
        public KDDefaultSheetDataModel BatchCalculateAll(Context ctx, KDSContext kdsContext, KDDefaultSheetDataModel dataModel)
        {
            KDDefaultSheetDataModel result = null;
            bool isResult = dataModel.RecalculateAll();
            if (isResult)
            {
                result = dataModel;
            }

            return result;
        }

        #region kds重算
        /// <summary>
        /// Recalculates all sheets and stamps the server time. Failures are logged with stack trace
        /// and rethrown with it.
        /// </summary>
        public EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            EKDReport result = null;
            try
            {
                // The per-sheet step handed to the ordered recalculation is
                // RecalculateSheetDataModelFormula. It is called once for each sheet with that
                // sheet's spread data model.
                result = RecalculateReportWithOrder(ctx, kdsContext, report, RecalculateSheetDataModelFormula);
                DateTime nowTime = ServiceFactory.GetTimeService(ctx).GetSystemDateTime(ctx);
                result.FRecalTime = nowTime;
            }
            catch (Exception ex)
            {
                // The stack trace and message are combined into the log description before the
                // bare throw passes the original exception on.
                LogObject logObject = new LogObject
                {
                    OperateName = "RecalculateReport",
                    Description = String.Format("StackTrace:{0}||Message:{1}", ex.StackTrace, ex.Message)
                };

                Log log = new Log();
                log.WriteLog(ctx, logObject);
                throw;
            }


            return result;
        }

        /// <summary>
        /// Same shape as RecalculateReport, but the sheets are recalculated against the supplied
        /// item data table through RecalculateSheetItemFunc. The log entry uses the same operation
        /// name.
        /// </summary>
        public EKDReport RecalculateReportItem(Context ctx, KDSContext kdsContext, EKDReport report,
            DataTable dtItemData)
        {
            EKDReport result = null;
            try
            {
                result = RecalculateReportItemWithOrder(ctx, kdsContext, report, dtItemData, RecalculateSheetItemFunc);
                DateTime nowTime = ServiceFactory.GetTimeService(ctx).GetSystemDateTime(ctx);
                result.FRecalTime = nowTime;
            }
            catch (Exception ex)
            {
                Log log = new Log();
                LogObject logObject = new LogObject();
                logObject.OperateName = "RecalculateReport";
                logObject.Description = String.Format("StackTrace:{0}||Message:{1}", ex.StackTrace, ex.Message);
                log.WriteLog(ctx, logObject);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Item recalculation uses no spread control. Each sheet returned by the injected function
        /// replaces the report's entry, and the sheet results are collected by index.
        /// </summary>
        private EKDReport RecalculateReportItemWithOrder(Context ctx, KDSContext kdsContext, EKDReport report, DataTable dtItemData, Func<Context, KDSContext, EKDReport, int, DataTable, EKDSheet> funcRecalulate)
        {
            EKDSheet sheet = null;
            var dctResult = new Dictionary<int, EKDSheetRecalulateResult>();
            Dictionary<int, string> dctRecalSheetOrder = report.GetRecalSheetOrder();

            // Without a configured order, sheets are visited by list position. Each sheet's FIndex
            // is passed to the function and later used as the list position when results are
            // reapplied, so the code expects FIndex to match each sheet's position.
            if (dctRecalSheetOrder == null)
            {
                for (int i = 0; i < report.Sheets.Count; i++)
                {
                    var sheetIndex = report.Sheets[i].FIndex;
                    sheet = funcRecalulate(ctx, kdsContext, report, sheetIndex, dtItemData);
                    dctResult.Add(sheetIndex, sheet.SheetRecalulateResult);
                    report.Sheets[i] = sheet;
                }
            }
            else
            {
                // The sheet name to position map throws on duplicate sheet names. Names in the
                // order that match no sheet are skipped, and sheets that are not named in the
                // order are not recalculated.
                Dictionary<string, int> dctCrrentSheet = new Dictionary<string, int>();
                for (int i = 0, sheetCount = report.Sheets.Count; i < sheetCount; i++)
                {
                    dctCrrentSheet.Add(report.Sheets[i].FName, i);
                }
                foreach (KeyValuePair<int, string> kvp in dctRecalSheetOrder)
                {
                    int sheetIndex = 0;
                    if (dctCrrentSheet.TryGetValue(kvp.Value, out sheetIndex))
                    {
                        sheet = funcRecalulate(ctx, kdsContext, report, sheetIndex, dtItemData);
                        // A sheet named twice in the order produces the same index twice, and
                        // Dictionary.Add throws on the second one.
                        dctResult.Add(sheetIndex, sheet.SheetRecalulateResult);
                        report.Sheets[sheetIndex] = sheet;
                    }
                }
            }
            // The results are written again after all sheets have run, so each sheet ends with the
            // result captured right after its own pass.
            foreach (KeyValuePair<int, EKDSheetRecalulateResult> kvp in dctResult)
            {
                report.Sheets[kvp.Key].SheetRecalulateResult = kvp.Value;
            }

            return report;
        }

        private EKDReport RecalculateReportWithOrder(Context ctx, KDSContext kdsContext, EKDReport report, Action<Context, KDSCalContext, ReportProperty, EKDReport, EKDSheet, DefaultSheetDataModel> funcRecalulate)
        {
            #region 默认补充数据
            // A missing organization is replaced by the current organization, and a missing
            // accounting system by the default one, for the duration of the calculation. The flags
            // record these substitutions so both ids can be reset to 0 near the end.
            bool isMockForOrgId = false;
            if (report.FOrgId == 0)
            {
                isMockForOrgId = true;
                report.FOrgId = ctx.CurrentOrganizationInfo.ID;
            }

            bool isMockForAcctId = false;
            if (report.FAcctSystemId == 0)
            {
                isMockForAcctId = true;
                report.FAcctSystemId = CommonHelper.GetDefaultAcctSystemId(ctx);
            }
            #endregion 默认补充数据

            //1，数据环境
            KDSCalSvcCommonFunction.SetSlotData(ctx, kdsContext, report);

            // For the BM subsystem (matched without regard to case), a ReportProperty passed
            // through CustomParams takes priority. A missing entry, or one of another type, leaves
            // this null, and the property is then taken from the report.
            ReportProperty rptProperty = null;

            if (kdsContext.SubSystemName.Equals("BM", StringComparison.OrdinalIgnoreCase))
            {
                if (kdsContext.CustomParams.ContainsKey("ReportProperty"))
                {
                    rptProperty = kdsContext.CustomParams["ReportProperty"] as ReportProperty;
                }
            }

            if (rptProperty == null)
                rptProperty = report.GetReportProperty();

            // The chosen property is always normalised through GenReportProperty before any sheet
            // is calculated.
            rptProperty = CommonHelper.GenReportProperty(ctx, rptProperty);

            //2、遍历sheet进行公式计算
            KDSWorkBook workBook = report.WorkBook;

            // One calculation context holds the workbook for all sheets. Only ActivieSheetIndex
            // changes, and it is set before each injected call.
            KDSCalContext calContext = new KDSCalContext();
            calContext.WorkBook = workBook;


            using (FpSpread mKDSCtrl = report.TurnToSpread())
            {
                EKDSheet ekdSheet = null;
                DefaultSheetDataModel model = null;

                var dctResult = new Dictionary<int, EKDSheetRecalulateResult>();

                // The report type decides whether locked sheets may be calculated.
                // GetAndClearKDFormula uses this to decide which cell values on locked sheets to
                // save.
                bool isAllowCal = Kingdee.BOS.KDSReportCommon.CommonHelper.SheetLockStatu(report.FRptType);


                Dictionary<int, List<Tuple<int, int, object>>> dctTempExcelFormulaValue;//行列对应的excel表达式临时结果
                // The platform-function formulas are removed from the spread cells and returned
                // per sheet position. The current values of the other formulas on locked sheets
                // are returned through the out dictionary.
                Dictionary<int, List<Tuple<int, int, string>>> dctExcelFormula = GetAndClearKDFormula(ctx, mKDSCtrl, report, isAllowCal, out dctTempExcelFormulaValue);

                Dictionary<int, string> dctRecalSheetOrder = report.GetRecalSheetOrder();

                if (dctRecalSheetOrder == null)
                {
                    for (int i = 0; i < report.Sheets.Count; i++)
                    {
                        var sheetIndex = report.Sheets[i].FIndex;
                        model = mKDSCtrl.Sheets[sheetIndex].Models.Data as DefaultSheetDataModel;
                        // Automatic calculation is switched off so that putting the formulas back
                        // below does not start spread evaluation during the injected step.
                        model.AutoCalculation = false;

                        // The removed formulas are written back only while the injected call runs
                        // and are blanked again afterwards. Because of this, the spread's own
                        // recalculation in step 3 runs without them.
                        if (dctExcelFormula.ContainsKey(sheetIndex))
                        {
                            foreach (var excelFormula in dctExcelFormula[sheetIndex])
                            {
                                model.SetFormula(excelFormula.Item1, excelFormula.Item2, excelFormula.Item3);
                            }
                        }

                        calContext.ActivieSheetIndex = sheetIndex;
                        ekdSheet = report.Sheets[sheetIndex];
                        funcRecalulate(ctx, calContext, rptProperty, report, ekdSheet, model); // 调用注入的函数
                        dctResult.Add(sheetIndex, ekdSheet.SheetRecalulateResult);
                        report.Sheets[i] = ekdSheet;

                        if (dctExcelFormula.ContainsKey(sheetIndex))
                        {
                            foreach (var excelFormula in dctExcelFormula[sheetIndex])
                            {
                                model.SetFormula(excelFormula.Item1, excelFormula.Item2, string.Empty);
                            }
                        }
                    }
                }
                else
                {
                    // In the ordered branch the name map is built from the spread's sheet names.
                    // Unknown names are skipped, and sheets that are not listed are not passed to
                    // the injected function.
                    Dictionary<string, int> dctCrrentSheet = new Dictionary<string, int>();
                    for (int i = 0, sheetCount = mKDSCtrl.Sheets.Count; i < sheetCount; i++)
                    {
                        dctCrrentSheet.Add(mKDSCtrl.Sheets[i].SheetName, i);
                    }
                    foreach (KeyValuePair<int, string> kvp in dctRecalSheetOrder)
                    {
                        int sheetIndex = 0;
                        if (dctCrrentSheet.TryGetValue(kvp.Value, out sheetIndex))
                        {
                            model = mKDSCtrl.Sheets[sheetIndex].Models.Data as DefaultSheetDataModel;
                            model.AutoCalculation = false;

                            if (dctExcelFormula.ContainsKey(sheetIndex))
                            {
                                foreach (var excelFormula in dctExcelFormula[sheetIndex])
                                {
                                    model.SetFormula(excelFormula.Item1, excelFormula.Item2, excelFormula.Item3);
                                }
                            }

                            calContext.ActivieSheetIndex = sheetIndex;
                            ekdSheet = report.Sheets[sheetIndex];
                            funcRecalulate(ctx, calContext, rptProperty, report, ekdSheet, model); // 调用注入的函数
                            dctResult.Add(sheetIndex, ekdSheet.SheetRecalulateResult);
                            if (dctExcelFormula.ContainsKey(sheetIndex))
                            {
                                foreach (var excelFormula in dctExcelFormula[sheetIndex])
                                {
                                    model.SetFormula(excelFormula.Item1, excelFormula.Item2, string.Empty);
                                }
                            }
                        }
                    }

                }


                //3、最后批量处理excel公式计算
                foreach (SheetView sheet in mKDSCtrl.Sheets)
                {
                    // Step 3 turns automatic calculation on and recalculates each sheet in full.
                    // At that point every platform-function formula is still blank, so only the
                    // remaining spread formulas are evaluated.
                    sheet.AutoCalculation = true;

                    sheet.RecalculateAll();
                }


                // The counter follows the spread's sheet order. This matches the keys
                // GetAndClearKDFormula created, because it counted sheets in the same enumeration.
                var iSheetIndex = 0;
                //最后设置，kd公式和 临时存储的excel公式计算结果
                foreach (SheetView sheet in mKDSCtrl.Sheets)
                {
                    model = sheet.Models.Data as DefaultSheetDataModel;
                    model.AutoCalculation = false;

                    // The platform-function formulas are put back after the spread recalculation,
                    // so the model handed to the report still carries them.
                    if (dctExcelFormula.TryGetValue(iSheetIndex, out var list))
                    {
                        foreach (var excelFormula in dctExcelFormula[iSheetIndex])
                        {
                            model.SetFormula(excelFormula.Item1, excelFormula.Item2, excelFormula.Item3);
                        }
                    }

                    // On locked sheets the values saved before calculation overwrite whatever step
                    // 3 produced. For example, a locked SUM cell saved as 100 is set back to 100.
                    if (dctTempExcelFormulaValue.ContainsKey(iSheetIndex))
                    {
                        foreach (var excelTempFColVal in dctTempExcelFormulaValue[iSheetIndex])
                        {
                            model.SetValue(excelTempFColVal.Item1, excelTempFColVal.Item2, excelTempFColVal.Item3);
                        }
                    }

                    // Each spread sheet's model is wrapped and attached to the report sheet at the
                    // same position, which relies on report.Sheets following the spread's sheet
                    // order.
                    var dataModel = new KDDefaultSheetDataModel(model);
                    report.Sheets[iSheetIndex].SetDefaultDataModel(dataModel);
                    iSheetIndex++;
                }

                foreach (KeyValuePair<int, EKDSheetRecalulateResult> kvp in dctResult)
                {
                    report.Sheets[kvp.Key].SheetRecalulateResult = kvp.Value;
                }

                // Only ids that were substituted at the start are reset to 0. Ids the report
                // already had stay unchanged.
                if (isMockForOrgId)
                {
                    report.FOrgId = 0;
                }

                if (isMockForAcctId)
                {
                    report.FAcctSystemId = 0;
                }
                ekdSheet = null;
                model = null;

                // 释放占用的内存
                foreach (SheetView sheet in mKDSCtrl.Sheets)
                {
                    sheet.Dispose();
                }
            }




            return report;
        }


        /// <summary>
        /// Scans the non-empty area of each spread sheet. Formulas that call a platform function
        /// are recorded per sheet position and removed from their cells. On locked sheets, the
        /// current values of the other formulas are also saved and returned through the out
        /// parameter.
        /// </summary>
        private Dictionary<int, List<Tuple<int, int, string>>> GetAndClearKDFormula(Context ctx, FpSpread mKDSCtrl, EKDReport report, bool isAllowCal, out Dictionary<int, List<Tuple<int, int, object>>> dctExcelFormulaValue)
        {
            //Dictionary<sheetindex,List<Tuple<row,col,kdFormula>>>
            Dictionary<int, List<Tuple<int, int, string>>> result = new Dictionary<int, List<Tuple<int, int, string>>>();

            // 当状态为禁用/警告状态（存在错误）的页签，需要暂存其它公式运算结果
            Dictionary<int, List<Tuple<int, int, object>>> dctExcelValue = new Dictionary<int, List<Tuple<int, int, object>>>();

            KDSFunctionFactory calFuncs = KDSFunctionFactory.Instance(ctx);
            // The factory's function names are sorted. The listed spread function names are then
            // removed so those formulas stay in the spread. Except compares names by exact case,
            // so only a name spelled exactly like an entry is removed.
            List<string> lstProvidedFuncs = calFuncs.Functions.Keys.OrderBy(k => k).ToList();

            //需要保留的excel函数
            List<string> lstExcelFuns = new List<string>() { "Sum", "Min", "Max", "Average", "Count", "Date", "Now" };
            List<string> lstExcelOp = new List<string>() { "+", "-", "*", "/" };
            lstProvidedFuncs = lstProvidedFuncs.Except(lstExcelFuns).ToList();

            int iTempSheetIndex = 0;
            foreach (SheetView sheetView in mKDSCtrl.Sheets)
            {
                // The report sheet is matched to the spread sheet by name, and its FIsLocked flag
                // decides whether values are saved.
                var sheet = report.Sheets.Find(e => e.FName == sheetView.SheetName); // 固定页签
                // Sheets with no non-empty rows or columns are not scanned, but they still advance
                // the sheet counter, so the keys stay equal to sheet positions.
                if (sheetView.NonEmptyRowCount > 0 && sheetView.NonEmptyColumnCount > 0)
                {
                    sheetView.AutoCalculation = false;
                    for (int iRow = 0; iRow < sheetView.NonEmptyRowCount; iRow++)
                    {
                        for (int iCol = 0; iCol < sheetView.NonEmptyColumnCount; iCol++)
                        {
                            string strFormula = sheetView.GetFormula(iRow, iCol);
                            if (!string.IsNullOrWhiteSpace(strFormula))
                            {
                                #region 暂存第一遍的运算结果
                                // Values are saved only on locked sheets, only when the report
                                // type allows calculation, and only when IsLockedSheetCanRecal
                                // returns false.
                                if (sheet.FIsLocked)
                                {
                                    if (isAllowCal && !CommonHelper.IsLockedSheetCanRecal(ctx))
                                    {
                                        // A formula's value is saved when it contains a spread
                                        // function call, or when at least one platform function
                                        // name is absent from it and it contains +, -, * or /. For
                                        // example, "Sum(A1:A3)" matches the first test, and "A1*2"
                                        // matches the second.
                                        if (lstExcelFuns.Any(k =>
                                                         strFormula.IndexOf($"{k}(", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                                     (lstProvidedFuncs.Any(k =>
                                                         strFormula.IndexOf($"{k}(", StringComparison.OrdinalIgnoreCase) < 0) &&
                                                     lstExcelOp.Any(k => strFormula.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)))
                                        {
                                            // The value is the cell's current value before any
                                            // recalculation, so it still reflects the last
                                            // calculation.
                                            var vFormulaValue = sheetView.GetValue(iRow, iCol);

                                            if (!dctExcelValue.ContainsKey(iTempSheetIndex))
                                            {
                                                dctExcelValue.Add(iTempSheetIndex, new List<Tuple<int, int, object>> { new Tuple<int, int, object>(iRow, iCol, vFormulaValue) });
                                            }
                                            else
                                            {
                                                dctExcelValue[iTempSheetIndex].Add(new Tuple<int, int, object>(iRow, iCol, vFormulaValue));
                                            }
                                        }
                                    }
                                }
                                #endregion
                                // A formula is moved out when it contains any platform function
                                // name followed by "(", with case ignored. The whole text is
                                // taken, so "ACCT(x)+Sum(A1)" is moved in full, while "Sum(A1)"
                                // alone stays in the cell.
                                if ((lstProvidedFuncs.Any(k => strFormula.IndexOf($"{k}(", StringComparison.OrdinalIgnoreCase) >= 0)))
                                {
                                    if (!result.ContainsKey(iTempSheetIndex))
                                    {
                                        result.Add(iTempSheetIndex, new List<Tuple<int, int, string>>()
                                        {
                                            new Tuple<int, int, string>(iRow,iCol,strFormula)
                                        });
                                    }
                                    else
                                    {
                                        result[iTempSheetIndex].Add(new Tuple<int, int, string>(iRow, iCol, strFormula));
                                    }

                                    // The cell is left without a formula until the caller writes
                                    // the recorded text back.
                                    sheetView.SetFormula(iRow, iCol, string.Empty);

                                }

                            }
                        }
                    }
                }
                iTempSheetIndex++;
            }
            dctExcelFormulaValue = dctExcelValue;
            return result;
        }

        /// <summary>
        /// Single-sheet recalculation is delegated to RecalReportFormulaService with the report and
        /// the sheet index.
        /// </summary>
        public EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            var recalService = new RecalReportFormulaService();
            return recalService.RecalculateSheetFormula(ctx, kdsContext, report, sheetIndex);
        }

        /// <summary>
        /// Adapter with the Action signature expected by RecalculateReportWithOrder. It forwards to
        /// a new RecalReportFormulaService.
        /// </summary>
        private void RecalculateSheetDataModelFormula(Context ctx, KDSCalContext caContext, ReportProperty rptProperty, EKDReport report, EKDSheet ekdSheet, DefaultSheetDataModel model)
        {
            var recalService = new RecalReportFormulaService();
            recalService.RecalculateSheetDataModelFormula(ctx, caContext, rptProperty, report, ekdSheet, model);
        }
        #endregion

        #region 重算报表--并发处理

        #region 公共处理
        /// <summary>
        /// Compute-task entry point used by Execute. It unpacks the CalcReportTask fields and runs
        /// the single-sheet formula calculation.
        /// </summary>
        public EKDSheet RecalculateSheet(CalcReportTask task)
        {
            //1、数据环境
            var recalService = new RecalReportFormulaService();
            return recalService.CalculateSingleSheetFormula(task.Ctx, task.KDSCtx, task.Report, task.SheetIndex);
        }
        #endregion

        #region 批量任务处理
        /// <summary>
        /// One task is submitted per sheet list position. The map goes from task id to that
        /// position as a string, and a repeated task id would make Add throw.
        /// </summary>
        public Dictionary<string, string> AddRecalculateReportComputeTask(Context ctx,
            KDSContext kdsContext, EKDReport report)
        {
            var dctComputeTaskId_SheetIndex = new Dictionary<string, string>();

            string sTaskId = string.Empty;

            for (int i = 0; i < report.Sheets.Count; i++)
            {
                sTaskId = AddRecalculateSheetComputeTask(ctx, kdsContext, report, i);
                dctComputeTaskId_SheetIndex.Add(sTaskId, i.ToString());
            }

            return dctComputeTaskId_SheetIndex;
        }

        /// <summary>
        /// The context, KDS context, report and sheet index travel inside the task parameter.
        /// Execute reads them back from there.
        /// </summary>
        public string AddRecalculateSheetComputeTask(Context ctx,
            KDSContext kdsContext,
            EKDReport report,
            int sheetIndex)
        {
            CalcReportTask taskParam = new CalcReportTask();
            taskParam.Ctx = ctx;
            taskParam.KDSCtx = kdsContext;
            taskParam.Report = report;
            taskParam.SheetIndex = sheetIndex;

            return AddComputeTask(ctx, taskParam);
        }


        /// <summary>
        /// Only tasks in Finished status are read. Every other status continues the loop, and a
        /// finished task is included only if its result property holds an EKDSheet. With three ids
        /// where one is still running, at most two sheets come back.
        /// </summary>
        public Dictionary<string, EKDSheet> GetRecalculateSheetByComputeIds(Context ctx,
            KDSContext kdsContext,
            List<string> sComputeTaskIds)
        {
            var dctResult = new Dictionary<string, EKDSheet>();

            IComputeService compServie = ServiceFactory.GetService<IComputeService>(ctx);
            var computeTasks = compServie.GetTaskWithResult(ctx, sComputeTaskIds.ToArray());

            EKDSheet ekdSheet = null;
            for (int i = 0; i < computeTasks.Length; i++)
            {
                switch (computeTasks[i].Status)
                {
                    // 已提交
                    case ComputeStatus.Submitted:
                        continue;

                    // 运行中
                    case ComputeStatus.Running:
                        continue;

                    // 已完成
                    case ComputeStatus.Finished:
                        break;

                    // 未知
                    case ComputeStatus.Unknow:
                        continue;

                    // 错误
                    case ComputeStatus.Error:
                        continue;
                    // 已取消
                    case ComputeStatus.Cancel:
                        continue;
                    default:
                        continue;
                }

                if (computeTasks[i].Properties.Keys.Contains(sResultKey))
                {
                    ekdSheet = computeTasks[i].Properties[sResultKey] as EKDSheet;
                    if (ekdSheet != null)
                    {
                        // A compute id that appears more than once keeps the last sheet read.
                        if (dctResult.ContainsKey(computeTasks[i].ComputeId))
                            dctResult.Remove(computeTasks[i].ComputeId);

                        dctResult.Add(computeTasks[i].ComputeId, ekdSheet);
                    }
                }
            }

            return dctResult;
        }
        #endregion 批量任务处理

        #region EKDReport 批量重算
        public EKDSheet RecalculateSheetItem(Context ctx,
            KDSContext kdsContext,
            EKDReport report,
            DataTable dtItemData,
            int sheetIndex)
        {
            return RecalculateSheetItemInner(ctx, kdsContext, report, dtItemData, sheetIndex);
        }

        /// <summary>
        /// Adapter whose argument order, with the sheet index before the item table, matches the
        /// Func that RecalculateReportItemWithOrder expects.
        /// </summary>
        EKDSheet RecalculateSheetItemFunc(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex, DataTable dtItemData)
        {
            return RecalculateSheetItemInner(ctx, kdsContext, report, dtItemData, sheetIndex);
        }

        /// <summary>
        /// Item recalculation of one sheet is delegated to a new RecalReportItemFormulaService.
        /// </summary>
        EKDSheet RecalculateSheetItemInner(Context ctx, KDSContext kdsContext, EKDReport report, DataTable dtItemData, int sheetIndex)
        {
            var recalService = new RecalReportItemFormulaService();
            return recalService.RecalculateSheetItemFormula(ctx, kdsContext, report, dtItemData, sheetIndex);
        }
        #endregion

        #region 任务处理
        /// <summary>
        /// Builds and submits a low-priority compute task that names this class as its executor.
        /// The task parameter is stored under sCalcParamKey, and the id is read from the task after
        /// SubmitTask.
        /// </summary>
        private string AddComputeTask(Context ctx, CalcReportTask taskParam)
        {
            string sTaskId = string.Empty;

            if (string.IsNullOrWhiteSpace(sTaskId))
            {
                IComputeService compServie = ServiceFactory.GetService<IComputeService>(ctx);

                ComputeTask task = new ComputeTask();
                task.BOSContext = ctx;
                task.OriginatorId = ctx.UserId;
                task.ExecutorType = typeof(KDSCaculateService);
                // The title uses the report name and a 1-based sheet number, so SheetIndex 0 shows
                // as 1.
                task.Title = String.Format(ResManager.LoadKDString("报表系统：计算报表{0}的第{1}页签",
                    "002407030020658",
                    SubSystemType.KDS), taskParam.Report.FName, (taskParam.SheetIndex + 1).ToString());

                Dictionary<string, object> dctParam = new Dictionary<string, object>();
                dctParam.Add(sCalcParamKey, taskParam);
                task.Properties = dctParam;

                task.Status = ComputeStatus.Submitted;

                task.Priority = ComputePriority.Low;

                // The properties are serialized before submission, so the stored task carries the
                // CalcReportTask parameter.
                task.SerializeProperties(false);
                compServie.SubmitTask(ctx, task);
                sTaskId = task.ComputeId;
            }

            return sTaskId;
        }

        /// <summary>
        /// Reads the parameter, recalculates the sheet, adds the sheet under sResultKey and saves
        /// the task through the compute service, using the context carried in the parameter. Add
        /// throws if the task already holds a result entry.
        /// </summary>
        public void Execute(ComputeContext ctx)
        {
            CalcReportTask param = ctx.Task.Properties[sCalcParamKey] as CalcReportTask;
            EKDSheet item = this.RecalculateSheet(param);

            IComputeService service = ServiceFactory.GetService<IComputeService>(param.Ctx);
            ComputeTask task = ctx.Task;
            task.Properties.Add(sResultKey, item);
            service.UpdateTask(param.Ctx, task, false);
        }
        #endregion

        #endregion

        #endregion


        /// <summary>
        /// Permission check for an accounting book, delegated to KDSCalSvcCommonFunction.
        /// </summary>
        public bool HasAcctBookPermission(Context ctx, long acctBookId)
        {
            return KDSCalSvcCommonFunction.HasAcctBookPermission(ctx, acctBookId);
        }

        #region spread报表及公式重算
        /// <summary>
        /// Spread recalculation for a whole report from its JSON data, delegated to a new
        /// RecalSpreadFormulaService.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateSpreadReport(Context ctx, KDSContext kdsContext, EKDReport ekdReport, JSONObject rptJsonData)
        {
            var spreadRecalService = new RecalSpreadFormulaService();
            return spreadRecalService.RecalculateReport(ctx, kdsContext, ekdReport, rptJsonData);
        }

        /// <summary>
        /// Same delegation, with a ReportProperty instead of the report entity.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateSpreadReport(Context ctx, KDSContext kdsContext, ReportProperty reportProperty, JSONObject rptJsonData)
        {
            var spreadRecalService = new RecalSpreadFormulaService();
            return spreadRecalService.RecalculateReport(ctx, kdsContext, reportProperty, rptJsonData);
        }

        /// <summary>
        /// Recalculates a single spread sheet from its JSON data through RecalSpreadFormulaService.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateSpreadSheet(Context ctx, KDSContext kdsContext, ReportProperty reportProperty, JSONObject rptJsonData)
        {
            var spreadRecalService = new RecalSpreadFormulaService();
            return spreadRecalService.RecalculateSheet(ctx, kdsContext, reportProperty, rptJsonData);
        }

        /// <summary>
        /// Evaluates a list of formula texts against the report property through
        /// RecalSpreadFormulaService and returns its nested dictionaries unchanged.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateFormula(Context ctx, KDSContext kdsContext, ReportProperty reportProperty, List<string> lstFormula)
        {
            var spreadRecalService = new RecalSpreadFormulaService();
            return spreadRecalService.RecalculateFormula(ctx, kdsContext, reportProperty, lstFormula);
        }
        #endregion

    }
}
