/*
 * Evaluates one report formula function, either as a single value or as a batch of rows, for the
 * function definition held in FunctionElement. Const and Date are answered directly from the
 * arguments. Data-service functions are handed to a freshly created AbstractCustomServicePlugIn.
 * All other types pick a result column, resolve the profit-center, material-group and
 * customer-group ranges into ID lists on FunctionElement, build SQL through FunctionElement and
 * run it. FunctionElement is shared, mutable state: each entry point writes ProfitCenterData,
 * ProfitCenterIds and the detail ID lists onto it before asking it to build SQL or a filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Core.Log;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Plugin;
using Kingdee.BOS.BusinessEntity.ServiceHelper;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using CustomFunc = Kingdee.BOS.KDSReportEntity.OuterFunc.CustomFunc;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 系统预置的（自定义函数）取数服务
    /// </summary>
    public class CustomFunctionService : IFunctionDataService
    {
        /// <summary>
        /// Report settings passed through to SetDefaultValue, the SQL builders and the data-service
        /// plug-in; it is not read directly here.
        /// </summary>
        public ReportProperty ReportProperty { get; set; }
        /// <summary>
        /// 函数对象
        /// </summary>
        public FunctionElement FunctionElement { get; set; }
        /// <summary>
        /// 获取单个值
        /// </summary>
        /// <param name="ctx">context</param>
        /// <param name="kdsContext">运行时的环境</param>
        /// <param name="args">运行时值好的参数</param>
        /// <returns></returns>
        public object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            if (FunctionElement == null)
            {
                throw new KDException("", "FunctionElement is null!"); //函数非空!
            }
            // Const returns its first argument unchanged as the value, or null when no arguments
            // are given, without touching the database.
            if (FunctionElement.Name.EqualsIgnoreCase("Const"))
            {
                if (args != null && args.Count() > 0)
                {
                    return args[0];
                }
                return null;
            }

            // 内置函数返回值列位置，只有一个：FetchSigleValue返回值列
            if (FunctionElement.Params.ContainsKey("@ReturnValPos") && FunctionElement.Params.Count == args.Length + 1)
            {
                // When @ReturnValPos is defined and the caller passed one argument fewer than the
                // definition, the array is widened by one and the last slot gets "0". For example,
                // 3 defined params and 2 args give {a0, a1, "0"}.
                string[] newArgs = new string[FunctionElement.Params.Count];
                for (int i = 0; i < args.Length; i++)
                {
                    newArgs[i] = args[i];
                }

                // 若参数比定义少一个，并且是不确定参数；则说明根据公式把最后一个作为DataType，可不录
                newArgs[args.Length] = "0";
                args = newArgs;
            }

            // 判断返回值列个数是否>1;设置只有一个时，不需要加返回值列参数，编辑框单独处理
            var IsNeedPosVal = !FunctionElement.Params.ContainsKey("@ReturnValPos") && FunctionElement.SQLSelects.Count > 1;

            // 解决如USER函数，未传参数；默认值，参数赋值
            string[] defalutArgs = FunctionElement.SetDefaultValue(ctx, args, ReportProperty);
            // Date is evaluated from the raw args, not the defaulted ones, so it needs at least
            // three arguments. A string that does not parse yields null rather than an error.
            if (FunctionElement.Name.EqualsIgnoreCase("Date"))
            {
                DateTime result = DateTime.MinValue;
                if (DateTime.TryParse(string.Format("{0}-{1}-{2}", args[0], args[1], args[2]), out result) == true)
                {
                    return result;
                }
                else
                {
                    return null;
                }
            }

            // 取数服务
            if (FunctionElement.FunctionType == FunctionTypeEnum.DataService)
            {
                // Data-service functions need both a configured class name and a resolved type;
                // each missing piece raises its own localized KDException.
                if (string.IsNullOrWhiteSpace(FunctionElement.DataServiceClass))
                {
                    throw new KDException("", string.Format(ResManager.LoadKDString("自定义取数函数{0}未配置相应的取数实现类!", "002407000001280", SubSystemType.BOS), FunctionElement.Name));
                }
                if (FunctionElement.DataServiceType == null) // 实现类不存在
                {
                    throw new KDException("", string.Format(ResManager.LoadKDString("自定义取数函数{0}未找到取数实现类：{1}!", "002407000001281", SubSystemType.BOS), FunctionElement.Name, FunctionElement.DataServiceClass));
                }
                // A new plug-in instance is created on every call, so no plug-in state carries
                // over between evaluations. A type that does not derive from
                // AbstractCustomServicePlugIn makes the cast return null, which is reported below.
                var plugRun = Activator.CreateInstance(FunctionElement.DataServiceType) as AbstractCustomServicePlugIn;
                if (plugRun == null)
                {
                    throw new KDException("", ResManager.LoadKDString("自定义取数实现类的基类不是：AbstractCustomServicePlugIn!", "002407000003828", SubSystemType.BOS));
                }

                // The count check uses args after the optional "0" padding, not the defaulted
                // array. It must fall within [MinArgs, MaxArgs] inclusive.
                if (args.Count() < plugRun.MinArgs || args.Count() > plugRun.MaxArgs)
                {
                    throw new KDException("", string.Format(ResManager.LoadKDString("函数{0}设置的参数个数与取数接口定义的参数个数不一致。", "002407000003829", SubSystemType.BOS), FunctionElement.Name));
                }

                // The contexts and definitions are assigned before SetDefaultValue and Validate,
                // because those calls run on this plug-in instance after the assignments. The
                // defaulted args then go through SetDefaultValue, Validate and GetFunctionValue in
                // that order.
                plugRun.Context = ctx;
                plugRun.KDSContext = kdsContext;
                plugRun.FunctionElement = FunctionElement;
                plugRun.ReportProperty = ReportProperty;

                // 需要再次SetDefaultValue,大写数值问题
                plugRun.SetDefaultValue(defalutArgs);

                // 先校验是否正确
                plugRun.Validate(defalutArgs);

                // 取数
                return plugRun.GetFunctionValue(ctx, kdsContext, defalutArgs);
            }

            #region 获取ItemDataTypeNumber对应的ColKeyName

            // strRptSql ends up as the key of the SQLSelects entry that BuildSigleFullSQL should
            // return. It stays empty for types not handled below.
            string strRptSql = string.Empty;
            IEnumerable<KeyValuePair<string, FunctionFetchProperty>> fetchSelects = FunctionElement.SQLSelects;

            // 是否填充结果列
            if (FunctionElement.FunctionType.In(FunctionTypeEnum.CostDetail, FunctionTypeEnum.CostTotal, FunctionTypeEnum.BalanceSheet))
            {
                // For cost detail, cost total and balance sheet functions, the last argument names
                // an item data type. For example, a last arg "B" selects the first select whose
                // ItemDataTypeNumber equals "b", ignoring case.
                strRptSql = fetchSelects.Where(p => p.Value.ItemDataTypeNumber.EqualsIgnoreCase(args.Last().ToString())).Select(k => k.Key).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(strRptSql))
                {
                    // No matching column gives 0 without running any query.
                    return 0;
                }
            }

            if (FunctionElement.FunctionType == FunctionTypeEnum.Custom)
            {
                int resultFillPos = FunctionElement.SQLSelects.Count;
                // The first select key is used when there is only one select, or when more than
                // one select exists but no @ReturnValPos parameter is defined. Otherwise the last
                // argument picks the column.
                if (resultFillPos == 1 || IsNeedPosVal == true)
                {
                    strRptSql = FunctionElement.SQLSelects.First().Key;
                }
                else
                {
                    // 填充返回值列位置
                    string resultFill = args[args.Length - 1];
                    // An empty last argument means column 0. A non-numeric value makes
                    // Convert.ToInt32 throw a FormatException.
                    int resultFillPosindex = resultFill.IsNullOrEmptyOrWhiteSpace() ? 0 : Convert.ToInt32(resultFill);
                    if (resultFillPosindex < 0)
                    {
                        // Out-of-range positions return a localized text starting with "#" as the
                        // cell value instead of throwing. With 3 selects, "2" is accepted and "3"
                        // returns the second message.
                        return ResManager.LoadKDString("# 返回值列位置不能小于0", "002407030040098", SubSystemType.BOS);
                    }
                    if (resultFillPosindex >= resultFillPos)
                    {
                        return ResManager.LoadKDString("# 返回值列位置大于返回值个数", "002407030040099", SubSystemType.BOS);
                    }
                    strRptSql = resultFillPosindex.ToString();
                }
            }
            #endregion

            // Only the first BD_ProfitCenter parameter is used, giving a start/end number pair
            // that is expanded into profit center data and detail IDs.
            var profitCenterNumber = GetProfitCenterNumber(defalutArgs);
            var profitCenterData = KDSCalSvcCommonFunction.GetProfitCenterData(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2);
            var profitCenterIds = KDSCalSvcCommonFunction.GetDetailProfitCenterId(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2, profitCenterData);
            if (profitCenterIds.Count() > 0)
            {
                // These properties are overwritten only when at least one ID is found, so values
                // left by an earlier call on the same FunctionElement remain otherwise. The
                // material and customer ID lists below are always reassigned.
                FunctionElement.ProfitCenterData = profitCenterData;
                FunctionElement.ProfitCenterIds = profitCenterIds;
            }
            FunctionElement.DetailMaterialIds = GetDetailMaterialIdList(ctx, defalutArgs);
            FunctionElement.DetailCustomerIds = GetDetailCustomerIdList(ctx, defalutArgs);

            List<SqlParam> sqlParams;
            // The SQL builder reads the ID lists just set on FunctionElement and returns the
            // parameters it uses through sqlParams. An empty SQL means there is nothing to query,
            // so the value is 0.
            string strSqlResult = FunctionElement.BuildSigleFullSQL(ctx, strRptSql, defalutArgs, ReportProperty, out sqlParams);
            if (strSqlResult.IsNullOrEmptyOrWhiteSpace())
            {
                return 0;
            }
            // When a real profit center ID is present, the department permission parameter is
            // replaced by the departments of that profit-center range. The new parameter is
            // appended at the end of the list.
            if (profitCenterIds.Any(p => p > 0))
            {
                if (sqlParams.Any(p => p.Name == "@ParamFDeptID"))
                {
                    //核算范围需要取其对应的部门，将这部分部门也加进权限范围内
                    var paramFDeptIDValue = KDSCalSvcCommonFunction.GetProfitCenterDeptId(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2);
                    sqlParams.Remove(sqlParams.Single(p => p.Name == "@ParamFDeptID"));//在权限控制时，会按顺序读取本参数，因此先移除原被核算范围覆盖的权限参数
                    //同时加入参数
                    sqlParams.Add(new SqlParam("@ParamFDeptID", KDDbType.udt_inttable, paramFDeptIDValue));
                }
            }

            // For price-table sources, rows are sorted newest effective date first so the scalar
            // read below takes the latest price.
            if (CustomFunc.PriceTable.Contains(FunctionElement.DataSourceFormId))
            {
                strSqlResult += " order by t1.FEFFECTIVEDATE desc";
            }
            // ExecuteScalar yields the first column of the first row as a string. Empty means 0,
            // numeric text becomes decimal, and any other text is returned as is, so callers may
            // receive int, decimal or string.
            var strReport = DBUtils.ExecuteScalar(ctx, strSqlResult, string.Empty, sqlParams.ToArray());
            if (string.IsNullOrWhiteSpace(strReport))
            {
                return 0;
            }
            if (strReport.IsNumeric())
            {
                return Convert.ToDecimal(strReport);
            }
            return strReport;
        }

        /// <summary>
        /// 获取取数Sql
        /// </summary>
        public string BuilderFilter(Context ctx, StringBuilder sb, string[] defalutArgs)
        {
            // Prepares FunctionElement the same way as GetFunctionValue (profit center, material
            // and customer IDs) and then lets it append the filter to sb.
            var profitCenterNumber = GetProfitCenterNumber(defalutArgs);
            var profitCenterData = KDSCalSvcCommonFunction.GetProfitCenterData(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2);
            var profitCenterIds = KDSCalSvcCommonFunction.GetDetailProfitCenterId(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2, profitCenterData);
            if (profitCenterIds.Count() > 0)
            {
                FunctionElement.ProfitCenterData = profitCenterData;
                FunctionElement.ProfitCenterIds = profitCenterIds;
            }
            FunctionElement.DetailMaterialIds = GetDetailMaterialIdList(ctx, defalutArgs);
            FunctionElement.DetailCustomerIds = GetDetailCustomerIdList(ctx, defalutArgs);
            // ReplaceParamValue rewrites defalutArgs in place, so the caller's array holds
            // internal IDs instead of numbers afterwards.
            ReplaceParamValue(ctx, defalutArgs);
            return FunctionElement.BuildFilter(sb, defalutArgs);
        }
        /// <summary>
        /// 针对参数为编码时，获取内码替换参数值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="defalutArugs"></param>
        private void ReplaceParamValue(Context ctx, string[] defalutArugs)
        {
            // Params are walked in dictionary order and matched to defalutArugs by position, so
            // the array needs at least as many entries as there are Params.
            int i = 0;
            FunctionParamProperty parameProperty;
            string value;

            foreach (var item in FunctionElement.Params)
            {
                parameProperty = item.Value;

                value = defalutArugs[i].ToString();

                // Only parameters whose Parameter.Type is 1 and whose value is non-blank are
                // translated; all others keep their value.
                if (parameProperty.Parameter.Type == 1 && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
                {
                    if (value.ToString().Contains(","))
                    {
                        // A comma list such as "01,02" is translated as a whole and joined back
                        // with commas. The IDs come back in ascending ID order, so their order and
                        // count need not match the input numbers.
                        List<string> strValue = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                        List<string> FindIdResult = getMetaDataId(ctx, parameProperty.Parameter.ObjectKey, parameProperty.Parameter.PKFieldName, parameProperty.Parameter.NumberFieldName, strValue);
                        if (FindIdResult.Count > 0)
                        {
                            defalutArugs[i] = string.Join(",", FindIdResult);
                        }
                    }
                    else if (value.ToString().Contains(":"))
                    {
                        // A range such as "01:05" is translated endpoint by endpoint and rejoined
                        // with ":". Because the lookup sorts by ID, the endpoints may come back in
                        // ID order rather than as given.
                        List<string> strValue = value.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                        List<string> FindIdResult = getMetaDataId(ctx, parameProperty.Parameter.ObjectKey, parameProperty.Parameter.PKFieldName, parameProperty.Parameter.NumberFieldName, strValue);
                        if (FindIdResult.Count > 0)
                        {
                            defalutArugs[i] = string.Join(":", FindIdResult);
                        }
                    }
                    else
                    {
                        // A single number takes the first found ID. When nothing is found, the
                        // original value is kept in every branch.
                        List<string> FindIdResult = getMetaDataId(ctx, parameProperty.Parameter.ObjectKey, parameProperty.Parameter.PKFieldName, parameProperty.Parameter.NumberFieldName, new List<string>() { value });
                        if (FindIdResult.Count > 0)
                        {
                            defalutArugs[i] = FindIdResult.FirstOrDefault();
                        }
                    }
                }
                i++;
            }
        }
        /// <summary>
        /// Looks up the primary key values of form strFormId whose number field is in the given
        /// list, through the query service, and returns them as strings.
        /// </summary>
        private List<string> getMetaDataId(Context ctx, string strFormId, string fid, string fnumber, List<string> fnumbervalue)
        {
            List<string> result = new List<string>();
            string strSelect = fid;
            // Builds "fnumber IN ('a','b')" with each single quote in a value doubled. For
            // example, ["01","O'K"] gives "FNumber IN ('01','O''K')".
            string strWhere = string.Format("{0} IN ('{1}')", fnumber, string.Join("','", fnumbervalue.Select(v => v == null ? v : v.Replace("'", "''"))));
            // Rows are ordered by the key field ascending, which decides the order of the returned
            // IDs.
            string strOrderBy = string.Format("{0} ASC", fid);
            DataTable tableList = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, strFormId, strSelect, strWhere, strOrderBy);
            if (tableList != null && tableList.Rows.Count > 0)
            {
                for (int i = 0; i < tableList.Rows.Count; i++)
                {
                    result.Add(Convert.ToString(tableList.Rows[i][0]));
                }
            }
            return result;
        }

        /// <summary>
        /// 批量获取值
        /// </summary>
        /// <param name="ctx">服务上下文</param>
        /// <param name="kdsContext">运行时的环境</param>
        /// <param name="args">运行时值好的参数</param>
        /// <returns></returns>
        public DataTable GetFunctionData(Context ctx, KDSContext kdsContext, List<string[]> args)
        {
            // Batch version of GetFunctionValue: every element of args is one formula call, and a
            // single SQL built by BuildBatchFullSQL returns all their rows. parameterRowIndex
            // receives per-parameter index maps from the builder and may be reordered below.
            List<Tuple<int, Dictionary<long, string>>> parameterRowIndex = new List<Tuple<int, Dictionary<long, string>>>();

            // 取数SQL语句
            var dt = new DataTable();
            //UseSystemVariale
            List<string[]> defalutArgs = new List<string[]>();
            // Defaults are applied to each call's arguments separately, giving one defaulted array
            // per input row in the same order.
            foreach (string[] arg in args)
            {
                defalutArgs.Add(FunctionElement.SetDefaultValue(ctx, arg, ReportProperty));
            }

            List<SqlParam> sqlParams;
            List<string> strRptSqls = new List<string>();
            if (FunctionElement.FunctionType == FunctionTypeEnum.CostDetail || FunctionElement.FunctionType == FunctionTypeEnum.CostTotal || FunctionElement.FunctionType == FunctionTypeEnum.BalanceSheet)
            {
                //  核算明细表取数函数的获取列非完全相同
                foreach (string[] arg in args)
                {
                    // For cost and balance types, each call contributes the select keys whose
                    // ItemDataTypeNumber matches its last argument. The union of these keys
                    // becomes the column list.
                    var fetchSelects = FunctionElement.SQLSelects;
                    var fetch = fetchSelects.Where(p => p.Value.ItemDataTypeNumber.EqualsIgnoreCase(arg.Last())).ToList<KeyValuePair<string, FunctionFetchProperty>> ();
                    if (fetch != null && fetch.Count > 0)
                    {
                        strRptSqls.AddRange(fetch.Select(o => o.Key).Distinct());
                    }
                }

                // 若没有匹配到任何列，不需要处理直接返回
                if (strRptSqls.Count == 0)
                {
                    // None of the calls matched a column, so an empty DataTable with no columns is
                    // returned and no SQL is built.
                    return dt;
                }
            }
            if (strRptSqls.Count == 0)
            {
                // Every other function type queries all select columns.
                strRptSqls = FunctionElement.SQLSelects.Keys.ToList();
            }

            // The profit-center range is gathered across all calls, so one range covering every
            // requested number is used for the whole batch.
            var profitCenterNumber = GetProfitCenterNumber(FunctionElement.Params, defalutArgs);
            var profitCenterData = KDSCalSvcCommonFunction.GetProfitCenterData(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2);
            var profitCenterIds = KDSCalSvcCommonFunction.GetDetailProfitCenterId(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2, profitCenterData);
            if (profitCenterIds.Count() > 0)
            {
                FunctionElement.ProfitCenterData = profitCenterData;
                FunctionElement.ProfitCenterIds = profitCenterIds;
            }
            // Duplicate keys collected from several calls are removed before the SQL is built. An
            // empty SQL returns the empty table.
            string strSqlResult = FunctionElement.BuildBatchFullSQL(ctx, strRptSqls.Distinct().ToList(), defalutArgs, ReportProperty, out sqlParams, out parameterRowIndex);
            if (strSqlResult.IsNullOrEmptyOrWhiteSpace())
            {
                return dt;
            }
            if (profitCenterIds.Any(p => p > 0))
            {
                if (sqlParams.Any(p => p.Name == "@ParamFDeptID"))
                {
                    //核算范围需要取其对应的部门，将这部分部门也加进权限范围内，并找到原来的参数的位置（参数列表中，FDeptID在ProfitCenter之前）
                    var cursindex = GetCurIndexByName(sqlParams, "@ParamFDeptID");

                    // cursindex is the 1-based position of @ParamFDeptID taken before removal. The
                    // department map returned here replaces the builder's map for that parameter.
                    Dictionary<long, string> profitCenterDeptMap = new Dictionary<long, string>();
                    var paramFDeptIDValue = KDSCalSvcCommonFunction.GetProfitCenterDeptId(ctx, profitCenterNumber.Item1, profitCenterNumber.Item2, out profitCenterDeptMap);
                    sqlParams.Remove(sqlParams.Single(p => p.Name == "@ParamFDeptID"));//在权限控制时，会按顺序读取本参数，因此先移除原被核算范围覆盖的权限参数
                                                                                       //同时加入参数

                    sqlParams.Add(new SqlParam("@ParamFDeptID", KDDbType.udt_inttable, paramFDeptIDValue));

                    // The parameterRowIndex entry that refers to the old position is moved to the
                    // end with the new department map, matching the re-added parameter that now
                    // sits last in sqlParams. Only the first such entry is moved.
                    for (int i = 0; i < parameterRowIndex.Count; i++)
                    {
                        if (parameterRowIndex[i].Item1 == cursindex)
                        {
                            //上面新增的这行要Concat到后面去，因为如果Concat在当前权限ID之前的话，会导致和新的权限参数出现顺序不符合
                            parameterRowIndex.Remove(parameterRowIndex[i]);
                            parameterRowIndex.Add(new Tuple<int, Dictionary<long, string>>(cursindex, profitCenterDeptMap));
                            break;
                        }
                    }
                }
            }

            if (CustomFunc.PriceTable.Contains(FunctionElement.DataSourceFormId))
            {
                strSqlResult += " order by t1.FEFFECTIVEDATE desc";
            }
            // Returns the first result table of the batch query; its columns are whatever
            // BuildBatchFullSQL selected.
            return DBUtils.ExecuteDataSet(ctx, strSqlResult, sqlParams).Tables[0];
        }

        private int GetCurIndexByName(List<SqlParam> sqlParams, string name)
        {
            for (int i = 0; i < sqlParams.Count; i++)
            {
                if (sqlParams[i].Name.EqualsIgnoreCase(name))
                {
                    return i + 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// 获取到指定参数的编码，兼容范围参数
        /// </summary>
        /// <param name="Params"></param>
        /// <param name="args"></param>
        /// <param name="formId"></param>
        /// <returns>
        /// (item1=维度编码开始值，item2=维度编码结束值，item3=比较运算符)
        /// </returns>
        private Tuple<string, string, string> GetSpecialParamNumber(Dictionary<string, FunctionParamProperty> Params, object[] args, string formId)
        {
            // Finds the first parameter whose ParameterId entry has ObjectKey equal to formId and
            // reads its positional argument as "start:end". It returns (start, end,
            // CompareOperator), with end equal to start for a single value.
            int i = 0;
            FunctionParamProperty paraMeter;

            foreach (var item in Params)
            {
                paraMeter = item.Value;

                DynamicObject paramEntry = paraMeter.ParamEntry["ParameterId"] as DynamicObject;
                if (paramEntry != null)
                {
                    object obj = paramEntry["ObjectKey"];
                    if (obj != null && obj.ToString() == formId)
                    {
                        // Only ":" separates the range here, so an "IN" list such as "01,03" stays
                        // whole in Item1. "02:07" gives ("02", "07").
                        string[] numBerArr = args[i].ToString().Split(':');
                        if (numBerArr.Length > 1)
                        {
                            return new Tuple<string, string, string>(numBerArr[0], numBerArr[1], paraMeter.CompareOperator);
                        }
                        else
                        {
                            //只有单个参数值时，开始值与结束值相同
                            return new Tuple<string, string, string>(numBerArr[0], numBerArr[0], paraMeter.CompareOperator);
                        }
                    }
                }
                i++;
            }
            // Without a matching parameter the result is ("", "", "="), which the callers treat as
            // no filter.
            return new Tuple<string, string, string>("", "", "=");
        }
        /// <summary>
        /// 获取取数物料设置中范围过滤掉的明细物料列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="defalutArgs"></param>
        /// <returns></returns>
        public IEnumerable<long> GetDetailMaterialIdList(Context ctx, string[] defalutArgs)
        {
            // Resolves the material-group parameter into group IDs and then into material IDs.
            // Blank start and end return an empty array and run no query.
            Tuple<string, string, string> materialNumbers = GetSpecialParamNumber(FunctionElement.Params, defalutArgs, "AMB_MaterialGroup");
            string strMaterialNumbersStart = materialNumbers.Item1;
            string strMaterialNumbersEnd = materialNumbers.Item2;
            //若两者都为空，则不需要去取公式明细的存货物料组ID列表
            if (strMaterialNumbersStart.IsNullOrEmptyOrWhiteSpace() && strMaterialNumbersEnd.IsNullOrEmptyOrWhiteSpace())
            {
                return new long[0];
            }
            //核算项目类型“物料组”在数据表中
            var idList = GetDetailGroupId(ctx, "T_BD_MATERIALGROUP", materialNumbers);
            return GetDetailMaterialIdList(ctx, idList);
        }
        /// <summary>
        /// 根据物料组ID列表获取物料ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstGroupId">物料组ID列表</param>
        /// <returns></returns>
        private IEnumerable<long> GetDetailMaterialIdList(Context ctx, IEnumerable<long> lstGroupId)
        {
            // An empty group list returns at once; an empty table parameter is never sent.
            if (lstGroupId.Count() == 0)
            {
                return new long[0];
            }
            //获取物料组的ID数组
            var arrGroupId = lstGroupId.Distinct().ToArray();
            // The group IDs are passed as a single integer table-valued parameter and joined
            // against, instead of listing each ID in the SQL text. Distinct keeps duplicate groups
            // out of that table.
            string strSql = StringUtils.GetSqlWithCardinality(arrGroupId.Count(), "@Param", 1, true);
            string sql = string.Format("select FMATERIALID from T_BD_MATERIAL INNER JOIN " + strSql + " tt ON FMATERIALGROUP=tt.FID", 1);

            List<SqlParam> paramList = new List<SqlParam>();
            // The parameter name must match the "@Param" used when the join fragment was
            // generated.
            paramList.Add(new SqlParam("@Param", KDDbType.udt_inttable, arrGroupId));
            //查询语句，获取物料组下的物料
            var result = new List<long>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (reader.Read())
                {
                    result.Add(Convert.ToInt64(reader["FMATERIALID"]));
                }
            }
            return result;
        }
        /// <summary>
        /// 获取取数物料设置中范围过滤掉的明细客户列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="defalutArgs"></param>
        /// <returns></returns>
        public IEnumerable<long> GetDetailCustomerIdList(Context ctx, string[] defalutArgs)
        {
            // Same steps as the material version, but for the AMB_CustomerGroup parameter and the
            // T_BD_CUSTOMERGROUP group table.
            Tuple<string, string, string> customerNumbers = GetSpecialParamNumber(FunctionElement.Params, defalutArgs, "AMB_CustomerGroup");
            //若两者都为空，则不需要去取公式明细的客户分组ID列表
            if (customerNumbers.Item1.IsNullOrEmptyOrWhiteSpace() && customerNumbers.Item2.IsNullOrEmptyOrWhiteSpace())
            {
                return new long[0];
            }
            //核算项目类型“客户分组”在数据表中
            var idList = GetDetailGroupId(ctx, "T_BD_CUSTOMERGROUP", customerNumbers);
            return GetDetailCustomerIdList(ctx, idList);
        }
        /// <summary>
        /// Expands customer group IDs into customer IDs through their primary group, using the same
        /// table-parameter join as the material lookup.
        /// </summary>
        private IEnumerable<long> GetDetailCustomerIdList(Context ctx, IEnumerable<long> lstGroupId)
        {
            if (lstGroupId.Count() == 0)
            {
                return new long[0];
            }
            //获取客户分组的ID数组
            var arrGroupId = lstGroupId.Distinct().ToArray();
            string strSql = StringUtils.GetSqlWithCardinality(arrGroupId.Count(), "@Param", 1, true);
            string sql = string.Format("SELECT FCUSTID FROM T_BD_CUSTOMER INNER JOIN " + strSql + " tt ON FPRIMARYGROUP=tt.FID", 1);

            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@Param", KDDbType.udt_inttable, arrGroupId));
            //查询语句，获取客户分组下的客户
            var result = new List<long>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (reader.Read())
                {
                    result.Add(Convert.ToInt64(reader["FCUSTID"]));
                }
            }
            return result;
        }
        /// <summary>
        /// 获取明细分组的主键：物料组或客户分组
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <param name="groupNumbers"></param>
        /// <returns></returns>
        private IEnumerable<long> GetDetailGroupId(Context ctx, string tableName, Tuple<string, string, string> groupNumbers)
        {
            // Only numberStart is required; numberEnd is read only by BETWEEN. A blank start
            // returns an empty list.
            string numberStart = groupNumbers.Item1;
            string numberEnd = groupNumbers.Item2;
            string compareOperator = groupNumbers.Item3;
            if (numberStart.IsNullOrEmptyOrWhiteSpace())
            {
                return new long[0];
            }
            // All rows of the group table are loaded, and the filtering below runs in memory on
            // FNUMBER, FID and FFULLPARENTID.
            var dyData = KDSCalSvcCommonFunction.GetSpecialGroupData(ctx, tableName);
            if (dyData != null && dyData.Count() > 0)
            {
                // func picks the root groups and funcDetail(d, g) decides which rows are included
                // for root g. An operator not listed below leaves func false, so the result is
                // empty.
                Func<DynamicObject, long, bool> funcDetail = (d, g) => { return false; };//明细筛选条件
                Func<DynamicObject, bool> func = d => { return false; };//汇总筛选条件
                if (compareOperator == "=")
                {
                    // The comparisons use string.Compare on the number text, so numbers are
                    // ordered as strings: "10" sorts before "9".
                    func = d => string.Compare(d["FNUMBER"].ToString(), numberStart) == 0;
                }
                if (compareOperator == ">")
                {
                    func = d => string.Compare(d["FNUMBER"].ToString(), numberStart) > 0;
                }
                if (compareOperator == ">=")
                {
                    func = d => string.Compare(d["FNUMBER"].ToString(), numberStart) >= 0;
                }
                if (compareOperator == "<")
                {
                    func = d => string.Compare(d["FNUMBER"].ToString(), numberStart) < 0;
                }
                if (compareOperator == "<=")
                {
                    func = d => string.Compare(d["FNUMBER"].ToString(), numberStart) <= 0;
                }
                if (compareOperator == "<>")
                {
                    func = d => string.Compare(d["FNUMBER"].ToString(), numberStart) == 0;//不等于时，汇总范围条件要与相等取相反的值
                    // For "<>", the roots are the groups equal to numberStart. For each root, the
                    // rows kept are those that are neither that group nor have ".{rootId}" in
                    // their FFULLPARENTID.
                    funcDetail = (d, g) => string.Compare(d["FNUMBER"].ToString(), numberStart) != 0 && !Convert.ToString(d["FFULLPARENTID"]).Contains($".{g}");//不等于时，内容范围条件只能除开本身，不应包含其子集内容
                }
                if (compareOperator == "BETWEEN")
                {
                    func = d => { return string.Compare(d["FNUMBER"].ToString(), numberStart) >= 0 && string.Compare(d["FNUMBER"].ToString(), numberEnd) <= 0; };
                }
                if (compareOperator == "IN")
                {
                    // IN wraps both the list and the candidate in commas so only whole entries
                    // match. ",01,03," contains ",03," but not ",0,".
                    func = d => { return ("," + numberStart + ",").Contains("," + d["FNUMBER"].ToString() + ","); };
                }

                if (compareOperator != "<>")
                {
                    // For the other operators, a row is included when it matches the condition
                    // itself or when its FFULLPARENTID contains ".{rootId}", which adds
                    // descendants of every matched root.
                    funcDetail = (d, g) => { return func(d) || Convert.ToString(d["FFULLPARENTID"]).Contains($".{g}"); };
                }

                // With no root match the method falls through to an empty array. Otherwise the IDs
                // collected for all roots are merged and de-duplicated.
                var rootDataList = dyData.Where(func).ToList();
                if (rootDataList != null && rootDataList.Count > 0)
                {
                    var result = new List<long>();
                    foreach (DynamicObject data in rootDataList)
                    {
                        long groupDataId = Convert.ToInt64(data["FID"]);
                        //其所有参考下属
                        var childIdList = dyData.Where(d => funcDetail(d, groupDataId)).Select(d => Convert.ToInt64(d["FID"])).ToList();
                        result.AddRange(childIdList);
                    }
                    return result.Distinct().ToList();
                }
            }
            return new long[0];
        }

        /// <summary>
        /// 获取利润中心的范围编码
        /// </summary>
        /// <param name="args">传进来的参数值</param>
        /// <returns>
        /// 编码区间
        /// Item1：编码开始值
        /// Item2：编码结束值
        /// </returns>
        public Tuple<string, string> GetProfitCenterNumber(object[] args)
        {
            // Returns the range of the first BD_ProfitCenter parameter whose argument is not null,
            // matching Params to args by position.
            int i = 0;
            FunctionParamProperty paraMeter;

            foreach (var item in FunctionElement.Params)
            {
                paraMeter = item.Value;

                DynamicObject paramEntry = paraMeter.ParamEntry["ParameterId"] as DynamicObject;
                if (paramEntry != null)
                {
                    object obj = paramEntry["ObjectKey"];
                    if (obj != null && Convert.ToString(obj) == "BD_ProfitCenter" && args[i] != null)
                    {
                        // Either ":" or "," separates values, and only the first two parts are
                        // kept. "A,B,C" gives ("A","B"), a single "A" gives ("A","A"), and ":05"
                        // gives ("","05") because empty parts are kept.
                        string[] numBerArr = Convert.ToString(args[i]).Split(new char[] { ':', ',' });
                        if (numBerArr.Length > 1)
                        {
                            return new Tuple<string, string>(numBerArr[0], numBerArr[1]);
                        }
                        else
                        {
                            //只有单个参数值时，取相同的值
                            return new Tuple<string, string>(numBerArr[0], numBerArr[0]);
                        }
                    }
                }
                i++;
            }
            // Without a profit-center argument, ("", "") is passed on to the profit-center
            // lookups.
            return new Tuple<string, string>("", "");
        }
        /// <summary>
        /// 获取利润中心的范围编码
        /// 参数说明，因为需要更改搜索的参数位置，因此非直接的对象
        /// </summary>
        /// <param name="Params">呈现方案参数配置集</param>
        /// <param name="args">参数值集</param>
        /// <returns>
        /// 编码区间
        /// Item1：编码开始值(小值)
        /// Item2：编码结束值(大值)
        /// </returns>
        public Tuple<string, string> GetProfitCenterNumber(Dictionary<string, FunctionParamProperty>  Params, List<String[]> args)
        {
            // Collects every profit-center number from every call and every BD_ProfitCenter
            // parameter, dropping empty parts, so the batch gets one range spanning all of them.
            List<string> strNumbers = new List<string>();
            foreach (string[] arg in args)
            {
                int i = 0;
                foreach (var item in Params)
                {
                    FunctionParamProperty parameter = item.Value;

                    DynamicObject paramEntry = parameter.ParamEntry["ParameterId"] as DynamicObject;
                    if (paramEntry != null)
                    {
                        object obj = paramEntry["ObjectKey"];
                        if (obj != null && Convert.ToString(obj) == "BD_ProfitCenter" && arg[i] != null)
                        {
                            string[] numBerArr = Convert.ToString(arg[i]).Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            strNumbers.AddRange(numBerArr);
                        }
                    }
                    i++;
                }
            }

            string start = string.Empty;
            string end = string.Empty;
            if (strNumbers.Count > 0)
            {
                // The numbers are sorted descending as strings, so the smallest becomes start and
                // the largest becomes end. ["02","05","01"] sorts to ["05","02","01"], giving
                // ("01","05"). With no numbers the result is ("", "").
                var ary = strNumbers.OrderByDescending(w => Convert.ToString(w)).ToArray();
                start = ary[ary.Length - 1];
                end = ary[0];
            }
            return new Tuple<string, string>(start, end);
        }
    }
}
