/*
 * Prepares batch evaluation of sheet formulas. Every function call whose IFunctionInfo needs a
 * data cache is grouped by function name, each group is evaluated with one BatchEvaluate call, and
 * the results become per-function caches keyed by GenCacheKey. GetNeedCacheFunctionCategory scans
 * the sheet's non-empty region and throws, listing the cells, when an Acct call has a literal
 * second argument longer than 4000 characters. ConvertReAcctToAcct can rewrite a ReAcct group into
 * Acct expressions before the groups are evaluated. CalculateCategoryFunctionExpression returns a
 * dictionary shaped function name → (cache key → value).
 */
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportCommon.Util;
using ObjectUtils = Kingdee.BOS.Util.ObjectUtils;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.Metadata.EntityElement;
using System.Text;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.KDSReportCommon.RefTraceable.Package;


namespace Kingdee.BOS.App.KDSCaculateService.Recalculate
{
    /// <summary>
    /// 重算公式基础服务
    /// </summary>
    public abstract class BaseRecalFormulaService
    {
        /// <summary>
        /// 检查是否有函数类型参数长度超过4000，用于卡控不允许连费用项目、核算维度明细等等公式参数过长的公式计算。
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Dictionary<string, List<FunctionExpression>> GetNeedCacheFunctionCategory(DefaultSheetDataModel model, KDSFunctionFactory funcFactory, KDDefaultSheetDataModel dataModel)
        {
            // Case-insensitive keys put "acct" and "Acct" calls into one group.
            Dictionary<string, List<FunctionExpression>> funcCategory = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase);
            //计算格式公式
            string formula = string.Empty;
            var posList = new List<Tuple<int, int>>();
            // Only the NonEmptyRowCount by NonEmptyColumnCount block, starting at row 0 and column
            // 0, is scanned.
            for (int r = 0; r < model.NonEmptyRowCount; r++)
            {
                for (int c = 0; c < model.NonEmptyColumnCount; c++)
                {
                    formula = model.GetFormula(r, c);
                    
                    if (!(ObjectUtils.IsNullOrEmptyOrWhiteSpace(formula))) //只处理有公式的单元格
                    {
                        bool hasFormulaParamMoreLength = false;
                        // Scanning continues past an oversized cell, so the error raised after the
                        // loop lists every offending cell, not just the first.
                        this.AnalyseAndCategoryFunction(funcCategory, formula, funcFactory, out hasFormulaParamMoreLength);
                        if (hasFormulaParamMoreLength)
                        {
                            posList.Add(new Tuple<int, int>(r, c));
                        }
                    }
                }
            }

            if (posList.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in posList)
                {
                    // The row becomes 1-based after the column label from Tools.ConvertFrom26; for
                    // example, r = 4 contributes row number 5. Labels are joined with '、' and the
                    // trailing one is trimmed below.
                    sb.AppendFormat("{0}{1}、",Tools.ConvertFrom26(item.Item2), item.Item1 + 1);
                }
                // The categories built so far are discarded; 4000 is the same limit checked in
                // AnalyseAndCategoryFunction.
                throw new KDException("", string.Format(ResManager.LoadKDString("单元格 {0} 存在公式参数长度超过最大限制{1}。", "00215138000006083", SubSystemType.BOS), sb.ToString().TrimEnd('、'), 4000));
            }

