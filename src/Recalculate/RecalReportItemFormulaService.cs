/*
 * Recalculates one report sheet whose cells carry item formulas in their cell tags.
 * RecalculateSheetItemFormula builds an FpSpread from the report. CalculateSingleSheetItem
 * registers the custom functions and fills the thread slots, then CalculateItemFormula walks the
 * non-empty cells. In that walk, Item, GZDGItem, DItem, SDItem and SFItem tags are parsed into
 * argument arrays and evaluated straight into the cell, while cells whose spread formula must wait
 * are queued by IsKDCellFormulaNeedRecal. If any cell was queued, CalculateNeedRelcalWithItem
 * strips all formulas, puts back only the queued ones, pre-computes cached function data and
 * recalculates the spread. The resulting data model is stored back on the sheet, and the outcome
 * is attached to the returned sheet.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Group.App;
using Kingdee.BOS.Datas;
using Kingdee.BOS.KDSReportCommon.BusinessClass;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.ServiceArgs;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.ExpressionsService;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.MemoryDB;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.JSON;
using Kingdee.BOS.App.LogService;
using Kingdee.BOS.Core.Log;

using static Kingdee.BOS.App.KDSCaculateService.KDSCalSvcCommonFunction;
using Kingdee.BOS.App.KDSCaculateService;
using System.Diagnostics;
using Kingdee.BOS.KDSReportCommon;
using System.Runtime.InteropServices;

namespace Kingdee.BOS.App.KDSCaculateService.Recalculate
{
    /// <summary>
    /// 报表项目类型公式重算服务
    /// </summary>
    public class RecalReportItemFormulaService : BaseRecalFormulaService
    {
        /// <summary>
        /// 计算指定表页项目函数(Item,Item_GZDG)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        /// <param name="dtItemData"></param>
        /// <param name="sheetIndex"></param>
        /// <returns></returns>
        public EKDSheet RecalculateSheetItemFormula(Context ctx, KDSContext kdsContext, EKDReport report, DataTable dtItemData, int sheetIndex)
        {
            // The sheet object is returned on every path, with success or failure carried in its
            // SheetRecalulateResult rather than thrown to the caller.
            EKDSheet ekdSheet = report[sheetIndex];
            EKDSheetRecalulateResult rectlResult = new EKDSheetRecalulateResult();
            // Whether this report type honours sheet locks; a locked sheet is skipped only when
            // this is true and the context does not allow recalculating locked sheets.
            bool sheetLockStatue = Kingdee.BOS.KDSReportCommon.CommonHelper.SheetLockStatu(report.FRptType);

            if (ekdSheet.FIsLocked)
            {
                if (sheetLockStatue && !CommonHelper.IsLockedSheetCanRecal(ctx))
                {
                    rectlResult.Scucess = false;
                    rectlResult.ResultMessage = ResManager.LoadKDString("锁定的表页不执行重算。如需重算，请在表页右键菜单点解锁表页，或在报表参数设置勾选锁定的报表表页允许重算。", "002407000009127", SubSystemType.FI);
                    ekdSheet.SheetRecalulateResult = rectlResult;

                    // Early return leaves the sheet's cells untouched; only the result message is
                    // set.
                    return ekdSheet;
                }
            }
            try
            {
                // Cells are evaluated on a spread built from the report by TurnToSpread; the
                // spread is disposed when this block ends.
                using (FpSpread mKDSCtrl = report.TurnToSpread())
                {
                    // Collects cells whose spread formulas must be evaluated after all item values
                    // are written; filled during CalculateSingleSheetItem.
                    List<CellFormula> lstNeedRecalCell = new List<CellFormula>();
                    SheetView sheetView = mKDSCtrl.Sheets[sheetIndex];//表页
                    //计算当前表的项目公式
                    CalculateSingleSheetItem(ctx, kdsContext, report, sheetView, sheetIndex, dtItemData, lstNeedRecalCell);

                    // The second pass runs only when at least one cell was queued; otherwise the
                    // values written during the item pass are final.
                    if (lstNeedRecalCell.Count > 0)
                    {
                        report.Sheets[sheetIndex] = ekdSheet;
                        var repsaveSvc = ServiceFactory.GetService<IKDSReportUpdateService>(ctx);
                        // NeedSaveManualAdjust is forced to false in the shared custom parameters
                        // whether or not the key already exists, since Add would throw on a
                        // duplicate key.
                        if (kdsContext.CustomParams.ContainsKey("NeedSaveManualAdjust"))
                            kdsContext.CustomParams["NeedSaveManualAdjust"] = false;
                        else
                            kdsContext.CustomParams.Add("NeedSaveManualAdjust", false);
                        CalculateNeedRelcalWithItem(ctx, kdsContext, report, mKDSCtrl, ekdSheet, sheetView, lstNeedRecalCell);
                    }
                    //冻结行列
                    int col = sheetView.FrozenColumnCount, row = sheetView.FrozenRowCount;

                    //修改项目公式重算后复制数据格式丢失
                    DefaultSheetDataModel dataModel = sheetView.Models.Data as DefaultSheetDataModel;
                    // The spread's data model, holding the values written in both passes, is
                    // wrapped and set as the sheet's model so the report keeps them.
                    KDDefaultSheetDataModel kdDataModel = new KDDefaultSheetDataModel(dataModel);
                    ekdSheet.SetDefaultDataModel(kdDataModel);
                    //重算之后，报表冻结行列发生了变化，冻结效果消失问题          
                    ekdSheet.WorkBook.GetSheet(0).FrozenColumnCount = col;
                    // Frozen counts read from the spread are written to sheet 0 of the sheet's
                    // workbook after the model has been replaced.
                    ekdSheet.WorkBook.GetSheet(0).FrozenRowCount = row;
                    // When the report has references (checked with false), the cached entry keyed
                    // by sheet ID and report modify date is freed from the call context.
                    if (report.IsExistsREF(false))
                    {
                        string cachekey = GetCacheKey(ctx, $"{ekdSheet.FSheetID}_{report.FModifyDate}", "GetDefaultSheetDataModel");
                        CallContext.FreeNamedDataSlot(cachekey);
                    }
                }
                //重算成功
                rectlResult.Scucess = true;
                rectlResult.ResultMessage = ResManager.LoadKDString("重算成功", "002407030020657", SubSystemType.FI);
            }
            catch (KDException kdExp)
            {
                // Business exceptions report only their message and are not logged.
                rectlResult.Scucess = false;
                rectlResult.ResultMessage = kdExp.Message;
            }
            catch (Exception exp)
            {
                // Any other exception appends its stack trace to the message and is also written
                // to the log under the operation name RecalculateSheetItemFormula.
                rectlResult.Scucess = false;
                rectlResult.ResultMessage = exp.Message;
                rectlResult.ResultMessage += (string.Format("StackTrace:{0}", exp.StackTrace));
                Log log = new Log();
                LogObject logObj = new LogObject();
                logObj.OperateName = "RecalculateSheetItemFormula";
                logObj.Description = string.Format("StackTrace:{0}||Message:{1}", exp.StackTrace, exp.Message);
                log.WriteLog(ctx, logObj);
            }
            // Reached after success or either failure; the lock check is the only path that
            // returns earlier.
            ekdSheet.SheetRecalulateResult = rectlResult;
            return ekdSheet;
        }

        /// <summary>
        /// 计算当前表的项目公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        /// <param name="sheetView"></param>
        /// <param name="sheetIndex"></param>
        /// <param name="dtItemData"></param>
        /// <param name="lstNeedRecalCell"></param>
        private void CalculateSingleSheetItem(Context ctx, KDSContext kdsContext, EKDReport report, SheetView sheetView,
            int sheetIndex, DataTable dtItemData, List<CellFormula> lstNeedRecalCell)
        {
            // Defaults to true. Only work papers and summary reports can override it, from fill
            // info stored in the sheet's tag dictionary. The flag is later appended as an extra
            // argument to GZDGItem, SFItem and SDItem calls.
            bool bHasFillAdjust = true;
            if (report.FRptType == KDSEnums.enuReportType.EnumWorkPaper)//工作底稿传参时计算
            {
                object objFill = null;
                // A missing tag, a tag that is not a dictionary, or a stored value of the wrong
                // type all leave the default of true.
                Dictionary<string, object> tagData = report.WorkBook.GetSheet(sheetIndex).SheetTag as Dictionary<string, object>;
                if (tagData != null && tagData.TryGetValue("WokingPaperSampleFillInfo", out objFill))
                {
                    WokingPaperSampleFillInfo fillInfo = objFill as WokingPaperSampleFillInfo;
                    if (fillInfo != null)
                        bHasFillAdjust = fillInfo.HasFillAdjust;
                }
            }
            else if (report.FRptType == KDSEnums.enuReportType.EnumSummaryReport)//综合报表传参时计算
            {
                object objFill = null;
                Dictionary<string, object> tagData = report.WorkBook.GetSheet(sheetIndex).SheetTag as Dictionary<string, object>;
                if (tagData != null && tagData.TryGetValue("SummarySampleFillInfo", out objFill))
                {
                    SummarySampleFillInfo fillInfo = objFill as SummarySampleFillInfo;
                    if (fillInfo != null)
                        bHasFillAdjust = fillInfo.HasFillAdjust;
                }
            }


            // Custom functions are registered on the sheet view so that formulas calling them can
            // be evaluated by the spread.
            KDSFunctionFactory customFuncs = KDSFunctionFactory.Instance(ctx);
            //注册自定义函数
            foreach (KeyValuePair<string, IFunctionInfo> fnc in customFuncs.Functions)
            {
                sheetView.AddCustomFunction(fnc.Value as KDBaseFunctionInfo);
            }
            //设置线程槽数值
            KDSCalSvcCommonFunction.SetSlotData(ctx, kdsContext, report);
            KdsCalcCacheMananger.SetNamedSlotData("Year", report.FYear);
            KdsCalcCacheMananger.SetNamedSlotData("Period", report.FPeriod);
            var mKDSWorkBook = report.WorkBook;
            var mKDWoKSheet = mKDSWorkBook.GetSheet(sheetIndex);
            // The workbook sheet at the same index supplies the cycle setting used to mark date
            // reports.
            CalculateItemFormula(ctx, mKDWoKSheet, sheetView, customFuncs, dtItemData,
                bHasFillAdjust, lstNeedRecalCell, report.FRptType);
        }

        /// <summary>
        /// 计算项目公式Item Function
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdSheet"></param>
        /// <param name="sheetView"></param>
        /// <param name="customFuncs"></param>
        /// <param name="dtItemData"></param>
        /// <param name="bHasFillAdjust"></param>
        /// <param name="lstNeedRecalCell"></param>
        /// <param name="enuReportType"></param>
        private void CalculateItemFormula(Context ctx, KDSheet kdSheet, SheetView sheetView, KDSFunctionFactory customFuncs
            , DataTable dtItemData, bool bHasFillAdjust, List<CellFormula> lstNeedRecalCell, KDSEnums.enuReportType enuReportType)
        {
            //逐一计算单元格
            IFunctionInfo kdsFunction = null;
            #region 处理项目取数函数时 获取到的值存在问题
            // Built only when the memory database is enabled and null otherwise; the finally block
            // disposes it even if evaluation throws.
            MemoryTable itemMemDt = null;
            try
            {
                DataView dvSrc = dtItemData.AsDataView();
                dvSrc.RowFilter = $"";
                if (CommonHelper.IsUseMemoryDB(ctx))
                {
                    itemMemDt = new MemoryTable(dtItemData);
                }

                #endregion
                //按照行列，计算单元格公式
                for (int i = 0; i < sheetView.NonEmptyRowCount; i++)
                {
                    for (int j = 0; j < sheetView.NonEmptyColumnCount; j++)
                    {
                        // Scans rows 0..NonEmptyRowCount-1 by columns 0..NonEmptyColumnCount-1.
                        // Each cell pairs its spread formula with its tag text, which holds the
                        // item formula; a null tag gives an empty string.
                        var nCell = new CellFormula()
                        {
                            Row = i,
                            Col = j,
                            Formula = sheetView.GetFormula(i, j),
                            ItemFormula = Convert.ToString(sheetView.GetTag(i, j))
                        };

                        //带公式单元格
                        if (!string.IsNullOrWhiteSpace(nCell.ItemFormula))
                        {
                            //指标单元格
                            if (nCell.ItemFormula.StartsWith("Item(") ||
                                nCell.ItemFormula.StartsWith("GZDGItem(") ||
                                nCell.ItemFormula.StartsWith("DItem(") ||
                                nCell.ItemFormula.StartsWith("SDItem(") ||
                                nCell.ItemFormula.StartsWith("SFItem(")
                                )
                            {
                                // The function name is the text before the first parenthesis, e.g.
                                // "GZDGItem(A,B)" gives "GZDGItem".
                                var strItemFuncName = nCell.ItemFormula.Substring(0, nCell.ItemFormula.IndexOf('('));
                                //定制报表多值化公式，定制GZDG...
                                KDItemFormulaFunction itemFormulaFunction = GetItemFormulaFunction(strItemFuncName, enuReportType);
                                // Every evaluator gets the full item data table and the optional
                                // memory table, and is flagged as a date report when the sheet's
                                // cycle is DateReport.
                                itemFormulaFunction.IsDateRptItem = kdSheet.FCycleID == KDSEnums.enuCycle.DateReport;
                                itemFormulaFunction.ItemSourceData = dtItemData;
                                itemFormulaFunction.ItemMemoryData = itemMemDt;
                                object[] objFunctionArgs = null;
                                if (nCell.ItemFormula.StartsWith("Item(") ||
                                    nCell.ItemFormula.StartsWith("GZDGItem(") ||
                                    nCell.ItemFormula.StartsWith("SFItem("))
                                {
                                    // Plain argument list: the name and all parentheses are
                                    // removed and the rest is split on commas, so
                                    // "Item(YER,*,QM,A,B)" yields YER, *, QM, A and B as strings.
                                    objFunctionArgs = nCell.ItemFormula.Replace(strItemFuncName, "").Replace("(", "").Replace(")", "").Split(',');
                                }
                                else if (nCell.ItemFormula.StartsWith("DItem("))
                                {
                                    // DItem carries a JSON object after the first '$'; its five
                                    // named fields become the arguments in fixed order. A tag
                                    // without '$' throws here, and the outer catch reports it.
                                    var json = StringUtils.ToJSONObject(nCell.ItemFormula.Split('$')[1]);
                                    objFunctionArgs = new object[] { json["ItemNumber"],
                                        json["Year"],
                                        json["Period"],
                                        json["ItemDataTypeNumber"],
                                        json["DimensionKey"]};
                                }
                                else if (nCell.ItemFormula.StartsWith("SDItem("))
                                {
                                    var strfy = nCell.ItemFormula.Split('$');
                                    // SDItem mixes both forms: the comma list before '$' gives the
                                    // arguments, and its last slot is replaced by DimensionKey
                                    // from the JSON. E.g. "SDItem(A,B,x)" gives A, B, x, and x
                                    // then becomes the key.
                                    objFunctionArgs = strfy[0].Replace(strItemFuncName, "").Replace("(", "").Replace(")", "").Split(',');
                                    var json = StringUtils.ToJSONObject(strfy[1]);

                                    objFunctionArgs[objFunctionArgs.Length - 1] = json["DimensionKey"];
                                }
                                else
                                {
                                    throw new KDException("", string.Format(ResManager.LoadKDString("项目公式：{0}，不支持。", "002407000005171", SubSystemType.FI), nCell.ItemFormula));
                                }
                                // A cell queued for the second pass is not evaluated here, so no
                                // item value is written for it in this pass.
                                if (IsNeedRelcalWithItem(nCell, itemFormulaFunction, objFunctionArgs, customFuncs, kdsFunction, lstNeedRecalCell)) { continue; }
                                if (nCell.ItemFormula.StartsWith("Item("))
                                {

                                    sheetView.SetValue(nCell.Row, nCell.Col, itemFormulaFunction.Evaluate(objFunctionArgs));
                                    continue;
                                }
                                else if (nCell.ItemFormula.StartsWith("GZDGItem(") || nCell.ItemFormula.StartsWith("SFItem("))
                                {
                                    // GZDGItem and SFItem receive the fill-adjust flag as one
                                    // extra trailing string, "True" or "False"; e.g. three parsed
                                    // arguments become four.
                                    var funcArgs = new string[objFunctionArgs.Length + 1];
                                    objFunctionArgs.CopyTo(funcArgs, 0);
                                    funcArgs[objFunctionArgs.Length] = bHasFillAdjust.ToString();
                                    sheetView.SetValue(nCell.Row, nCell.Col, itemFormulaFunction.Evaluate(funcArgs));
                                    continue;
                                }
                                else if (nCell.ItemFormula.StartsWith("DItem("))
                                {
                                    sheetView.SetValue(nCell.Row, nCell.Col, itemFormulaFunction.Evaluate(objFunctionArgs));
                                    continue;
                                }
                                else if (nCell.ItemFormula.StartsWith("SDItem"))
                                {
                                    // SDItem gets the same trailing flag after its DimensionKey
                                    // argument.
                                    var funcArgs = new string[objFunctionArgs.Length + 1];
                                    objFunctionArgs.CopyTo(funcArgs, 0);
                                    funcArgs[objFunctionArgs.Length] = bHasFillAdjust.ToString();
                                    sheetView.SetValue(nCell.Row, nCell.Col, itemFormulaFunction.Evaluate(funcArgs));
                                    continue;
                                }
                                continue;
                            }
                        }
                        // Cells without a recognised item prefix only go through the queue check,
                        // so plain spread formulas can be scheduled for the second pass.
                        IsKDCellFormulaNeedRecal(nCell, customFuncs, kdsFunction, lstNeedRecalCell);
                    }
                }
            }
            finally
            {
                if (itemMemDt != null)
                    itemMemDt.Dispose();
            }

        }

        /// <summary>
        /// Maps a prefix to its evaluator. Only plain Item depends on the report type, choosing the
        /// summary or consolidated variant and the default otherwise. Any other name returns null,
        /// but the caller passes only the five prefixes it matched.
        /// </summary>
        private static KDItemFormulaFunction GetItemFormulaFunction(string strItemFuncName, KDSEnums.enuReportType enuReportType)
        {
            KDItemFormulaFunction itemFormulaFunction = null;
            switch (strItemFuncName)
            {
                case "Item":
                    switch (enuReportType)
                    {
                        case KDSEnums.enuReportType.EnumSummaryReport:
                            itemFormulaFunction = new SummaryItemFormulaFunction();
                            break;
                        case KDSEnums.enuReportType.EnumConsolidatedReportTable:
                            itemFormulaFunction = new ConsolidatedItemFormulaFunction();
                            break;
                        default:
                            itemFormulaFunction = new ItemFormulaFunction();
                            break;
                    }
                    break;
                case "GZDGItem":
                    itemFormulaFunction = new GZDGItemFormulaFunction();
                    break;
                case "DItem":
                    itemFormulaFunction = new DItemFormulaFunction();
                    break;
                case "SDItem":
                    itemFormulaFunction = new SDItemFormulaFunction();
                    break;
                case "SFItem":
                    itemFormulaFunction = new SFItemFormulaFunction(); break;
            }
            return itemFormulaFunction;
        }

        /// <summary>
        /// 判断指标单元格对应的内部公式是不是需要在计算后期重算
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="itemFormulaFunction"></param>
        /// <param name="objFunctionArgs"></param>
        /// <param name="customFuncs"></param>
        /// <param name="kdsFunction"></param>
        /// <param name="lstNeedRecalCell"></param>
        /// <returns></returns>
        private bool IsNeedRelcalWithItem(CellFormula cell, KDItemFormulaFunction itemFormulaFunction, object[] objFunctionArgs, KDSFunctionFactory customFuncs
            , IFunctionInfo kdsFunction, List<CellFormula> lstNeedRecalCell)
        {
            // The parsed evaluator and arguments play no part in the decision; it is the same
            // check applied to non-item cells.
            return IsKDCellFormulaNeedRecal(cell, customFuncs, kdsFunction, lstNeedRecalCell);
        }

        /// <summary>
        /// 判断单元格对应的内部公式是不是需要在计算后期重算
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="customFuncs"></param>
        /// <param name="kdsFunction"></param>
        /// <param name="lstNeedRecalCell"></param>
        /// <returns></returns>
        private bool IsKDCellFormulaNeedRecal(CellFormula cell, KDSFunctionFactory customFuncs, IFunctionInfo kdsFunction, List<CellFormula> lstNeedRecalCell)
        {
            //没有公式的直接跳过
            if (string.IsNullOrWhiteSpace(cell.Formula))
            {
                // No spread formula means nothing to recalculate, so an item cell is then
                // evaluated directly.
                return false;
            }

            //项目项目公式为空或者没有存在item公式
            if (string.IsNullOrWhiteSpace(cell.ItemFormula) || cell.ItemFormula.ToUpperInvariant().IndexOf("ITEM(") < 0)
            {
                // When the tag has no ITEM( call, any non-empty formula is always queued.
                lstNeedRecalCell.Add(cell);
                return true;
            }

            //取自定义函数，没有则跳过
            var formulaCaps = cell.Formula.ToUpperInvariant();
            // From here the tag contains ITEM(, which all five item prefixes satisfy once
            // uppercased.
            var pos = formulaCaps.IndexOf("(");
            if (pos < 0)
            {
                // A formula with no call at all, such as a plain cell reference, is queued.
                lstNeedRecalCell.Add(cell);
                return true;
            }

            // The leading function name, e.g. "GETITEMVALUE(A1)" gives "GETITEMVALUE", is looked
            // up by its uppercased text; a flagged function queues the cell.
            var funcName = formulaCaps.Substring(0, pos);
            if (customFuncs.Functions.TryGetValue(funcName, out kdsFunction) && kdsFunction.NeedRecalculateWithItem)
            {
                lstNeedRecalCell.Add(cell);
                return true;
            }

            //检查函数里面是否有自定义函数需要重算
            bool boHasKDFunction = false;
            // Otherwise any registered function name followed by '(' anywhere in the formula
            // decides, and the first one flagged NeedRecalculateWithItem queues the cell. Matching
            // is by substring, so a name that ends a longer name also matches.
            foreach (var keyValue in customFuncs.Functions)
            {
                if (formulaCaps.IndexOf($"{keyValue.Key.ToUpperInvariant()}(") >= 0)
                {
                    boHasKDFunction = true;
                    if (keyValue.Value.NeedRecalculateWithItem)
                    {
                        lstNeedRecalCell.Add(cell);
                        return true;
                    }
                }
            }

            // A formula calling no registered function is queued; false is returned only when the
            // registered functions found are all unflagged.
            if (!boHasKDFunction)
            {
                lstNeedRecalCell.Add(cell);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 最后计算需要重算此前公式的公式，如Item(YER,*,QM,权益变动表.年初余额,年初余额)*2;GetItemValue和Item不同时存在的公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="ekdReport"></param>
        /// <param name="mKDSCtrl"></param>
        /// <param name="ekdSheet"></param>
        /// <param name="sheetView"></param>
        /// <param name="lstNeedRecalCell"></param>
        private void CalculateNeedRelcalWithItem(Context ctx, KDSContext kdsContext, EKDReport ekdReport,
            FpSpread mKDSCtrl, EKDSheet ekdSheet, SheetView sheetView, List<CellFormula> lstNeedRecalCell)
        {
            // Formulas are reset on every sheet of the spread and automatic calculation is turned
            // off, so only the queued formulas rewritten below are present when RecalculateAll
            // runs.
            ClearKdsCtrlFormula(mKDSCtrl);
            sheetView.AutoCalculation = false;
            foreach (var cell in lstNeedRecalCell)
            {
                // Stored formulas may hold HTML entities, which are decoded before the formula is
                // put back.
                sheetView.SetFormula(cell.Row, cell.Col, TransSpecialCode(cell.Formula));
            }

            var mKDSWorkBook = ekdReport.WorkBook;
            //将上下文传到线程槽里面
            KDSCalContext context = new KDSCalContext();
            context.WorkBook = mKDSWorkBook;
            //注册自定义函数
            KDSFunctionFactory customFuncs = KDSFunctionFactory.Instance(ctx);
            foreach (KeyValuePair<string, IFunctionInfo> fnc in customFuncs.Functions)
            {
                // Custom functions are registered on the sheet view again before the queued
                // formulas are evaluated.
                sheetView.AddCustomFunction(fnc.Value as KDBaseFunctionInfo);
            }

            //给单元格引用用此数据模型（用泛型再处理一次）
            CallContext.SetData("SheetDataModelForReferenceExpression", ekdSheet.GetDefaultDataModel().DataModel);

            //计算引用表格的函数
            Dictionary<string, List<FunctionExpression>> cacheFuncExps = GetNeedCacheFunctionCategory(lstNeedRecalCell, customFuncs);
            // Calls to caching functions found in the queued formulas are grouped and computed up
            // front, and the results are placed on the context.
            context.CacheData = CalculateCategoryFunctionExpression(cacheFuncExps, customFuncs);
            context.ActivieSheetIndex = ekdSheet.FIndex;
            //设置线程槽数值
            KDSCalSvcCommonFunction.SetSlotData(ctx, kdsContext, ekdReport);
            //添加当前线程上下文环境
            KdsCalcCacheMananger.SetNamedSlotData("KDSCalContext", context);
            // Runs last, once the context holding the workbook, cache data and active sheet index
            // is in its named slot.
            sheetView.RecalculateAll();
        }
        private string TransSpecialCode(string str)
        {
            // &amp; is decoded last, so "&amp;gt;" becomes "&gt;" rather than ">"; "A1&gt;0"
            // becomes "A1>0".
            return str.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");
        }

        /// <summary>
        /// 获取需要缓存的函数信息
        /// </summary>
        /// <param name="lstNeedRecalCell"></param>
        /// <param name="funcFactory"></param>
        private Dictionary<string, List<FunctionExpression>> GetNeedCacheFunctionCategory(List<CellFormula> lstNeedRecalCell, KDSFunctionFactory funcFactory)
        {
            // Keys compare case-insensitively, so categories differing only in case share one
            // list.
            Dictionary<string, List<FunctionExpression>> resultFunc = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase);

            string formula = string.Empty;

            List<Tuple<int, int>> longFormulaCells = new List<Tuple<int, int>>();

            foreach (CellFormula cell in lstNeedRecalCell)
            {
                formula = cell.Formula;
                if (formula.IsNullOrEmptyOrWhiteSpace())
                    continue;

                if (formula.ToUpperInvariant().IndexOf("BGDATA(") > -1 || formula.ToUpperInvariant().IndexOf("FZDATA(") > -1)
                {
                    // Formulas calling BGDATA or FZDATA get "+0" appended before analysis; the
                    // cell's stored formula is unchanged because only the local string is
                    // modified.
                    formula += "+0";
                }
                bool bHasLongExpLen = false;

                // Fills resultFunc in place and reports whether any argument exceeded the length
                // limit.
                AnalyseAndCategoryFunction(resultFunc, formula, funcFactory, out bHasLongExpLen);

                if (bHasLongExpLen)
                    longFormulaCells.Add(new Tuple<int, int>(cell.Row, cell.Col));
            }

            // All over-long cells are gathered first, then reported in one exception. Each cell is
            // named as the ConvertFrom26 column text plus the 1-based row, joined by '、' with the
            // trailing separator trimmed.
            if (longFormulaCells.Count > 0)
            {
                StringBuilder sbCells = new StringBuilder();
                foreach (Tuple<int, int> item in longFormulaCells)
                {
                    sbCells.AppendFormat("{0}{1}、", Tools.ConvertFrom26(item.Item2), item.Item1 + 1);
                }
                throw new KDException("", string.Format(ResManager.LoadKDString("单元格 {0} 存在公式参数长度超过最大限制{1}。", "00215138000006083", SubSystemType.FI), sbCells.ToString().TrimEnd('、'), 4000));
            }

            return resultFunc;
        }

        #region 清楚缓存
        /// <summary>
        /// 清除公式缓存
        /// </summary>
        private static void ClearSheetViewFormula(SheetView sheet)
        {
            // An empty sheet is skipped, since its last row or column index would be -1 and the
            // range invalid.
            if (sheet.NonEmptyRowCount == 0 || sheet.NonEmptyColumnCount == 0)
            {
                return;
            }

            // Resets formulas over the whole used block, from cell (0,0) to the last non-empty row
            // and column.
            sheet.Cells[0, 0, sheet.NonEmptyRowCount - 1, sheet.NonEmptyColumnCount - 1].ResetFormula();
        }

        /// <summary>
        /// 清除整个Excel的公式
        /// </summary>
        private static void ClearKdsCtrlFormula(FpSpread mKDSCtrl)
        {
            // Every sheet of the spread is cleared, not only the one being recalculated.
            foreach (SheetView sheet in mKDSCtrl.Sheets)
            {
                ClearSheetViewFormula(sheet);
            }
        }

        #endregion

        #region 纪录指标单元格对应的计算公式
        /// <summary>
        /// Value type, so each list entry is a copy and changing a local cell does not change a
        /// queued one. Row and Col are zero-based spread indexes; Formula is the spread formula and
        /// ItemFormula is the cell's tag text.
        /// </summary>
        private struct CellFormula
        {

            public int Row { set; get; }

            public int Col { set; get; }

            public string Formula { set; get; }

            public string ItemFormula { set; get; }

        }
        #endregion
    }
}
