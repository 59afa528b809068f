/*
 * Recalculates report formulas by collecting, from each sheet's cell formulas or from a given
 * formula list, every call to a non-System function whose implementation sets NeedDataCache. The
 * calls are grouped by function name and each group is evaluated in one batch. The result maps
 * function name to cache key to value. The public entry points first store the login context,
 * KDSContext and the prepared ReportProperty in named slots of KdsCalcCacheMananger, and only then
 * evaluate. The whole-report path walks sheets in the configured order and merges each sheet's
 * result, so a later sheet overwrites equal keys.
 */
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.KDSReportEntity.OuterFunc.CustomFunc;
using Kingdee.BOS.Util;
using Kingdee.BOS.JSON;
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.KDSReportCommon;

namespace Kingdee.BOS.App.KDSCaculateService.Recalculate
{
    /// <summary>
    /// Holds no fields; apart from the dictionaries each call builds, the only state it touches is
    /// the named slots of KdsCalcCacheMananger.
    /// </summary>
    public class RecalSpreadFormulaService
    {
        /// <summary>
        /// 基于EKDReport的重算接口
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateReport(Context ctx, KDSContext kdsContext, EKDReport ekdReport, JSONObject rptJsonData)
        {
            // The overload this delegates to sets the other slots but not "EKDReport", so the
            // report is stored here before delegating.
            KdsCalcCacheMananger.SetNamedSlotData("EKDReport", ekdReport);
            ReportProperty reportProperty = ekdReport.GetReportProperty();
            return this.RecalculateReport(ctx, kdsContext, reportProperty, rptJsonData);
        }

        /// <summary>
        /// 重算整个报表, kdsContext为上下文环境变量,可以设置行号/列号等变量名称，可以在公式中直接获取。
        /// ctx 是登录环境上下文。
        /// reportProperty 是报表属性对象
        /// rptJsonData 是报表计算的JSON数据对象。
        /// 这种新的重算接口，将RecalculateReport（）不依赖EKDReport，方便重算服务移除,实现ekdreport的依赖。
        /// </summary>
        /// <param name="ctx">登录上下文环境变量</param>
        /// <param name="kdsContext">报表执行重算的上下文</param>
        /// <param name="reportProperty">报表属性对象</param>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, object>> RecalculateReport(Context ctx, KDSContext kdsContext, ReportProperty reportProperty, JSONObject rptJsonData)
        {
            Dictionary<string, Dictionary<string, object>> cacheData = new Dictionary<string, Dictionary<string, object>>();
            KdsCalcCacheMananger.SetNamedSlotData("Context", ctx);
            KdsCalcCacheMananger.SetNamedSlotData("KDSContext", kdsContext);

            // The parameter is replaced by the GenReportProperty result, and that object is the
            // one stored in the slot and whose RecalSheetOrder drives the loop below.
            reportProperty = CommonHelper.GenReportProperty(ctx, reportProperty);

            KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", reportProperty);

            // 首先依据配置的重算sheetname的执行顺序进行多次循环， 需要注意sheet的重复名称
            foreach (var sheetName in reportProperty.AcctParameter.RecalSheetOrder.Values)
            {
                var sheetsJsonData = (rptJsonData["sheets"] as JSONObject);
                JSONObject objSheet = null;
                // Names absent from "sheets" or mapped to null are skipped; a name listed twice in
                // the order is recalculated twice and merged again.
                if (sheetsJsonData.TryGetValue<JSONObject>(sheetName, null, ref objSheet) && objSheet != null)
                {
                    var sheetCacheData = RecalculateSheet(ctx, kdsContext, objSheet);
                    // The first non-empty sheet result is taken as-is. Example: sheet A gives
                    // {F:{k1:1}} and sheet B gives {F:{k1:2,k2:3}}, so the merge yields
                    // {F:{k1:2,k2:3}}.
                    if (cacheData.Count == 0)
                    {
                        cacheData = sheetCacheData;
                    }
                    else
                    {
                        foreach (var item in sheetCacheData)
                        {
                            foreach (var itemvalue in item.Value)
                            {
                                if (cacheData.ContainsKey(item.Key))
                                {
                                    // 替换原始区域的数据
                                    if (cacheData[item.Key].ContainsKey(itemvalue.Key))
                                    {
                                        cacheData[item.Key][itemvalue.Key] = itemvalue.Value;
                                    }
                                    else
                                    {
                                        cacheData[item.Key].Add(itemvalue.Key, itemvalue.Value);
                                    }
                                }
                                else
                                {
                                    // A function name seen for the first time gets a fresh inner
                                    // dictionary holding this value; the loop adds its other keys
                                    // on later passes.
                                    cacheData.Add(item.Key, new Dictionary<string, object>());
                                    cacheData[item.Key].Add(itemvalue.Key, itemvalue.Value);
                                }
                            }
                        }
                    }
                }
            }

            return cacheData;
        }