            return funcCategory;
        }

        /// <summary>
        /// 数据，期初，期初都要把往来单位或基础资料 全部转成科目才能计算。
        /// 因为 往来单位的数据 是单独创建了单据（期初余额单 明细账单 等等），公式并不支持 这个单据 取数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="needCacheFunctionCategory"></param>
        /// <param name="reportProperty"></param>
        public static void ConvertReAcctToAcct(Context ctx, Dictionary<string, List<FunctionExpression>> needCacheFunctionCategory, ReportProperty reportProperty)
        {
            if (needCacheFunctionCategory.ContainsKey("ReAcct"))
            {
                // 以一个特殊的缓存方式将报表属性存起来，从公式取数方法可以获取到业务日期信息
                CallContext.SetData("ReportProperty", reportProperty);

                List<FunctionExpression> funcs = needCacheFunctionCategory["ReAcct"];
                //单独所有的Acct函数全部拆分转换完
                needCacheFunctionCategory.Remove("ReAcct");

                DynamicObjectCollection flexItemSchemaList = KDSCalSvcCommonFunction.GetFlexItemSchema(ctx);
                Tuple<List<string>, List<string>> resultFormula;
                List<FunctionExpression> acctFuncs;

                // 单位ACCT都变成核算维度ACCT
                foreach (FunctionExpression func in funcs)
                {
                    resultFormula = KDSCalSvcCommonFunction.AnalyseReAcctFormula(ctx, func, flexItemSchemaList);
                    // Each converted formula string is parsed, and only the first function of each
                    // parsed string is kept.
                    acctFuncs = resultFormula.Item2.Select(a => (new Expression(a)).ListFunctions[0]).ToList();
                    // Converted calls are appended to an existing Acct group, or become a new one,
                    // so they are batch evaluated together with the sheet's own Acct calls.
                    if (needCacheFunctionCategory.ContainsKey("Acct"))
                    {
                        needCacheFunctionCategory["Acct"].AddRange(acctFuncs);
                    }
                    else
                    {
                        needCacheFunctionCategory["Acct"] = acctFuncs;
                    }
                }
            }
        }
        /// <summary>
        /// 分析表达式的函数
        /// </summary>
        /// <param name="funcCategory">函数分类</param>
        /// <param name="formula">公式</param>
        /// <param name="function">函数工厂</param>
        public void AnalyseAndCategoryFunction(Dictionary<string, List<FunctionExpression>> funcCategory, string formula, KDSFunctionFactory function)
        {
            bool hasFormulaParamMoreLength = false;
            // The length flag is discarded, so oversized Acct arguments go unreported through this
            // overload.
            AnalyseAndCategoryFunction(funcCategory, formula, function, out hasFormulaParamMoreLength);
        }

        /// <summary>
        /// 分析表达式的函数
        /// </summary>
        /// <param name="funcCategory">函数分类</param>
        /// <param name="formula">公式</param>
        /// <param name="function">函数工厂</param>
        /// <param name="hasFormulaParamMoreLength">是否有公式参数长度超过限制</param>
        public void AnalyseAndCategoryFunction(Dictionary<string, List<FunctionExpression>> funcCategory, string formula, KDSFunctionFactory function, out bool hasFormulaParamMoreLength)
        {
            //1.先分析这个公式使用了哪些函数
            hasFormulaParamMoreLength = false;

            if (string.IsNullOrWhiteSpace(formula))
            {
                return;
            }
            // The formula is normalised by StringUtils.FixedOrcalXMLString before parsing, so the
            // parser sees that form rather than the stored text.
            formula = StringUtils.FixedOrcalXMLString(formula);
            Expression exp = null;
            try
            {
                exp = new Expression(formula);
            }
            catch (Exception ex)
            {
                // For parse failures, a formula that mentions "Acct" anywhere, in any case, stops
                // the run with the parser message plus a hint; any other formula is skipped and
                // adds nothing to the categories.
                if (formula.IndexOf("Acct", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(ex.Message);
                    sb.Append(ResManager.LoadKDString("更多异常信息，请执行“公式检查”。", "00215138030038106", SubSystemType.BOS));
                    throw new KDBusinessException("", sb.ToString());
                }
                else
                {
                    return;
                }
            }

            foreach (FunctionExpression func in exp.ListFunctions)
            {
                IFunctionInfo kdsFuncService;
                // Looks in Functions directly rather than calling GetFunction, so names not yet
                // registered are skipped instead of being registered lazily.
                if (!function.Functions.TryGetValue(func.Name, out kdsFuncService))
                {
                    continue;
                }

                if (StringUtils.EqualsIgnoreCase(func.Name, "Acct"))
                {
                    // Only a literal second argument is measured; the flag is set, but the call is
                    // still categorized below.
                    ValueExpression formulaStr = func.Expressions[1] as ValueExpression;
                    if (formulaStr != null && formulaStr.Text.Length > 4000)
                    {
                        hasFormulaParamMoreLength = true;
                    }
                }

                // 对函数列表中的方法遍历查找是否包含封装表格取数，过滤没必要的方法提高效率
                if (kdsFuncService.NeedDataCache)
                {
                    if (funcCategory.ContainsKey(func.Name))
                    {
                        funcCategory[func.Name].Add(func);
                    }
                    else
                    {
                        funcCategory.Add(func.Name, new List<FunctionExpression>() { func });
                    }
                }
            }
        }

        /// <summary>
        /// 通过函数分析将函数分类后统一向服务端请求数据，批量计算公式
        /// 同时会将函数与公式数值关系储存起来
        /// </summary>
        /// <param name="categoryFunctions">分类后的函数</param>
        /// <param name="funcFactory">函数工厂</param>
        /// <returns>计算后公式数值缓存</returns>
        public Dictionary<string, object> CalculateCategoryFunctionExpression(Dictionary<string, List<FunctionExpression>> categoryFunctions, KDSFunctionFactory funcFactory)
        {
            Dictionary<string, object> _dctFuncCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // One evaluator, with this factory as its function provider, is shared by all batch
            // calls.
            ExpressionEvaluator _evalor = new ExpressionEvaluator();
            _evalor.FunctionProvider = funcFactory;

            // 提取函数对应的数据，批量取值
            foreach (string funcName in categoryFunctions.Keys)
            {
                IFunctionInfo kdsFuncService;
                // Group names missing from the factory get no entry in the result.
                if (funcFactory.Functions.TryGetValue(funcName, out kdsFuncService))
                {
                    //已经加载了所有的函数，KDS函数工厂又实现了各种计算流程的函数接口
                    Dictionary<FunctionExpression, object> dctBatchCache = kdsFuncService.BatchEvaluate(categoryFunctions[funcName], _evalor);
                    Dictionary<string, object> dctCache = GenCacheDataFromBatchExpressionValue(_evalor, kdsFuncService, dctBatchCache);
                    _dctFuncCache.Add(funcName, dctCache);
                }
            }

            return _dctFuncCache;
        }

        /// <summary>
        /// 与上次函数EvaluateFunction相同，将本次计算的结果提供发给下一次函数计算
        /// </summary>
        /// <param name="visitor">表达式计算上下文</param>
        /// <param name="iKdsService">函数对应KDS特性</param>
        /// <param name="dctBatchCache">批量计算的结果</param>
        /// <returns></returns>
        public Dictionary<string, object> GenCacheDataFromBatchExpressionValue(ExpressionEvaluator visitor, IFunctionInfo iKdsService, Dictionary<FunctionExpression, object> dctBatchCache)
        {
            Dictionary<string, object> _dctCache = new Dictionary<string, object>();

            string cacheKey = "";
            // Several expressions can yield the same cache key, for example identical Data calls
            // in two cells; only the first value is kept and the rest are ignored.
            foreach (FunctionExpression funcExp in dctBatchCache.Keys)
            {
                cacheKey = iKdsService.GenCacheKey(funcExp);
                if (!_dctCache.ContainsKey(cacheKey))
                {
                    _dctCache.Add(cacheKey, dctBatchCache[funcExp]);
                }
            }
            return _dctCache;
        }
    }
}
