/*
 * Evaluates user-defined report functions for the formula engine, either one call at a time or as
 * a batch. A single call reads its calculation context from named cache slots and checks a
 * per-function result cache. If there is no cached value, it asks a function data service for the
 * value. A batch groups expressions whose evaluated arguments produce the same key and fetches one
 * data table for all distinct argument sets in a single service call. It then filters and
 * aggregates that table once per argument set and hands each result to the expressions of that
 * group. InitContext fills the shared context fields, and EvaluateFunction and GetFunctionsResults
 * each call it before reading them.
 */
namespace Kingdee.BOS.App.KDSCaculateService.Function
{

    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Data;
    using System.Linq;
    using System.Globalization;
    using FarPoint.CalcEngine;
    using Kingdee.BOS.Log;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.MemoryDB;
    using Kingdee.BOS.KDSReportEntity.Entity;
    using Kingdee.BOS.KDSReportCommon;
    using Kingdee.BOS.KDSReportEntity.Matrix;
    using Kingdee.BOS.KDSReportEntity.Expressions;
    using Kingdee.BOS.KDSReportEntity.OuterFunc;
    using Kingdee.BOS.KDSReportEntity.ReportEntity;
    using Kingdee.BOS.App.LogService;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.KDSReportCommon.Util;
    using Kingdee.BOS.Resource;

    /// <summary>
    /// 自定义函数
    /// </summary>
    [HotUpdate]
    public class CustomFunction : CustomFunctionInfo
    {
        /// <summary>
        /// These context fields are shared by all methods and are refilled by InitContext on each
        /// evaluation, so they hold the context current at call time rather than at construction.
        /// </summary>
        private Context _ctx;
        private KDSContext _kdsContext;
        private EKDReport _ekdReport;
        private KDSCalContext _caContext;
        private ReportProperty _reportProperty;
        private bool _NeedRecalculateWithItem = false;
        public override bool NeedRecalculateWithItem { get => _NeedRecalculateWithItem; set => _NeedRecalculateWithItem = value; }
        /// <summary>
        /// Result caching is on unless a caller switches it off through NeedDataCache.
        /// </summary>
        private bool _needDataCache = true;
        public override bool NeedDataCache { get => _needDataCache; set => _needDataCache = value; }

        /// <summary>
        /// Evaluates one call whose arguments are already computed. "Const" is answered before any
        /// check or context load. Any other name must pass the argument count check, can then be
        /// answered from the calculation context's cache, and otherwise goes to a new data service.
        /// </summary>
        protected override object EvaluateFunction(object[] args)
        {
            if (StringUtils.EqualsIgnoreCase(Name, "Const"))
            {
                // With no arguments Const yields null; otherwise the first argument is returned
                // unchanged and any further ones are ignored.
                if (args != null && args.Count() > 0)
                {
                    return args[0];
                }
                else
                {
                    return null;
                }
            }
            // A wrong count does not throw: the localized message text is returned as the value. A
            // null args array also takes this path.
            if (args == null || args.Length < MinArgs || args.Length > MaxArgs)
                return ResManager.LoadKDString("#公式的参数个数与函数的参数个数不匹配！", "002407030024479", SubSystemType.BOS);
            // Must run before the cache lookup, because _caContext is only set here.
            InitContext();
            #region 查看缓存数据
            // CacheData holds, per function name, a dictionary from an argument key to a value; a
            // miss at either level falls through to the data service.
            if (_caContext != null && _caContext.CacheData != null && _caContext.CacheData.ContainsKey(Name))
            {
                var dicCaches = _caContext.CacheData[Name] as Dictionary<string, object>;
                if (dicCaches != null)
                {
                    // The key is each argument's text followed by "__", so arguments ("A", 5) give
                    // "A__5__"; a hit needs an entry stored under exactly this text.
                    string strArgsKey = args.Aggregate("", (string current, object t) => current + t + "__");
                    if (dicCaches.ContainsKey(strArgsKey))
                        return dicCaches[strArgsKey];
                }
            }
            #endregion
            // FunctionElement is looked up by function name through FunctionObjectCache when the
            // service has none.
            IFunctionDataService funcService = new CustomFunctionService();

            if (funcService.FunctionElement == null)
            {
                funcService.FunctionElement = FunctionObjectCache.Instance.GetFunctionElement(_ctx, Name, false);
            }
            funcService.ReportProperty = _reportProperty;
            // The service receives the arguments as strings through ConvertToStringArgs.
            return funcService.GetFunctionValue(_ctx, _kdsContext, args.ConvertToStringArgs());
        }