        /// <summary>
        /// 基于传递的JSON报表数据 重算某个sheet数据,这个方法用于解决sheet之间的依赖关系
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateSheet(Context ctx, KDSContext kdsContext, ReportProperty reportProperty, JSONObject sheetJsonData)
        {
            Dictionary<string, Dictionary<string, object>> cacheData = new Dictionary<string, Dictionary<string, object>>();
            // A null sheet returns an empty result before any slot is written.
            if (sheetJsonData == null)
            {
                return cacheData;
            }
            KDSFunctionFactory function = KDSFunctionFactory.Instance(ctx);
            KdsCalcCacheMananger.SetNamedSlotData("Context", ctx);
            KdsCalcCacheMananger.SetNamedSlotData("KDSContext", kdsContext);
            reportProperty = CommonHelper.GenReportProperty(ctx, reportProperty);
            KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", reportProperty);
            Dictionary<string, List<FunctionExpression>> funcCategory = GetNeedCacheFunctionCategory(ctx, function, sheetJsonData);
            if (funcCategory.Count > 0)
            {
                cacheData = CalculateCategoryFunctionExpression(funcCategory, function);
            }
            return cacheData;
        }

        /// <summary>
        /// 根据公式重新计算
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> RecalculateFormula(Context ctx, KDSContext kdsContext, ReportProperty reportProperty, List<string> lstFormula)
        {
            var cacheData = new Dictionary<string, Dictionary<string, object>>();
            // A null or empty list returns an empty result before any slot is written.
            if (lstFormula == null || lstFormula.Count == 0)
            {
                return cacheData;
            }
            KDSFunctionFactory function = KDSFunctionFactory.Instance(ctx);
            KdsCalcCacheMananger.SetNamedSlotData("Context", ctx);
            KdsCalcCacheMananger.SetNamedSlotData("KDSContext", kdsContext);
            reportProperty = CommonHelper.GenReportProperty(ctx, reportProperty);
            KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", reportProperty);
            // Function names are grouped case-insensitively, so "f" and "F" share one list.
            Dictionary<string, List<FunctionExpression>> funcCategory = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase);
            var dctFuncs = FunctionObjectCache.Instance.GetFunctionDatas(ctx);
            HashSet<string> hsCusFuncData = new HashSet<string>();
            // 只取非内置的
            foreach (var item in dctFuncs)
            {
                if (item.Value.GroupID != GroupEnum.System)
                {
                    hsCusFuncData.Add(item.Key);
                }
            }
            // Blank formulas and formulas with no custom function name in their text are never
            // parsed.
            foreach (string formul in lstFormula)
            {
                if (!string.IsNullOrWhiteSpace(formul) && IsContainCusFunction(formul, hsCusFuncData))
                {
                    AnalyseAndCategoryFunction(funcCategory, formul, function);
                }
            }

            if (funcCategory.Count > 0)
            {
                cacheData = CalculateCategoryFunctionExpression(funcCategory, function);
            }

            return cacheData;
        }
        /// <summary>
        /// Sets no slots, so it relies on RecalculateReport having stored Context, KDSContext and
        /// ReportProperty first.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> RecalculateSheet(Context ctx, KDSContext kdsContext, JSONObject sheetJsonData)
        {
            Dictionary<string, Dictionary<string, object>> cacheData = new Dictionary<string, Dictionary<string, object>>();
            KDSFunctionFactory function = KDSFunctionFactory.Instance(ctx);
            Dictionary<string, List<FunctionExpression>> funcCategory = GetNeedCacheFunctionCategory(ctx, function, sheetJsonData);
            if (funcCategory.Count > 0)
            {
                cacheData = CalculateCategoryFunctionExpression(funcCategory, function);
            }
            return cacheData;
        }

        private Dictionary<string, Dictionary<string, object>> CalculateCategoryFunctionExpression(Dictionary<string, List<FunctionExpression>> categoryFunctions, KDSFunctionFactory funcFactory)
        {
            // One entry per grouped function name. The group keys are already unique under the
            // same comparer, so the Add below cannot collide.
            Dictionary<string, Dictionary<string, object>> cacheData = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            // A single evaluator, backed by the factory's functions, serves every batch in this
            // call.
            ExpressionEvaluator visitor = new ExpressionEvaluator();
            visitor.FunctionProvider = funcFactory;
            foreach (string funcName in categoryFunctions.Keys)
            {
                IFunctionInfo iKdsService;
                if (funcFactory.Functions.TryGetValue(funcName, out iKdsService))
                {
                    // All expressions of one function go to its implementation together, which
                    // returns a value for each expression.
                    Dictionary<FunctionExpression, object> dctBatchCache = iKdsService.BatchEvaluate(categoryFunctions[funcName], visitor);
                    Dictionary<string, object> funcData = GenCacheDataFromBatchExpressionValue(visitor, iKdsService, dctBatchCache);
                    cacheData.Add(funcName, funcData);
                }
            }
            return cacheData;
        }

