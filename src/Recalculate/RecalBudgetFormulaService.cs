/*
 * Recalculates budget formulas, either one formula at a time through KDSFunctionCalculateService,
 * or for a whole sheet by reusing the categorize-and-batch path of RecalReportFormulaService. For
 * a whole sheet it publishes the context, report property, KDSContext and finally the batch result
 * into named slots of KdsCalcCacheMananger.
 */
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.KDSCaculateService.Recalculate
{
    /// <summary>
    /// 预算公式重算服务
    /// </summary>
    public class RecalBudgetFormulaService
    {
        /// <summary>
        /// 重算单个单元格公式
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="reportProperty">报表属性</param>
        /// <param name="formulaStr">要重算的公式</param>
        public string RecalculateFormula(Context ctx, ReportProperty reportProperty, string formulaStr)
        {
            // 公式取数时需要 “报表属性” 中的业务日期
            KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", reportProperty);

            KDSFunctionCalculateService _functionCalService = new KDSFunctionCalculateService();
            // A new calculation service is created for each call, so nothing is cached between
            // single-formula recalculations.
            object result = _functionCalService.CalculateFunctionExpression(ctx, formulaStr);
            // The result is returned in its default string form.
            return result.ToString();
        }

        /// <summary>
        /// 重算整张工作表的公式
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="reportProperty">报表属性</param>
        /// <param name="dicCellFormula">key:行1列A，value公式实际值</param>
        /// <remarks>
        /// 性能加快的关键有两点
        ///     公式缓存收集：缓存收集的效率主要在于分析公式并将相应需要使用同一方法的公式参数添加到分类集合中。
        ///     单独分类计算：不需要每个公式都创建一次计算缓存，而是分类后集中创建计算缓存，以提升计算速度。
        /// </remarks>
        public Dictionary<string, object> RecalculateSheetFormula(Context ctx, ReportProperty reportProperty, Dictionary<string, string> dicCellFormula)
        {
            // 以公式"Data("0LVYQK3W=A8ZT"，"LJYE"，"1"，"1")"为例
            // Dictionary<函数名, List<函数表达式>> -[KdsDataFunctionInfo, List<FunctionExpression>]
            Dictionary<string, List<FunctionExpression>> categoryFunctions = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase);
            // 以公式"Data("0LVYQK3W=A8ZT"，"LJYE"，"1"，"1")"为例
            // Dictionary<函数名, {Dictionary<函数表达式，函数表达式缓存数值>>}}
            // [KdsDataFunctionInfo, {[Data("0LVYQK3W=A8ZT"，"LJYE"，"1"，"1"), 12.1]}]
            KDSFunctionFactory funcFactory = KDSFunctionFactory.Instance(ctx);

            // 1，分析函数并分类
            RecalReportFormulaService reportService = new RecalReportFormulaService();
            // Only the formulas are analysed; cell keys are ignored, so the result is keyed by
            // function name and cache key, not by cell.
            foreach (KeyValuePair<string, string> kv in dicCellFormula)
            {
                reportService.AnalyseAndCategoryFunction(categoryFunctions, kv.Value, funcFactory);
            }

            // 2，重算实现
            {
                KDSCalContext _kdsContext = new KDSCalContext();

                // These slots are filled before the batch evaluation so that function code running
                // inside BatchEvaluate can read them.
                KdsCalcCacheMananger.SetNamedSlotData("Context", ctx);
                KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", reportProperty);
                KDSContext ctxCacheMng = new KDSContext { SubSystemName = "BM" }; // 为了后面函数计算能取出计算上下文
                KdsCalcCacheMananger.SetNamedSlotData("KDSContext", ctxCacheMng);

                // Categories that need a data cache are evaluated once per function name, not once
                // per cell.
                Dictionary<string, object> dctFuncCache = reportService.CalculateCategoryFunctionExpression(categoryFunctions, funcFactory);
                _kdsContext.CacheData = dctFuncCache;
                // Set only after the batch completes, because its CacheData is the batch result;
                // RptPage reads this same slot when it is given index 0.
                KdsCalcCacheMananger.SetNamedSlotData("KDSCalContext", _kdsContext);  // 将函数计算缓存-公式计算结果，设置到当前的CallContext中
                // The returned dictionary is the same object stored in CacheData, so changes made
                // by the caller also change the cache.
                return dctFuncCache;
            }
        }


    }
}
