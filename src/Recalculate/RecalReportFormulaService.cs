/*
 * Recalculates the formulas of one report sheet. CalculateSingleSheetFormula sets the thread-slot
 * data for the report, builds a calculation context on the workbook and sheet index, turns the
 * report into a spreadsheet control, and hands that sheet's data model to
 * RecalculateSheetDataModelFormula. That method groups the functions whose data can be fetched in
 * a batch, converts their accounts, stores the batch results and the report property in named
 * slots, registers the factory's functions on the model and recalculates it. It then records
 * success or the error message on the sheet and saves the model back. Locked sheets are skipped at
 * both entry points when the report type and setting require it.
 */
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Resource;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;

using static Kingdee.BOS.App.KDSCaculateService.KDSCalSvcCommonFunction;

namespace Kingdee.BOS.App.KDSCaculateService.Recalculate
{
    /// <summary>
    /// 报表公式重算服务
    /// </summary>
    public class RecalReportFormulaService : BaseRecalFormulaService
    {
        /// <summary>
        /// 重算报表的一个表页
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        /// <param name="sheetIndex"></param>
        /// <returns></returns>
        public EKDSheet RecalculateSheetFormula(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            // A plain pass-through, so both public names give the same result.
            return CalculateSingleSheetFormula(ctx, kdsContext, report, sheetIndex);
        }

        /// <summary>
        /// 重算报表的一个表页（计算任务中执行，线程槽数据在本线程重新设置）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        /// <param name="sheetIndex"></param>
        /// <returns></returns>
        public EKDSheet CalculateSingleSheetFormula(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            EKDSheet ekdSheet = report[sheetIndex];
            // The lock check comes before any slot data is set, so a skipped sheet is returned
            // unchanged except for its recalculation result message.
            if (IsSkippedLockedSheet(ctx, report, ekdSheet))
            {
                return ekdSheet;
            }

            //设置线程槽数值
            SetSlotData(ctx, kdsContext, report);
            // The report property is read from the named slot after SetSlotData has run for this
            // report, and is then passed down to the account conversion.
            ReportProperty rptProperty = KdsCalcCacheMananger.GetNamedSlotData("ReportProperty") as ReportProperty;

            KDSCalContext calContext = new KDSCalContext();
            calContext.WorkBook = report.WorkBook;
            calContext.ActivieSheetIndex = sheetIndex;

            // The spreadsheet control is disposed at the end of this block. The results survive
            // because the data model is copied into the sheet through SetDefaultDataModel inside
            // the called method, before disposal.
            using (FpSpread mKDSCtrl = report.TurnToSpread())
            {
                DefaultSheetDataModel model = mKDSCtrl.Sheets[sheetIndex].Models.Data as DefaultSheetDataModel;
                // Automatic calculation is off, so formulas are evaluated only once, by
                // RecalculateAll, after the custom functions and the cached batch data are in
                // place.
                model.AutoCalculation = false;
                RecalculateSheetDataModelFormula(ctx, calContext, rptProperty, report, ekdSheet, model);
            }
            return ekdSheet;
        }

        /// <summary>
        /// 重算表页数据模型上的公式：分类需要缓存的函数，单位科目转换为核算维度科目，批量取数后计算公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="caContext"></param>
        /// <param name="rptProperty"></param>
        /// <param name="report"></param>
        /// <param name="ekdSheet"></param>
        /// <param name="model"></param>
        public void RecalculateSheetDataModelFormula(Context ctx, KDSCalContext caContext, ReportProperty rptProperty, EKDReport report, EKDSheet ekdSheet, DefaultSheetDataModel model)
        {
            // This method can be called without going through CalculateSingleSheetFormula, so the
            // lock check is repeated here.
            if (IsSkippedLockedSheet(ctx, report, ekdSheet))
            {
                return;
            }
            EKDSheetRecalulateResult rectlResult = new EKDSheetRecalulateResult();
            try
            {
                KDSFunctionFactory funcFactory = KDSFunctionFactory.Instance(ctx);
                Dictionary<string, List<FunctionExpression>> cacheFuncExps = GetNeedCacheFunctionCategory(model, funcFactory, ekdSheet.GetDefaultDataModel());
                ConvertReAcctToAcct(ctx, cacheFuncExps, rptProperty);

                // The batch results are cached before the formulas are evaluated, so the functions
                // read them from the context instead of fetching cell by cell.
                KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", rptProperty);
                caContext.CacheData = CalculateCategoryFunctionExpression(cacheFuncExps, funcFactory);
                KdsCalcCacheMananger.SetNamedSlotData("KDSCalContext", caContext);

                // Every function of the factory is added to the model, so formulas calling them
                // can resolve during RecalculateAll.
                foreach (KeyValuePair<string, IFunctionInfo> fnc in funcFactory.Functions)
                {
                    model.AddCustomFunction(fnc.Value as KDBaseFunctionInfo);
                }
                model.RecalculateAll();

                rectlResult.Scucess = true;
                rectlResult.ResultMessage = ResManager.LoadKDString("重算成功", "002407030020657", SubSystemType.FI);
            }
            catch (KDException kdExp)
            {
                rectlResult.Scucess = false;
                rectlResult.ResultMessage = kdExp.Message;
            }
            catch (Exception exp)
            {
                rectlResult.Scucess = false;
                rectlResult.ResultMessage = exp.Message;
                Log log = new Log();
                LogObject logObj = new LogObject();
                logObj.OperateName = "RecalculateSheetDataModelFormula";
                logObj.Description = string.Format("StackTrace:{0}||Message:{1}", exp.StackTrace, exp.Message);
                log.WriteLog(ctx, logObj);
            }
            // The result and the model are saved back whether recalculation succeeded or failed.
            ekdSheet.SheetRecalulateResult = rectlResult;
            ekdSheet.SetDefaultDataModel(new KDDefaultSheetDataModel(model));
            // The cached model of this sheet is freed, so REF from a later sheet reads the
            // recalculated values.
            if (report.IsExistsREF(false))
            {
                // The slot key is built from the sheet id, the report's modify date and the
                // GetDefaultSheetDataModel name.
                CallContext.FreeNamedDataSlot(GetCacheKey(ctx, $"{ekdSheet.FSheetID}_{report.FModifyDate}", "GetDefaultSheetDataModel"));
            }
        }

        /// <summary>
        /// A locked sheet is skipped, as for item formulas, when its report type honours locking
        /// and locked sheets may not be recalculated; the sheet then records why.
        /// </summary>
        private static bool IsSkippedLockedSheet(Context ctx, EKDReport report, EKDSheet ekdSheet)
        {
            if (ekdSheet.FIsLocked && Kingdee.BOS.KDSReportCommon.CommonHelper.SheetLockStatu(report.FRptType) && !CommonHelper.IsLockedSheetCanRecal(ctx))
            {
                // A new result object replaces any earlier one, so a previous message on the sheet
                // is discarded.
                ekdSheet.SheetRecalulateResult = new EKDSheetRecalulateResult();
                ekdSheet.SheetRecalulateResult.Scucess = false;
                ekdSheet.SheetRecalulateResult.ResultMessage = ResManager.LoadKDString("锁定的表页不执行重算。如需重算，请在表页右键菜单点解锁表页，或在报表参数设置勾选锁定的报表表页允许重算。", "002407000009127", SubSystemType.FI);
                return true;
            }
            return false;
        }
    }
}