        private Dictionary<string, object> GenCacheDataFromBatchExpressionValue(ExpressionEvaluator visitor, IFunctionInfo iKdsService, Dictionary<FunctionExpression, object> dctBatchCache)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            string cacheKey = "";
            foreach (FunctionExpression func in dctBatchCache.Keys)
            {
                // Expressions that produce the same cache key keep only the value of the first one
                // enumerated; later duplicates are dropped.
                cacheKey = iKdsService.GenCacheKey(func);
                if (!data.ContainsKey(cacheKey))
                {
                    data.Add(cacheKey, dctBatchCache[func]);
                }
            }
            return data;
        }
        /// <summary>
        ///  统计每个sheet中公式所使用函数的分类统计
        /// </summary>
        private Dictionary<string, List<FunctionExpression>> GetNeedCacheFunctionCategory(Context ctx, KDSFunctionFactory funcFactory, JSONObject sheetJsonData)
        {
            // Filled only with custom functions that need data caching; it stays empty when the
            // sheet lacks size information.
            Dictionary<string, List<FunctionExpression>> funcCategory = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase);
            var dctFuncs = FunctionObjectCache.Instance.GetFunctionDatas(ctx);
            HashSet<string> hsCusFuncData = new HashSet<string>();
            // 只取非内置的
            foreach (var item in dctFuncs)
            {
                if (item.Value.GroupID != GroupEnum.System)
                {
                    hsCusFuncData.Add(item.Key);
                }
            }
            // A sheet without both "rowCount" and "columnCount" yields no functions.
            if (!sheetJsonData.ContainsKey("rowCount") || !sheetJsonData.ContainsKey("columnCount"))
            {
                return funcCategory;
            }

            int rowCount = Convert.ToInt32(sheetJsonData["rowCount"]);
            int colmnCount = Convert.ToInt32(sheetJsonData["columnCount"]);
            // Cells are read from data.dataTable, where rows and then columns are keyed by
            // zero-based index strings. Example: row 2, column 5 is dataTable["2"]["5"].
            var data = (sheetJsonData["data"]) as JSONObject;
            var dataTable = data["dataTable"] as JSONObject;
            JSONObject objRow = null, objCell = null;
            for (int i = 0; i < rowCount; i++)
            {
                for (int j = 0; j < colmnCount; j++)
                {
                    // The row lookup runs once per column; only cells inside rowCount by
                    // columnCount are visited.
                    dataTable.TryGetValue<JSONObject>(i.ToString(), null, ref objRow);
                    if (objRow != null)
                    {
                        objRow.TryGetValue<JSONObject>(j.ToString(), null, ref objCell);
                        if (objCell != null)
                        {
                            string formula = string.Empty;
                            // A cell without a "formula" entry yields an empty string and is
                            // skipped by the check below.
                            objCell.TryGetValue<string>("formula", "", ref formula);
                            if (!string.IsNullOrWhiteSpace(formula) && IsContainCusFunction(formula, hsCusFuncData))
                            {
                                AnalyseAndCategoryFunction(funcCategory, formula, funcFactory);
                            }
                        }
                    }
                }
            }
            return funcCategory;
        }

        /// <summary>
        /// 分析和归类函数
        /// </summary>
        public void AnalyseAndCategoryFunction(Dictionary<string, List<FunctionExpression>> funcCategory, string formula, KDSFunctionFactory function)
        {
            // The formula text is passed through StringUtils.FixedOrcalXMLString before parsing,
            // and the resulting text is what gets parsed.
            formula = StringUtils.FixedOrcalXMLString(formula);
            Expression expression = null;
            // A formula that fails to parse is dropped silently, so the other formulas still get
            // recalculated.
            try
            {
                expression = new Expression(formula);
            }
            catch
            {
                return;
            }

            IFunctionInfo iKdsService;
            foreach (FunctionExpression item in expression.ListFunctions)
            {
                // Only functions known to the factory whose implementation sets NeedDataCache are
                // kept. Each occurrence is added, so "=F(a)+F(b)" puts two expressions under F.
                if (function.Functions.TryGetValue(item.Name, out iKdsService) && iKdsService.NeedDataCache)
                {
                    if (funcCategory.ContainsKey(item.Name))
                        funcCategory[item.Name].Add(item);
                    else
                        funcCategory.Add(item.Name, new List<FunctionExpression>() { item });
                }
            }
        }

        /// <summary>
        /// 是否包含用户定义函数
        /// </summary>
        public bool IsContainCusFunction(string formula, HashSet<string> hsFuncName)
        {
            // This is a case-insensitive substring test over the whole text, so a custom name "AB"
            // also matches "ABC(1)". Parsing later decides which calls really count, and an empty
            // name set returns false.
            foreach (var item in hsFuncName)
            {
                if (formula.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
