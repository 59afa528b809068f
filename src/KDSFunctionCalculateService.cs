/*
 * Evaluates report formula expressions that mix arithmetic with KDS functions.
 * CalculateEachFuncExpression parses the text with the function factory and turns each function
 * call into a value through CalculateDeteilExpression. That value comes from cacheData when it is
 * present there, otherwise from a QueryFunctionInfo call. The values are then substituted into the
 * text, which is evaluated. The dictionary batch first collects every function call across all
 * expressions, computes them in bulk after publishing a report and context with SetSlotData, and
 * then evaluates each expression with those results as the cache. GetBuilderFilter instead builds
 * one function's filter into a StringBuilder, using defaults from the organisation and account
 * system.
 */
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.GL.ServiceArgs;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.KDSReportEntity.OuterFunc.RunFunction;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace Kingdee.BOS.App.KDSCaculateService
{
    public class KDSFunctionCalculateService : IKDSFunctionCalculateService
    {
        public object CalculateFunctionExpression(Context ctx, string strExpression)
        {
            return this.CalculateEachFuncExpression(ctx, strExpression);
        }

        public IDictionary<string, object> BatchCalculateFunctionExpression(Context ctx, IList<string> lstStrExpression)
        {
            Dictionary<string, Object> rltFuncValue = new Dictionary<string, object>();

            foreach (string strExpress in lstStrExpression)
            {
                // Each expression string is a key, so Dictionary.Add throws ArgumentException if
                // the list contains the same string twice.
                rltFuncValue.Add(strExpress, this.CalculateEachFuncExpression(ctx, strExpress));
            }
            return rltFuncValue;
        }

        /// <summary>
        /// 批量计算单元格里的函数表达式，返回计算成功后的结果，会根据参数设置决定是否展期
        /// 默认查询含虚拟过账的数据， 该方法作废
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="dctFuncExpression">函数表达式对象集合</param>
        /// <returns>返回计算结果</returns>
        [Obsolete("默认包含虚拟过账，不再适用")]
        public IDictionary<string, KDSFuncInfo> BatchCalculateFunctionExpression(Context ctx, IDictionary<string, KDSFuncInfo> dctFuncExpression)
        {
            // This overload always includes unposted vouchers by passing true.
            return this.BatchCalculateFunctionExpression(ctx, dctFuncExpression, true);
        }

        /// <summary>
        /// 批量计算单元格里的函数表达式，返回计算成功后的结果，会根据参数设置决定是否展期
        /// 支持带建系统表的情况
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="dctFuncExpression">函数表达式对象集合</param>
        /// <param name="includeUnPostVch">是否包含虚拟过账</param>
        /// <returns>返回计算结果</returns>
        public IDictionary<string, KDSFuncInfo> BatchCalculateFunctionExpression(Context ctx, IDictionary<string, KDSFuncInfo> dctFuncExpression, bool includeUnPostVch)
        {
            KDSFunctionFactory funcFactory = KDSFunctionFactory.Instance(ctx);
            var recalFormulaSrv = new App.KDSCaculateService.Recalculate.RecalReportFormulaService();

            //dt_21019分类函数表达式解析
            var dctFuncFlatExpressionCache = new Dictionary<string, List<FunctionExpression>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in dctFuncExpression)
            {
                // Collects the function calls of all expressions into one case-insensitive cache,
                // so they can be computed together instead of once per expression.
                recalFormulaSrv.AnalyseAndCategoryFunction(dctFuncFlatExpressionCache, kv.Value.FuncStr, funcFactory);
            }

            object objValue;

            string strError;   // 取函数报错信息，增加返回窗体控制的错误取数公式
            decimal decCalc;  //计算过程中临时存放的值
            EKDReport report = new EKDReport(1);
            FormulaDefaultParams formulaDefaultParams = report.GetEKDReportFormulaDefaultParams();
            formulaDefaultParams.IncludeUnPostVch = includeUnPostVch;
            // The flag travels on the report's default parameters, which is how the bulk
            // calculation learns whether to include unposted vouchers.
            report.SetEKDReportFormulaDefaultParams(formulaDefaultParams, true);

            KDSContext kdsCxt = new KDSContext() { SubSystemName = "CR" };
            // This must run before CalculateCategoryFunctionExpression, so the report and context
            // are in place when the functions are computed.
            KDSCalSvcCommonFunction.SetSlotData(ctx, kdsCxt, report);

            // The bulk results become cacheData for each expression below, so
            // CalculateDeteilExpression can reuse them instead of querying again.
            var rltFuncValue = recalFormulaSrv.CalculateCategoryFunctionExpression(dctFuncFlatExpressionCache, funcFactory);
            var rltFuncValues = ObjectUtils.CreateCopy(dctFuncExpression) as IDictionary<string, KDSFuncInfo>;
            foreach (KeyValuePair<string, KDSFuncInfo> kvp in dctFuncExpression)
            {
                strError = "";
                decCalc = 0;
                try
                {
                    objValue = this.CalculateEachFuncExpression(ctx, kvp.Value.FuncStr, rltFuncValue);
                    // An empty result counts as 0. A result starting with "#" is an error marker:
                    // for example "#VALUE!" leaves FuncValue 0 and Tag "#VALUE!", while "12.5"
                    // gives 12.5 with an empty Tag.
                    String strNew = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objValue) ? "0" : objValue.ToString());
                    if (strNew.StartsWith("#"))
                    {
                        strError = strNew;
                    }
                    else
                    {
                        // Non-numeric text makes Convert.ToDecimal throw; the general handler
                        // below then stores the message plus stack trace in Tag.
                        decCalc = Convert.ToDecimal(strNew);
                    }
                }
                catch (KDException ex)
                {
                    strError = ex.Message;
                }
                catch (Exception ex)
                {
                    strError = ex.Message + ex.StackTrace;
                }
                // Results are written to the object from ObjectUtils.CreateCopy rather than
                // directly to the entries of dctFuncExpression; on failure FuncValue stays 0.
                rltFuncValues[kvp.Key].FuncValue = decCalc;
                rltFuncValues[kvp.Key].Tag = strError;
            }

            return rltFuncValues;
        }

        /// <summary>
        /// 计算最终函数表达式的值
        /// </summary>
        /// <param name="lstStrExpression"></param>
        /// <param name="dctDetailFuncValue"></param>
        /// <returns></returns>
        private Dictionary<string, Object> CalculateFinalFuncExpressionValue(
            IList<string> lstStrExpression,
            Dictionary<string, Object> dctDetailFuncValue)
        {
            var rltFuncValue = new Dictionary<string, object>();

            foreach (string strExpress in lstStrExpression)
            {
                // Uses the private overload, which substitutes values from dctDetailFuncValue
                // without calling any function service.
                rltFuncValue.Add(strExpress, this.CalculateEachFuncExpression(strExpress, dctDetailFuncValue));
            }

            return rltFuncValue;
        }

        /// <summary>
        /// 计算单个函数表达式
        /// </summary>
        /// <param name="ctx">环境变量</param>
        /// <param name="strExpression">函数表达式</param>
        /// <param name="cacheData">传入计算过的函数值，需要计算的函数值从该参数中获取</param>
        /// <returns></returns>
        public object CalculateEachFuncExpression(Context ctx, string strExpression, Dictionary<string, object> cacheData = null)
        {
            Expression tempEx = null;

            // Only a leading "=" is removed; any later "=" stays in the expression.
            if (strExpression.StartsWith("="))
            {
                strExpression = StringUtils.ReplaceFirst(strExpression, "=", "");
            }

            KDSFunctionFactory kdsFuncFactory = KDSFunctionFactory.Instance(ctx);
            tempEx = new Expression(strExpression, kdsFuncFactory);

            // The call text is rebuilt as Name(arg1,arg2), with commas and no quotes. After all
            // quotes are stripped from the expression, every exact occurrence of that text is
            // replaced by the computed value.
            foreach (FunctionExpression element in tempEx.ListFunctions)
            {
                string runValue = CalculateDeteilExpression(ctx, element, cacheData);
                strExpression = strExpression.Replace("\"", "").Replace(
                    string.Format("{0}({1})", element.Name, string.Join(",", JoinExprssionToList(element, true))), runValue);
            }

            // 如果在 parse过程中抛错
            if (strExpression.StartsWith("#"))
            {
                // A function that reported an error (for example "#VALUE!") at the start of the
                // expression makes the whole result that marker text, without evaluation.
                return strExpression;
            }

            if (strExpression.StartsWith("--"))
            {
                // Substitution can produce a double minus: "-F(x)" with F returning "-5" becomes
                // "--5", which is trimmed to "5".
                strExpression = strExpression.Substring(2);
            }

            tempEx = new Expression(strExpression, kdsFuncFactory);
            return tempEx.Evaluate();
        }

        /// <summary>
        /// 计算最终的过滤器，包括选择域的情况
        /// </summary>
        /// <param name="ctx">环境变量</param>
        /// <param name="sb">取数公式拼接的Builder</param>
        ///<param name="obj">参数列表</param>
        /// <param name="args">参数列表</param>
        /// <param name="functionName">函数名称</param>
        /// <param name="dataSourceFormId">函数数据来源分录的标识</param>
        /// <returns></returns>
        public string GetBuilderFilter(Context ctx, StringBuilder sb, object obj, string[] args, string functionName, out string dataSourceFormId)
        {
            KDSFunctionServiceFactory kdsFuncServiceFactory = new KDSFunctionServiceFactory();
            IFunctionDataService ifDataService = kdsFuncServiceFactory.GetFunctionService(ctx, functionName, args);
            // The function element is taken from FunctionObjectCache when the service does not
            // already carry one.
            if (ifDataService.FunctionElement == null)
            {
                ifDataService.FunctionElement = FunctionObjectCache.Instance.GetFunctionElement(ctx, functionName, false);
            }

            // An existing ReportProperty on the service is kept, and obj is ignored in that case.
            if (ifDataService.ReportProperty == null)
            {
                ReportProperty reportProperty = new ReportProperty();
                if (obj != null)
                {
                    // obj is expected to hold JSON text of a ReportProperty.
                    reportProperty = KDObjectConverter.DeserializeObject<ReportProperty>(obj.ToString());
                }

                // Without obj the property starts empty and takes the defaults below.
                if (reportProperty.OrgId == 0)
                {
                    reportProperty.OrgId = ctx.CurrentOrganizationInfo.ID;
                }
                if (reportProperty.AcctSystemId == 0)
                {
                    reportProperty.AcctSystemId = CommonHelper.GetDefaultAcctSystemId(ctx);
                }
                // The default book depends on the account system and org resolved just above, so
                // it must be computed after them.
                reportProperty.DefaultAcctBookNumber = CommonHelper.GetDefaultAcctBookNumber(ctx, reportProperty.AcctSystemId, reportProperty.OrgId);
                ifDataService.ReportProperty = GenReportProperty(ctx, reportProperty);
            }

            // Missing arguments are filled from the function's defaults using the report property,
            // before the filter is built.
            string[] newArgs = ifDataService.FunctionElement.SetDefaultValue(ctx, args, ifDataService.ReportProperty);
            CustomFunctionService customFunctionService = new CustomFunctionService();
            customFunctionService.FunctionElement = ifDataService.FunctionElement;
            customFunctionService.ReportProperty = ifDataService.ReportProperty;
            dataSourceFormId = ifDataService.FunctionElement.DataSourceFormId;
            // The filter text is appended to sb, and dataSourceFormId tells the caller which form
            // it applies to.
            return customFunctionService.BuilderFilter(ctx, sb, newArgs);
        }

        public ReportProperty GenReportProperty(Context ctx, ReportProperty rptProperty)
        {
            if (rptProperty == null)
            {
                return null;
            }

            return CommonHelper.GenReportProperty(ctx, rptProperty);

        }

        /// <summary>
        /// 计算详细的取函数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="funcExpression"></param>
        /// <param name="cacheData"></param>
        /// <returns></returns>
        private string CalculateDeteilExpression(Context ctx, FunctionExpression funcExpression, Dictionary<string, object> cacheData = null)
        {
            List<string> args = null;
            IKDSFunctionInfoService ifsFuncationInfo = ServiceFactory.GetKDSFunctionInfoService(ctx);

            // Falls back to a new non-sample property when no ReportProperty is stored in the
            // named slot.
            ReportProperty reportProperty = KdsCalcCacheMananger.GetNamedSlotData("ReportProperty") as ReportProperty;
            if (reportProperty == null)
            {
                reportProperty = new ReportProperty() { IsSample = false };
            }

            KDSContext kdsContext = new KDSContext() { SubSystemName = "KDS" };
            kdsContext.CustomParams.Add("ReportProperty", reportProperty);
            // The stored EKDReport is passed on even when it is null.
            kdsContext.CustomParams.Add("EKDReport", KdsCalcCacheMananger.GetNamedSlotData("EKDReport"));

            // A function with no arguments returns "0" without any lookup.
            if (funcExpression.Expressions.Count > 0)
            {
                args = JoinExprssionToList(funcExpression, true);

                object cachedFuncValue = null;
                string funcupper = funcExpression.Name.ToUpperInvariant();
                if (cacheData != null)
                {
                    // Cache entries are found by function name ignoring case; the first matching
                    // key is used.
                    var tempFuncKey = cacheData.Keys.FirstOrDefault(key => key.ToUpperInvariant() == funcupper);
                    if (tempFuncKey != null && !string.IsNullOrWhiteSpace(tempFuncKey))
                    {
                        cachedFuncValue = cacheData[tempFuncKey];
                    }
                }
                if (null != cachedFuncValue)
                {
                    var dctCacheValue = cachedFuncValue as Dictionary<string, object>;
                    if (dctCacheValue != null && dctCacheValue.Count > 0)
                    {
                        // Within that function's entry, values are keyed by their arguments; for
                        // example ("1001","Y") looks up "1001__Y__".
                        string cacheKey = GenCacheKey(args.ToArray());
                        object cacheValue = null;
                        if (dctCacheValue.TryGetValue(cacheKey, out cacheValue))
                        {
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(cacheValue))
                            {
                                // A cached empty value counts as "0".
                                return "0";
                            }
                            return cacheValue.ToString();
                        }
                    }
                }

                // Reached when there is no cache, no entry for this function, or no entry for
                // these arguments.
                return ifsFuncationInfo.QueryFunctionInfo(ctx, kdsContext, funcExpression.Name, funcExpression.Expressions.Count, args.ToArray());
            }
            return "0";
        }

        /// <summary>
        /// 构建单个参数
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string GenCacheKey(object[] args)
        {
            // Every argument is followed by "__", so an empty array gives "" and ["A"] gives
            // "A__".
            string key = "";
            for (int i = 0; i < args.Length; i++)
            {
                key = key + args[i].ToString() + "__";
            }
            return key;
        }

        private List<string> JoinExprssionToList(FunctionExpression functionExpression, bool replaceQuotationMark = false)
        {
            List<string> args = new List<string>();
            foreach (string arg in functionExpression.ParamerValue)
            {
                // Argument order is preserved; with the flag set, double quotes are removed from
                // each argument.
                args.Add(replaceQuotationMark ? arg.Replace("\"", "") : arg);
            }
            return args;
        }

        /// <summary>
        /// 计算每个最终函数表达式的值，将函数换成其对应的值，再计算结果
        /// </summary>
        /// <param name="strExpression"></param>
        /// <param name="dctDetailFuncValue"></param>
        /// <returns></returns>
        private Object CalculateEachFuncExpression(string strExpression,
            Dictionary<string, Object> dctDetailFuncValue)
        {
            Expression tempEx = null;

            tempEx = new Expression(strExpression);

            // Collects the leaf terms of the parsed tree, which are then replaced by text.
            List<string> strDetailExpress = this.GetDetailExpression(tempEx.ParsedTree);

            foreach (string strDetail in strDetailExpress)
            {
                // Each term is replaced by its value, or by "0" when it is not in the dictionary.
                // For example, with leaves X and Y and only X=3 present, the text becomes 3+0.
                if (dctDetailFuncValue.ContainsKey(strDetail))
                {
                    // The replacements change the local string, which is parsed again below.
                    strExpression = strExpression.Replace(strDetail, dctDetailFuncValue[strDetail].ToString());
                }
                else
                {
                    strExpression = strExpression.Replace(strDetail, "0");
                }
            }
            tempEx = new Expression(strExpression);
            return tempEx.Evaluate();
        }

        private List<string> GetDetailExpression(ExpressionTree expressionTree)
        {
            var tempList = new List<string>();

            // 叶子结点
            if (expressionTree.Children.Count == 0)
            {
                // A tree with no children is itself a single term.
                tempList.Add(expressionTree.Text.Replace("\"", ""));
                return tempList;
            }

            foreach (ExpressionTree child in expressionTree.Children)
            {
                string text = child.Text.Replace("\"", "");
                // Only children with more than one child are descended into; a child with a single
                // child is taken as one term by its text.
                if (child.ChildCount > 1)
                {
                    tempList.AddRange(GetDetailExpression(child));
                }
                else if (!text.Equals("+") && !text.Equals("-") && !text.Equals("*") && !text.Equals("/"))
                {
                    tempList.Add(text);
                }
            }

            return tempList;
        }

        private Dictionary<string, string> ConvertListToDictionaryExpression(
            IList<string> lstStrExpression)
        {
            Dictionary<string, string> dctExpression = new Dictionary<string, string>();

            // Keys are 1-based position strings: ["a","b"] becomes {"1":"a","2":"b"}.
            for (int i = 1; i <= lstStrExpression.Count; i++)
            {
                dctExpression.Add(i.ToString(), lstStrExpression[i - 1]);
            }

            return dctExpression;
        }
    }
}