        /// <summary>
        /// Reads the engine context, report context, report, calculation context and report
        /// property from named slots; the `as` casts leave a field null when its slot is empty or
        /// holds another type.
        /// </summary>
        private void InitContext()
        {
            _ctx = KdsCalcCacheMananger.GetNamedSlotData("Context") as Context;
            _kdsContext = KdsCalcCacheMananger.GetNamedSlotData("KDSContext") as KDSContext;
            _ekdReport = KdsCalcCacheMananger.GetNamedSlotData("EKDReport") as EKDReport;
            _caContext = KdsCalcCacheMananger.GetNamedSlotData("KDSCalContext") as KDSCalContext;
            _reportProperty = KdsCalcCacheMananger.GetNamedSlotData("ReportProperty") as ReportProperty;
        }


        /// <summary>
        /// 批量计算自定义函数
        /// </summary>
        /// <param name="listFunctions"></param>
        /// <param name="expressionVisitor"></param>
        /// <returns></returns>
        public override Dictionary<FunctionExpression, object> BatchEvaluate(List<FunctionExpression> listFunctions, ExpressionVisitor expressionVisitor)
        {
            // One result per expression. Expressions are grouped by the key of their evaluated
            // arguments, so each distinct argument set is computed once; three cells calling the
            // function with ("X","1") share one group and get the same value.
            Dictionary<FunctionExpression, object> dicRetData = new Dictionary<FunctionExpression, object>();
            Dictionary<string, List<FunctionExpression>> dicKeyFunctionMaps = new Dictionary<string, List<FunctionExpression>>();
            #region 计算参数记录集
            // Keeps the arguments of the first expression seen for each key; later expressions
            // with that key only join its group.
            Dictionary<string, object[]> keyFunctionArgsMaps = new Dictionary<string, object[]>();
            //r1/r2  RptRate([所属行心])：报表比率没有数据服务，不向数据库拿数据
            foreach (var itemFunc in listFunctions)
            {
                // RptRate expressions enter neither map, so they get no entry in the returned
                // dictionary.
                if (StringUtils.EqualsIgnoreCase(itemFunc.Name, "RptRate"))
                {
                    continue;
                }
                List<object> listArgs = new List<object>();
                foreach (var item in itemFunc.Expressions)
                {
                    // Each argument expression is evaluated and its text stripped of double
                    // quotes, so a literal "A" becomes A before it is keyed and sent to the data
                    // service.
                    listArgs.Add(expressionVisitor.Evaluate(item).ToString().Replace("\"", ""));//去掉”
                }
                object[] objParams = listArgs.ToArray();
                string cacheFuncKey = GenCacheKey(objParams);
                if (dicKeyFunctionMaps.ContainsKey(cacheFuncKey))
                {
                    dicKeyFunctionMaps[cacheFuncKey].Add(itemFunc);
                }
                else
                {
                    dicKeyFunctionMaps.Add(cacheFuncKey, new List<FunctionExpression> { itemFunc });
                    keyFunctionArgsMaps.Add(cacheFuncKey, objParams);
                }
            }
            #endregion

            // When the list was empty or held only RptRate calls, nothing is fetched.
            if (keyFunctionArgsMaps.Count == 0)
            {
                return dicRetData;
            }
            var funcRetData = GetFunctionsResults(keyFunctionArgsMaps);
            // Only keys that received a value are fanned out; expressions whose key got no value
            // stay absent from the result.
            foreach (var itmCacheData in funcRetData)
            {
                foreach (var item in dicKeyFunctionMaps[itmCacheData.Key])
                {
                    dicRetData.Add(item, itmCacheData.Value);
                }
            }
            return dicRetData;
        }
        /// <summary>
        /// Computes one value per argument key. It returns an empty dictionary when
        /// FunctionElement.DataServiceClass is set or FunctionType is 4 or 5. Otherwise it fetches
        /// one table covering all argument sets and filters that table separately for each key.
        /// </summary>
        private Dictionary<string, object> GetFunctionsResults(Dictionary<string, object[]> keyFunctionArgsMaps)
        {
            InitContext();
            var customFuncData = new Dictionary<string, object>();
            CustomFunctionService executeSvc = new CustomFunctionService();
            if (executeSvc.FunctionElement == null)
            {
                executeSvc.FunctionElement = FunctionObjectCache.Instance.GetFunctionElement(_ctx, Name, false);
            }
            executeSvc.ReportProperty = _reportProperty;
            if (!string.IsNullOrWhiteSpace(executeSvc.FunctionElement.DataServiceClass) || executeSvc.FunctionElement.FunctionType == 5 || executeSvc.FunctionElement.FunctionType == 4)
            {
                return customFuncData;
            }
            // A single call covers all argument sets: the service gets the list of
            // string-converted arguments and returns one table whose rows are filtered per key
            // below.
            var dtFuncData = executeSvc.GetFunctionData(_ctx, _kdsContext, keyFunctionArgsMaps.Values.Select(p => p.ConvertToStringArgs()).ToList());
            // A null table gives no values at all, while a table with no rows gives 0 for each
            // key.
            if (dtFuncData == null) return customFuncData;
            if (dtFuncData.Rows.Count == 0)
            {
                foreach (var itmCurFunc in keyFunctionArgsMaps)
                {
                    customFuncData.Add(itmCurFunc.Key, 0);
                }
                return customFuncData;
            }
            MemoryTable memoryDt = null;
            try
            {
                // With the memory database enabled the rows are copied into a MemoryTable and
                // aggregated by its Compute; otherwise DataTable.Select and LINQ do the work. The
                // finally block disposes the MemoryTable even when a filter throws.
                if (Kingdee.BOS.App.KDSCaculateService.CommonHelper.IsUseMemoryDB(_ctx))
                    memoryDt = new MemoryTable(dtFuncData);
                foreach (var itmCurFunc in keyFunctionArgsMaps)
                {
                    // Defaults are applied to this key's arguments and then formatted;
                    // afterFormatData is indexed by parameter number. The display arguments also
                    // drive the profit center, material and customer lookups and choose the select
                    // definition.
                    var functinArgsDsiplay = executeSvc.FunctionElement.SetDefaultValue(_ctx, itmCurFunc.Value.Select(o => Convert.ToString(o)).ToArray(), _reportProperty);
                    var afterFormatData = executeSvc.FunctionElement.FormatParam(functinArgsDsiplay);
                    List<string> wheres = new List<string>();
                    // Cleared when a material or customer group expands to more than 100 ids; the
                    // key then gets no value.
                    bool useOutCondition = true;
                    foreach (var itmParam in executeSvc.FunctionElement.Params.Values)
                    {
                        // Parameters of type 11 add no condition.
                        if (itmParam.Parameter.Type != 11)
                        {
                            //自定义函数 取值filter没有参照表服务名称,类型为Int
                            StringBuilder builderWherePart = new StringBuilder();
                            // The condition is applied to the fetched table, whose columns use an
                            // underscore where the SQL field has a dot, as t1_FEFFECTIVEDATE
                            // shows.
                            var sqlField = itmParam.ParamFieldSQL.Replace(".", "_");
                            // Single quotes are doubled so the value can sit inside a quoted
                            // literal. A blank value adds no condition, leaving this parameter
                            // unfiltered.
                            var curParamVal = Convert.ToString(afterFormatData[itmParam.Parameter.Number]).Replace("'", "''");
                            if (!curParamVal.IsNullOrEmptyOrWhiteSpace())
                            {
                                var objCheckObjKey = itmParam.ParamEntry["ParameterId"] as DynamicObject;
                                // For a profit center parameter whose check object is a cost
                                // center or department, the reported profit center is turned into
                                // check object ids and filtered with IN. The continue then skips
                                // the generic handling. If no ids or no key field come back, the
                                // generic comparison below is used instead.
                                if (objCheckObjKey != null && objCheckObjKey["ObjectKey"] != null && objCheckObjKey["ObjectKey"].ToString() == "BD_ProfitCenter")
                                {
                                    var strCheckObjKey = executeSvc.FunctionElement.GetCheckObjectKey(itmParam.Rules);
                                    var strCheckObjPkfieldName = executeSvc.FunctionElement.GetCheckObjectPKFieldName(itmParam.Rules, strCheckObjKey);
                                    // The table prefix is the text of ParamFieldSQL before the
                                    // first dot, e.g. "t2" from "t2.FDEPTID", and it is written
                                    // directly in front of the key field name.
                                    string strCheckTable = itmParam.ParamFieldSQL.Split('.')[0];
                                    //本次筛选传入的ItemNumber
                                    var rptProfitCenter = executeSvc.GetProfitCenterNumber(functinArgsDsiplay);
                                    var ProfitCenterIds = KDSCalSvcCommonFunction.GetProfitCenterCheckObjectId(_ctx, rptProfitCenter.Item1, rptProfitCenter.Item2);
                                    if (strCheckObjKey == "CB_COSTCENTER" || strCheckObjKey == "BD_Department")
                                    {
                                        if (!strCheckObjPkfieldName.IsNullOrEmptyOrWhiteSpace() && ProfitCenterIds.Count() > 0)
                                        {
                                            builderWherePart.AppendFormat("{0}{1} IN({2})", strCheckTable, strCheckObjPkfieldName, string.Join(",", ProfitCenterIds));
                                            wheres.Add(builderWherePart.ToString());
                                            continue;
                                        }
                                    }
                                }
                                // Material groups expand to detail ids. Up to 100 distinct ids
                                // become an IN list. More than 100 abandon filtering for this key
                                // and leave the parameter loop. No ids give " 1=0 ", which matches
                                // no row.
                                if (objCheckObjKey != null && objCheckObjKey["ObjectKey"] != null && objCheckObjKey["ObjectKey"].ToString() == "AMB_MaterialGroup")
                                {
                                    var materialIds = executeSvc.GetDetailMaterialIdList(_ctx, functinArgsDsiplay);
                                    var materialIdGroupByMaterialId = materialIds.Distinct().ToArray();
                                    if (materialIdGroupByMaterialId.Length > 0)
                                    {
                                        if (materialIdGroupByMaterialId.Length <= 100)
                                        {
                                            var strCheckObjKey = executeSvc.FunctionElement.GetCheckObjectKey(itmParam.Rules);
                                            var strCheckObjPkfieldName = executeSvc.FunctionElement.GetCheckObjectPKFieldName(itmParam.Rules, strCheckObjKey);
                                            string strCheckTable = itmParam.ParamFieldSQL.Split('.')[0];
                                            builderWherePart.AppendFormat("{0}{1} IN({2})", strCheckTable, strCheckObjPkfieldName, string.Join(",", materialIdGroupByMaterialId));
                                        }
                                        else
                                        {
                                            useOutCondition = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        builderWherePart.Append(" 1=0 ");
                                    }
                                    wheres.Add(builderWherePart.ToString());
                                }
                                else if (objCheckObjKey != null && objCheckObjKey["ObjectKey"] != null && objCheckObjKey["ObjectKey"].ToString() == "AMB_CustomerGroup")
                                {
                                    var customerIds = executeSvc.GetDetailCustomerIdList(_ctx, functinArgsDsiplay);
                                    var customerIdGroupByCustomerId = customerIds.Distinct().ToArray();
                                    if (customerIdGroupByCustomerId.Length > 0)
                                    {
                                        if (customerIdGroupByCustomerId.Length <= 100)
                                        {
                                            var strCheckObjKey = executeSvc.FunctionElement.GetCheckObjectKey(itmParam.Rules);
                                            var strCheckObjPkfieldName = executeSvc.FunctionElement.GetCheckObjectPKFieldName(itmParam.Rules, strCheckObjKey);
                                            string strCheckTable = itmParam.ParamFieldSQL.Split('.')[0];
                                            builderWherePart.AppendFormat("{0}{1} IN({2})", strCheckTable, strCheckObjPkfieldName, string.Join(",", customerIdGroupByCustomerId));
                                        }
                                        else
                                        {
                                            useOutCondition = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        builderWherePart.Append(" 1=0 ");
                                    }

                                    wheres.Add(builderWherePart.ToString());
                                }
                                else
                                {
                                    //处理价目数据查询
                                    if (KDSReportEntity.OuterFunc.CustomFunc.PriceTable.Contains(executeSvc.FunctionElement.DataSourceFormId) && itmParam.Parameter.Type == 4)
                                    {
                                        if (StringUtils.EqualsIgnoreCase(itmParam.Parameter.Number, "SYS_KSRQ"))
                                        {
                                            builderWherePart.AppendFormat("{0}<='{1}'", sqlField, Convert.ToDateTime(curParamVal).ToString("yyyy-MM-dd") + " 00:00:00");
                                            wheres.Add(builderWherePart.ToString());
                                            continue;

                                        }
                                        if (StringUtils.EqualsIgnoreCase(itmParam.Parameter.Number, "SYS_JSRQ"))
                                        {
                                            builderWherePart.AppendFormat("t1_FEFFECTIVEDATE<='{1}' AND '{1}'<= {0} ", sqlField, Convert.ToDateTime(curParamVal).ToString("yyyy-MM-dd") + " 00:00:00");
                                            wheres.Add(builderWherePart.ToString());
                                            continue;
                                        }
                                    }
                                    // CompareOperator picks the shape of the condition. Types 3
                                    // and 8 are written as numbers through ToNumericLiteral, type
                                    // 4 goes through Convert.ToDateTime, and any other type is
                                    // quoted text.
                                    switch (itmParam.CompareOperator)
                                    {
                                        case "BETWEEN":
                                            {
                                                // The value is split on ':' and its first and last
                                                // pieces bound the range, so "10:20" gives 10 and
                                                // 20. A value with no colon gives the same text
                                                // twice, which becomes an equality test.
                                                var strArrValues = curParamVal.Split(':');
                                                var vBegin = strArrValues.First();
                                                var vEnd = strArrValues.Last();
                                                if (itmParam.Parameter.Type == 3 || itmParam.Parameter.Type == 8)
                                                {
                                                    if (vBegin == vEnd)
                                                    {
                                                        builderWherePart.AppendFormat("{0}={1}", sqlField, ToNumericLiteral(vBegin));
                                                    }
                                                    else
                                                    {
                                                        if (!string.IsNullOrWhiteSpace(vBegin) && !string.IsNullOrWhiteSpace(vEnd))
                                                        {
                                                            // For numeric types "10:20" gives "10<=f AND f
                                                            // <=20"; "10:" keeps only the lower bound and ":20"
                                                            // only the upper one.
                                                            builderWherePart.AppendFormat("{1}<={0} AND {0} <={2}", sqlField, ToNumericLiteral(vBegin), ToNumericLiteral(vEnd));
                                                        }
                                                        else if (!string.IsNullOrWhiteSpace(vBegin) && string.IsNullOrWhiteSpace(vEnd))
                                                        {
                                                            builderWherePart.AppendFormat("{0}>={1}", sqlField, ToNumericLiteral(vBegin));
                                                        }
                                                        else if (!string.IsNullOrWhiteSpace(vEnd))
                                                        {
                                                            builderWherePart.AppendFormat("{0}<={1}", sqlField, ToNumericLiteral(vEnd));
                                                        }
                                                    }
                                                }
                                                else if (itmParam.Parameter.Type == 4)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(vEnd))
                                                    {
                                                        var dtVEnd = Convert.ToDateTime(vEnd);
                                                        // An end date with no time part is moved to 23:59:59
                                                        // of that day, so rows from the whole last day fall
                                                        // inside the range.
                                                        if ((dtVEnd.Hour + dtVEnd.Minute + dtVEnd.Second) == 0)
                                                        {
                                                            vEnd = dtVEnd.ToString("yyyy-MM-dd") + " 23:59:59";
                                                        }

                                                    }
                                                    builderWherePart.AppendFormat("'{1}'<={0} AND {0} <='{2}'", sqlField, vBegin, vEnd);
                                                }
                                                else
                                                {
                                                    // Text ranges compare as quoted strings, with the
                                                    // same equality and open-ended cases as the numeric
                                                    // branch.
                                                    if (vBegin == vEnd)
                                                    {
                                                        builderWherePart.AppendFormat("{0}='{1}'", sqlField, vBegin);
                                                    }
                                                    else
                                                    {
                                                        if (!string.IsNullOrWhiteSpace(vBegin) && !string.IsNullOrWhiteSpace(vEnd))
                                                        {
                                                            builderWherePart.AppendFormat("'{1}'<={0} AND {0} <='{2}'", sqlField, vBegin, vEnd);
                                                        }
                                                        else if (!string.IsNullOrWhiteSpace(vBegin) && string.IsNullOrWhiteSpace(vEnd))
                                                        {
                                                            builderWherePart.AppendFormat("{0}>='{1}'", sqlField, vBegin);
                                                        }
                                                        else if (!string.IsNullOrWhiteSpace(vEnd))
                                                        {
                                                            builderWherePart.AppendFormat("{0}<='{1}'", sqlField, vEnd);
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        case "IN":
                                            {
                                                // Numeric IN keeps each comma-separated item bare
                                                // where it parses, so "1,2,x" gives IN (1,2,'x');
                                                // text IN quotes each item, so "a,b" gives IN
                                                // ('a','b').
                                                if (itmParam.Parameter.Type == 3 || itmParam.Parameter.Type == 8)
                                                {
                                                    builderWherePart.AppendFormat("{0} IN ({2})", sqlField, itmParam.CompareOperator, string.Join(",", curParamVal.Split(',').Select(ToNumericLiteral)));
                                                }
                                                else
                                                {
                                                    builderWherePart.AppendFormat("{0} IN ('{2}')", sqlField, itmParam.CompareOperator, curParamVal.Replace(",", "','"));
                                                }
                                                break;
                                            }
                                        case "CONTAIN":
                                            {
                                                // CONTAIN and NOTCONTAIN test whether the value
                                                // occurs anywhere in the field through a LIKE
                                                // pattern.
                                                builderWherePart.AppendFormat("{0} like '%{1}%'", sqlField, curParamVal);
                                                break;
                                            }
                                        case "NOTCONTAIN":
                                            {
                                                builderWherePart.AppendFormat("{0} not like '%{1}%'", sqlField, curParamVal);
                                                break;
                                            }
                                        default:
                                            // Any other operator text is inserted as given between
                                            // the field and the value.
                                            if (itmParam.Parameter.Type == 3 || itmParam.Parameter.Type == 8)
                                            {
                                                builderWherePart.AppendFormat("{0} {1} {2}", sqlField, itmParam.CompareOperator, ToNumericLiteral(curParamVal));
                                            }
                                            else if (itmParam.Parameter.Type == 4 && itmParam.CompareOperator == "<=")
                                            {
                                                // As with BETWEEN, a "<=" date with no time part is
                                                // stretched to the end of that day.
                                                var strVal = curParamVal;
                                                var dtVal = Convert.ToDateTime(curParamVal);
                                                if ((dtVal.Hour + dtVal.Minute + dtVal.Second) == 0)
                                                {
                                                    strVal = Convert.ToDateTime(curParamVal).ToString("yyyy-MM-dd") + " 23:59:59";
                                                }
                                                builderWherePart.AppendFormat("{0} {1} '{2}'", sqlField, itmParam.CompareOperator, strVal);
                                            }
                                            else
                                            {
                                                builderWherePart.AppendFormat("{0} {1} '{2}'", sqlField, itmParam.CompareOperator, curParamVal);
                                            }
                                            break;
                                    }
                                    wheres.Add(builderWherePart.ToString());
                                }
                            }
                        }
                    }
                    // A key gets no value when no condition was built or when useOutCondition was
                    // cleared.
                    if (wheres.Count > 0)
                    {
                        if (useOutCondition)
                        {
                            var where = string.Join(" AND ", wheres);
                            // The last display argument names the select definition that supplies
                            // the result column and fetch type; an unknown name gives 0.
                            var last = functinArgsDsiplay.Last();
                            if (executeSvc.FunctionElement.SQLSelects.ContainsKey(last))
                            {
                                var selectDef = executeSvc.FunctionElement.SQLSelects[last];
                                string strsum = string.Empty;
                                if (memoryDt != null)
                                {
                                    /*
                                     * 类型:
                                     * 自定义函数  直接取价目数据 不用聚合
                                     * 取值方式（求和、计数、最大值、最小值、固定）
                                        FetchType 
                                        求和Sum(1)
                                        计数Count(2)
                                        Max(3)
                                        Min(4)
                                        CifFix(5)
                                    */
                                    if (KDSReportEntity.OuterFunc.CustomFunc.PriceTable.Contains(executeSvc.FunctionElement.DataSourceFormId))
                                    {
                                        // Price table data is taken as the column value itself
                                        // without aggregation, with null read as 0.
                                        strsum = string.Format("IFNULL({0},0)", selectDef.SelectKey);

                                    }
                                    else
                                    {
                                        // Sum and count are wrapped in IFNULL so an empty match
                                        // gives 0; MAX, MIN and the plain column can return
                                        // nothing, which is turned into 0 below.
                                        switch (selectDef.FetchType)
                                        {
                                            case 1:
                                                strsum = string.Format("IFNULL(SUM(IFNULL({0},0)),0)", selectDef.SelectKey);
                                                break;
                                            case 2:
                                                strsum = string.Format("IFNULL(COUNT(IFNULL({0},0)),0)", selectDef.SelectKey);
                                                break;
                                            case 3:
                                                strsum = string.Format("MAX({0})", selectDef.SelectKey);
                                                break;
                                            case 4:
                                                strsum = string.Format("MIN({0})", selectDef.SelectKey);
                                                break;
                                            case 5:
                                                strsum = string.Format("{0}", selectDef.SelectKey);
                                                break;
                                            default:
                                                strsum = string.Format("IFNULL(SUM(IFNULL({0},0)),0)", selectDef.SelectKey);
                                                break;
                                        }
                                    }
                                    // Compute evaluates the expression over the rows that satisfy
                                    // all joined conditions.
                                    var tmpObjData = memoryDt.Compute(strsum, where);
                                    if (tmpObjData.IsNullOrEmptyOrWhiteSpace())
                                    {
                                        tmpObjData = 0;
                                    }
                                    decimal decData = 0;
                                    // Numeric results are stored as decimal, e.g. text "12.5"
                                    // becomes 12.5m; a result that does not parse, such as a date
                                    // from MAX, is stored as returned.
                                    if (decimal.TryParse(tmpObjData.ToString(), out decData))
                                    {
                                        customFuncData.Add(itmCurFunc.Key, decData);
                                    }
                                    else
                                    {
                                        customFuncData.Add(itmCurFunc.Key, tmpObjData);
                                    }
                                }
                                else
                                {
                                    // Without the memory database the same choices are made with
                                    // DataTable.Select and LINQ; retObj stays 0 when nothing sets
                                    // it.
                                    object retObj = 0;
                                    if (KDSReportEntity.OuterFunc.CustomFunc.PriceTable.Contains(executeSvc.FunctionElement.DataSourceFormId))
                                    {
                                        var selectRows = dtFuncData.Select(where, "t1_FEFFECTIVEDATE DESC");
                                        if (selectRows.Count() > 0)
                                        {
                                            // Price tables take the matching row with the newest
                                            // effective date.
                                            retObj = selectRows[0][selectDef.SelectKey];
                                        }
                                    }
                                    else
                                    {
                                        switch (selectDef.FetchType)
                                        {
                                            case 1:
                                                // Null cells count as 0 in the sum, while the count
                                                // includes matching rows whether or not the column
                                                // is null.
                                                retObj = dtFuncData.Select(where).Sum(p => p.IsNull(selectDef.SelectKey) ? 0 : Convert.ToDecimal(p[selectDef.SelectKey]));
                                                break;
                                            case 2:
                                                retObj = dtFuncData.Select(where).Count();
                                                break;
                                            case 3:
                                                // Nulls are dropped before Max and Min.
                                                retObj = dtFuncData.Select(where).Where(p => !p.IsNull(selectDef.SelectKey)).Max(p => p[selectDef.SelectKey]);
                                                break;
                                            case 4:
                                                retObj = dtFuncData.Select(where).Where(p => !p.IsNull(selectDef.SelectKey)).Min(p => p[selectDef.SelectKey]);
                                                break;
                                            case 5:
                                                // The fixed fetch returns the value from the first
                                                // matching row in the order Select gives.
                                                var tmpData = dtFuncData.Select(where);
                                                if (tmpData.Count() > 0)
                                                {
                                                    retObj = tmpData[0][selectDef.SelectKey];
                                                }
                                                break;
                                            default:
                                                retObj = dtFuncData.Select(where).Sum(p => Convert.ToDecimal(p[selectDef.SelectKey]));
                                                break;
                                        }
                                    }
                                    // A null or blank result becomes 0 before it is stored.
                                    if (retObj.IsNullOrEmptyOrWhiteSpace())
                                    {
                                        retObj = 0;
                                    }
                                    customFuncData.Add(itmCurFunc.Key, retObj);
                                }
                            }
                            else
                            {
                                customFuncData.Add(itmCurFunc.Key, 0);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (memoryDt != null)
                {
                    memoryDt.Dispose();
                }
            }
            return customFuncData;
        }
        /// <summary>
        /// Text that parses as an invariant-culture decimal is written bare, so "1,5" is not
        /// numeric and "1e3" becomes 1000. Anything else is written as a quoted string; its
        /// single quotes were already doubled with the parameter's value.
        /// </summary>
        private static string ToNumericLiteral(string value)
        {
            decimal number;
            if (decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // Invariant formatting keeps '.' as the separator whatever the thread culture, and
                // the parsed scale survives, so "2.50" is written as 2.50.
                return number.ToString(CultureInfo.InvariantCulture);
            }
            return "'" + value + "'";
        }

        /// <summary>
        /// Turns profit center numbers into ids using the lookup tagged with the given index. If no
        /// lookup carries that index, an empty list is returned.
        /// </summary>
        private List<string> ConvertNumberToId(int index, string[] val, List<Tuple<int, Dictionary<long, string>>> profitCenterOrGroup)
        {
            List<string> retdata = new List<string>();
            var targetDics = profitCenterOrGroup.Where(p => p.Item1 == index).Select(w => w.Item2).FirstOrDefault();
            if (targetDics == null) { return retdata; }
            foreach (var itmId in val)
            {
                string numberRange1 = string.Empty;
                string numberRange2 = string.Empty;
                // Each entry is either "from:to" or one number. "A:A" collapses to a single number
                // through Distinct, and a lone number is used as both ends of the range.
                if (itmId.Contains(":"))
                {
                    var range = itmId.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
                    if (range.Length > 1)
                    {
                        numberRange1 = range[0];
                        numberRange2 = range[1];
                    }
                    else
                    {
                        numberRange1 = range[0];
                        numberRange2 = range[0];
                    }
                }
                else
                {
                    numberRange1 = itmId;
                    numberRange2 = itmId;
                }
                // The range is expanded into detail profit center numbers before matching.
                var realIds = KDSCalSvcCommonFunction.GetDetailProfitCenterNumber(_ctx, numberRange1, numberRange2).Distinct();
                foreach (var detailProfitCenterNumber in realIds)
                {//根据Number相等或者以num.开头查出ID
                    // An id matches when its number equals the detail number or starts with it
                    // plus a dot, so "01" picks "01" and "01.02" but not "012". Ids of 0 or below
                    // are skipped.
                    retdata.AddRange(targetDics.Where(p => (p.Value == detailProfitCenterNumber || p.Value.StartsWith(string.Format("{0}.", detailProfitCenterNumber))) && p.Key > 0).Select(w => w.Key.ToString()));
                }

            }
            return retdata;


        }

    }
}
