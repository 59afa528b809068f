/*
 * Resolves a range of profit-center numbers into detail profit-center ids or numbers, and then
 * into department ids. Profit-center rows are sliced by position between the start and end
 * numbers, and group rows are walked down to their detail descendants. Matching rows are split
 * into department-type and cost-center-type entries; cost centers are mapped to related
 * departments through T_CB_CostCenter, and the department ids are widened to every T_BD_DEPARTMENT
 * row sharing their master id. Results are cached in CallContext under keys from GetCacheKey, so
 * repeated calls in the same call context reuse them. Other helpers cache query-service reads,
 * fetch a voucher temporary table through reflection, read user parameters, enforce a
 * report-recalculation time limit and list sub-organizations for an account book.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService
{
    public partial class KDSCalSvcCommonFunction
    {
        /// <summary>
        /// 指定范围的利润中心、引用利润中心、成本中心和其他部门id
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="beginNumber">开始利润中心编码</param>
        /// <param name="endNumber">结束利润中心编码</param>
        /// <returns>指定范围的利润中心、引用利润中心、成本中心和其他部门id</returns>
        public static long[] GetProfitCenterDeptId(Context ctx, string beginNumber, string endNumber,
            out Dictionary<long, string> dctDeptIdNumber)
        {
            // The out parameter must be set before any return, so a cache hit without a stored
            // dictionary leaves it empty.
            dctDeptIdNumber = new Dictionary<long, string>();
            // The id array and the id-to-number dictionary are cached under two keys, the second
            // being this key plus a suffix, so both are restored together on a hit.
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}", beginNumber, endNumber),
                "GetProfitCenterDeptIdNumber");
            string cacheKeyChild = cacheKey + "_DeptIdNumber";
            object obj = CallContext.GetData(cacheKey);
            if (obj != null)
            {
                object objChild = CallContext.GetData(cacheKeyChild);
                if (objChild != null)
                {
                    dctDeptIdNumber = objChild as Dictionary<long, string>;
                }

                // A cached entry of another type makes the as-cast return null rather than throw.
                return obj as long[];
            }

            // The rows are fetched once and passed to both later steps, so the detail ids and the
            // department lookup work on the same row set.
            DynamicObjectCollection ProfitCenterData = GetProfitCenterData(ctx, beginNumber, endNumber);
            List<long> detailIds = GetDetailProfitCenterId(ctx, beginNumber, endNumber, ProfitCenterData);
            //增加成本中心对应部门查询
            long[] result = GetDetailDeptId(ctx, detailIds, ProfitCenterData, out dctDeptIdNumber);
            CallContext.SetData(cacheKey, result);
            CallContext.SetData(cacheKeyChild, dctDeptIdNumber);
            return result;
        }

        public static List<long> GetDetailProfitCenterId(Context ctx, string numberStart, string numberEnd,
            DynamicObjectCollection datas)
        {
            // Both early exits give a list holding a single zero id instead of an empty list.
            if (datas.Count == 0)
                return new List<long>() {0};
            DynamicObject[] selectedDatas = GetSelectedProfitCenter(numberStart, numberEnd, datas);
            if (selectedDatas.Length == 0)
                return new List<long>() {0};
            return AddDetailProfitCenterId(datas, selectedDatas);
        }

        /// <summary>
        /// 获取指定范围的明细利润中心编码
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="numberStart">开始利润中心编码</param>
        /// <param name="numberEnd">结束利润中心编码</param>
        /// <returns>指定范围的明细利润中心编码</returns>
        public static List<string> GetDetailProfitCenterNumber(Context ctx, string numberStart, string numberEnd)
        {
            // Each distinct start and end pair gets its own cache entry.
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}", numberStart, numberEnd),
                "GetDetailProfitCenterNumber");
            object obj = CallContext.GetData(cacheKey);
            if (obj != null)
            {
                return obj as List<string>;
            }

            List<string> result = new List<string>();
            DynamicObjectCollection ProfitCenterData = GetProfitCenterData(ctx, numberStart, numberEnd);
            // With no rows or an empty slice, an empty list is cached and returned.
            if (ProfitCenterData.Count > 0)
            {
                DynamicObject[] selectedDatas = GetSelectedProfitCenter(numberStart, numberEnd, ProfitCenterData);
                if (selectedDatas.Length > 0)
                    result = AddDetailProfitCenterNumber(ProfitCenterData, selectedDatas);
            }

            CallContext.SetData(cacheKey, result);
            return result;
        }

        /// <summary>
        /// 根据利润中心FIDs获取成本中心FID集合
        /// </summary>
        /// <param name="profitCenterids">利润中心FIDs</param>
        /// <returns></returns>
        private static long[] GetCostCenterId(IEnumerable<long> profitCenterids, DynamicObjectCollection ProfitCenterData)
        {
            // With no rows this gives a one-element array holding zero.
            if (ProfitCenterData.Count == 0)
                return new long[1];

            List<long> detailsids = new List<long>();

            foreach (DynamicObject obj in ProfitCenterData)
            {
                string costCenterType = (obj["FCostCenterType"] as string) ?? "";
                // Contains runs once per row, scanning the given id sequence each time.
                if (profitCenterids.Contains(Convert.ToInt64(obj["FProfitCenterId"])))
                {
                    // An empty cost-center type is treated as a cost center, when there is one.
                    if ((costCenterType == "CB_COSTCENTER" || costCenterType == "") && obj["FCostCenterId"] != DBNull.Value)
                    {
                        detailsids.Add(Convert.ToInt64(obj["FCostCenterId"]));
                    }
                }
            }

            // Several rows can name the same cost center, so repeats are removed.
            return detailsids.Distinct().ToArray();
        }

        private static long[] GetCostCenterId(IEnumerable<long> profitCenterids, DynamicObjectCollection ProfitCenterData,
            Dictionary<long, string> deptIdNumber)
        {
            if (ProfitCenterData.Count == 0)
                return new long[1];

            List<long> detailsids = new List<long>();

            foreach (DynamicObject obj in ProfitCenterData)
            {
                string costCenterType = (obj["FCostCenterType"] as string) ?? "";
                if (profitCenterids.Contains(Convert.ToInt64(obj["FProfitCenterId"])))
                {
                    if ((costCenterType == "CB_COSTCENTER" || costCenterType == "") && obj["FCostCenterId"] != DBNull.Value)
                    {
                        // When two rows give the same cost-center id, the later row's number
                        // overwrites the earlier one.
                        long id = Convert.ToInt64(obj["FCostCenterId"]);
                        detailsids.Add(id);
                        deptIdNumber[id] = Convert.ToString(obj["Fnumber"]);
                    }
                }
            }

            return detailsids.Distinct().ToArray();
        }


        /// <summary>
        /// 根据利润中心FIDs获取部门FID集合
        /// </summary>
        /// <param name="profitCenterids">利润中心FIDs</param>
        /// <returns></returns>
        private static long[] GetDetailDeptId(Context ctx, IEnumerable<long> profitCenterids,
            DynamicObjectCollection ProfitCenterData)
        {
            // With no rows the caller gets a single zero id, not an empty array.
            if (ProfitCenterData.Count == 0)
                return new long[1];

            List<long> detailsids = new List<long>();
            List<long> orgIds = new List<long>();
            foreach (DynamicObject obj in ProfitCenterData)
            {
                long orgId = Convert.ToInt64(obj["FOrgId"]);
                orgIds.Add(orgId);
                string costCenterType = (obj["FCostCenterType"] as string) ?? "";
                if (profitCenterids.Contains(Convert.ToInt64(obj["FProfitCenterId"])))
                {
                    // Department-type rows carry the department id itself in FCostCenterId, so it
                    // is used directly.
                    if (costCenterType == "BD_Department")
                    {
                        long id = Convert.ToInt64(obj["FCostCenterId"]);
                        detailsids.Add(id);
                    }
                }
            }


            // Cost-center rows are turned into departments through the FRelation column of each
            // cost center.
            var ids = GetCostCenterId(profitCenterids, ProfitCenterData);
            if (ids.Count() > 0)
            {
                var costcenterDeptIds = GetDeptIdFromCostCenterId(ctx, ids);
                detailsids.AddRange(costcenterDeptIds.Select(cd => cd.Item2));
            }


            // With no ids collected, GetAllDeptId returns a single zero id.
            return GetAllDeptId(ctx, detailsids);
        }
        
        private static long[] GetDetailCheckObjectId(
            Context ctx,
            IEnumerable<long> profitCenterids,
            DynamicObjectCollection ProfitCenterData)
        {
            // With no rows this gives a single zero id.
            if (ProfitCenterData.Count == 0)
                return new long[1];

            List<long> result = new List<long>();
            List<long> detailsids = new List<long>();

            foreach (DynamicObject obj in ProfitCenterData)
            {
                string costCenterType = (obj["FCostCenterType"] as string) ?? "";
                if (profitCenterids.Contains(Convert.ToInt64(obj["FProfitCenterId"])))
                {
                    if (costCenterType == "BD_Department")
                    {
                        long id = Convert.ToInt64(obj["FCostCenterId"]);
                        detailsids.Add(id);
                    }
                }
            }

            // The guard skips GetAllDeptId when there are no department rows, so no zero
            // placeholder is added in that case.
            if (detailsids.Count > 0)
            {
                long[] detailsdept = GetAllDeptId(ctx, detailsids);
                result.AddRange(detailsdept);
            }
            var ids = GetCostCenterId(profitCenterids, ProfitCenterData);
            if (ids.Count() > 0)
            {
                // Unlike GetDetailDeptId, the cost-center ids themselves go into the result,
                // followed by their related departments. The groups are appended in that order and
                // repeats are kept.
                result.AddRange(ids);
                var costcenterDeptIds = GetDeptIdFromCostCenterId(ctx, ids);
                result.AddRange(costcenterDeptIds.Select(d => d.Item2));
            }
            return result.ToArray();
        }

        private static long[] GetDetailDeptId(Context ctx, IEnumerable<long> profitCenterids,
            DynamicObjectCollection ProfitCenterData,out Dictionary<long, string> deptIdNumber)
        {
            // Assigned before the early return, so the caller always gets a dictionary.
            deptIdNumber = new Dictionary<long, string>();

            if (ProfitCenterData.Count == 0)
                return new long[1];

            List<long> detailsids = new List<long>();
            List<long> orgIds = new List<long>();
            foreach (DynamicObject obj in ProfitCenterData)
            {
                long orgId = Convert.ToInt64(obj["FOrgId"]);
                orgIds.Add(orgId);
                string costCenterType = (obj["FCostCenterType"] as string) ?? "";
                if (profitCenterids.Contains(Convert.ToInt64(obj["FProfitCenterId"])))
                {
                    if (costCenterType == "BD_Department")
                    {
                        long id = Convert.ToInt64(obj["FCostCenterId"]);
                        detailsids.Add(id);
                        // Department rows are keyed by their own id, with the row's number as the
                        // value.
                        deptIdNumber[id] = Convert.ToString(obj["Fnumber"]);
                    }
                }
            }


            // This overload also records each cost center's number in deptIdNumber, keyed by the
            // cost-center id.
            var ids = GetCostCenterId(profitCenterids, ProfitCenterData, deptIdNumber);
            if (ids.Count() > 0)
            {
                var costcenterDeptIds = GetDeptIdFromCostCenterId(ctx, ids);
                detailsids.AddRange(costcenterDeptIds.Select(d => d.Item2));
                //处理部门成本中心类型的
                foreach (long id in ids)
                {
                    string costCenterNumber = string.Empty;
                    // A cost center with no recorded number is skipped and keeps no mapping.
                    if (!deptIdNumber.TryGetValue(id, out costCenterNumber))
                        continue;

                    foreach (Tuple<long, long> reCostDepMap in costcenterDeptIds)
                    {
                        if (reCostDepMap.Item1 == id)
                        {
                            // A department already keyed, by another cost center or a department
                            // row, takes the later number.
                            deptIdNumber[reCostDepMap.Item2] = costCenterNumber;

                        }
                    }
                    deptIdNumber.Remove(id);
                }
            }


            // The dictionary is not widened by master id, so department rows added by GetAllDeptId
            // through a shared master have no entry in it.
            return GetAllDeptId(ctx, detailsids);
        }

        private static long[] GetAllDeptId(Context ctx, List<long> lstDeptId)
        {
            // An empty or null list gives a single zero id.
            if (lstDeptId == null || lstDeptId.Count == 0)
                return new long[1];

            long[] deptIds = lstDeptId.Distinct().ToArray();
            // Builds the SQL source for the @DeptIds table parameter, which the query joins as
            // tobj.
            string sqlCondition = StringUtils.GetSqlWithCardinality(deptIds.Length, "@DeptIds", 1, true);
            // Returns every department row whose FMASTERID matches that of any given id. Example:
            // if rows 11 and 35 share master 100, input [11] gives [11, 35].
            string sql = " select D1.FDeptId from T_BD_DEPARTMENT D1 where FMASTERID IN\r\n                             (select distinct FMASTERID from T_BD_DEPARTMENT D2 INNER JOIN " +
                         sqlCondition + " tobj on tobj.FID=D2.FDeptId)";
            List<SqlParam> paras = new List<SqlParam>();
            // The ids travel as one integer-table parameter rather than as literals in the SQL
            // text.
            paras.Add(new SqlParam("@DeptIds", KDDbType.udt_inttable, deptIds));
            return DBUtils.ExecuteEnumerable(ctx, sql, CommandType.Text, paras.ToArray())
                .Select(d => Convert.ToInt64(d[0])).ToArray();
        }

        /// <summary>
        /// Does the same as the list overload but fetches the rows itself, and returns a
        /// one-element zero array when nothing matches.
        /// </summary>
        public static IEnumerable<long> GetDetailProfitCenterId(Context ctx, string numberStart, string numberEnd)
        {
            DynamicObjectCollection datas = GetProfitCenterData(ctx, numberStart, numberEnd);
            if (datas.Count == 0)
                return new long[1];
            DynamicObject[] selectedDatas = GetSelectedProfitCenter(numberStart, numberEnd, datas);
            if (selectedDatas.Length == 0)
                return new long[1];
            return AddDetailProfitCenterId(datas, selectedDatas);
        }

        /// <summary>
        /// Recursive walk: a selected row with a nonzero FProfitDetailId counts as a detail, and
        /// its FProfitCenterId is taken. Any other row is replaced by the rows whose
        /// FParentProfitCenterId equals its id. Children are searched in the full row set, not only
        /// in the slice. Example: group 7 with children 8 (detail) and 9 (group), where 9 has
        /// detail child 10, gives [8, 10].
        /// </summary>
        private static List<long> AddDetailProfitCenterId(DynamicObjectCollection datas,
            DynamicObject[] selectedDatas)
        {
            List<long> profitCenterIds = new List<long>();
            for (int i = 0; i < selectedDatas.Length; i++)
            {
                DynamicObject data = selectedDatas[i];
                // DBNull is checked first because Convert.ToInt64 cannot convert it.
                if (data["FProfitDetailId"] != DBNull.Value && Convert.ToInt64(data["FProfitDetailId"]) != 0)
                    profitCenterIds.Add(Convert.ToInt64(data["FProfitCenterId"]));
                else
                {
                    DynamicObject[] selectedChildren =
                        datas.Where(p => Convert.ToInt64(p["FParentProfitCenterId"]) ==
                                         Convert.ToInt64(data["FProfitCenterId"])).ToArray();
                    // A group row with no children adds nothing.
                    if (selectedChildren.Length == 0)
                        continue;
                    profitCenterIds.AddRange(AddDetailProfitCenterId(datas, selectedChildren));
                }
            }

            return profitCenterIds;
        }

        /// <summary>
        /// Follows the same walk as AddDetailProfitCenterId but collects FNumber values instead of
        /// ids.
        /// </summary>
        private static List<string> AddDetailProfitCenterNumber(DynamicObjectCollection datas,
            DynamicObject[] selectedDatas)
        {
            List<string> profitCenterNumbers = new List<string>();
            for (int i = 0; i < selectedDatas.Length; i++)
            {
                DynamicObject data = selectedDatas[i];
                if (data["FProfitDetailId"] != DBNull.Value && Convert.ToInt64(data["FProfitDetailId"]) != 0)
                    profitCenterNumbers.Add(Convert.ToString(data["FNumber"]));
                else
                {
                    DynamicObject[] selectedChildren =
                        datas.Where(p => Convert.ToInt64(p["FParentProfitCenterId"]) ==
                                         Convert.ToInt64(data["FProfitCenterId"])).ToArray();
                    if (selectedChildren.Length == 0)
                        continue;
                    profitCenterNumbers.AddRange(AddDetailProfitCenterNumber(datas, selectedChildren));
                }
            }

            return profitCenterNumbers;
        }

        /// <summary>
        /// Returns one (cost-center id, FRelation) pair for each joined cost-center row. Ids with
        /// no row in T_CB_CostCenter yield no pair.
        /// </summary>
        private static IEnumerable<Tuple<long, long>> GetDeptIdFromCostCenterId(Context ctx,
            IEnumerable<long> costCenterIds)
        {
            List<Tuple<long, long>> result = new List<Tuple<long, long>>();

            // Null or empty input gives an empty list without querying.
            if (costCenterIds == null || costCenterIds.Count() == 0)
                return result;

            StringBuilder sb = new StringBuilder(256);
            sb.AppendLine(" select tccc.FCostCenterId,tccc.FRelation from T_CB_CostCenter tccc ");

            // Repeats are removed before the ids are passed as the @IDS table parameter.
            long[] distinctCostCenterIds = costCenterIds.Distinct().ToArray();
            string sqlCondition = StringUtils.GetSqlWithCardinality(distinctCostCenterIds.Length, "@IDS", 1, true);
            sb.AppendFormat("INNER JOIN " + sqlCondition + " tobj on tobj.FID=tccc.FCostCenterId");

            SqlParam param = new SqlParam("@IDS", KDDbType.udt_inttable, distinctCostCenterIds);
            // The reader is disposed when the using block ends, whether or not reading succeeds.
            using (var r = DBUtils.ExecuteReader(ctx, sb.ToString(), param))
            {
                while (r.Read())
                {
                    result.Add(new Tuple<long, long>(Convert.ToInt64(r[0]), Convert.ToInt64(r[1])));
                }
            }

            return result;
        }

        private static DynamicObject[] GetSelectedProfitCenter(string numberStart, string numberEnd,
            DynamicObjectCollection datas)
        {
            // Matching ignores case, and the first row with an equal number wins.
            DynamicObject startData = datas.FirstOrDefault(p => Convert.ToString(p["FNumber"])
                .EqualsIgnoreCase(numberStart));
            DynamicObject endData = datas.FirstOrDefault(p => Convert.ToString(p["FNumber"])
                .EqualsIgnoreCase(numberEnd));
            // A start not found falls back to the first row, an end not found to the last.
            int startIndex = startData == null ? 0 : datas.IndexOf(startData);
            int endIndex = endData == null ? datas.Count - 1 : datas.IndexOf(endData);
            // An end before the start gives a negative Take count and an empty result.
            return datas.Skip(startIndex).Take(endIndex - startIndex + 1).ToArray();
        }


        /// <summary>
        /// 获取对应DynamicObjectCollection元素
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="formId">表名</param>
        /// <param name="selectKeys">查询项</param>
        /// <param name="filter">过滤器</param>
        /// <returns></returns>
        public static DynamicObjectCollection GetDyCollectionWithQueryService(Context ctx, string formId,
            string selectKeys, string filter = "")
        {
            // The key joins the form id, select keys and filter, so any difference in these gives
            // a separate entry. An empty collection is not null, so it is cached and reused too.
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}_{2}", formId, selectKeys, filter),
                "GetDyCollectionWithQueryService");
            object obj = CallContext.GetData(cacheKey);
            if (obj != null)
            {
                return obj as DynamicObjectCollection;
            }

            QueryService qryHander = new QueryService();
            QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
            queryParam.FormId = formId;
            // selectKeys is handed to SelectorItemInfo.CreateItems as a single string.
            queryParam.SelectItems = SelectorItemInfo.CreateItems(selectKeys);
            queryParam.FilterClauseWihtKey = filter;
            DynamicObjectCollection datas = qryHander.GetDynamicObjectCollection(ctx, queryParam, null);
            CallContext.SetData(cacheKey, datas);
            return datas;
        }

        public static string GetVoucherVirPostBalanceTmp(Context ctx, int year, int period, long acctBookId,
            long currencyId)
        {
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}_{2}_{3}", year, period, acctBookId, currencyId),
                "GetVoucherVirPostBalanceTmp");
            object obj = CallContext.GetData(cacheKey);
            if (obj != null)
            {
                // The cached value is the table name stored by an earlier call in the same call
                // context.
                return ObjectUtils.GetString(obj);
            }

            // The type is loaded by its assembly-qualified name, and the static method is invoked
            // with arguments in the order context, year, period, book, currency.
            string className = "Kingdee.K3.FIN.GL.App.KDSFunc.CommonFunction,Kingdee.K3.FIN.GL.App.KDSFunc";
            Type type = Type.GetType(className);
            MethodInfo methodInfo = type.GetMethod("GetVoucherVirPostBalanceTmp");
            object[] objs = new object[5] {ctx, year, period, acctBookId, currencyId};
            // The returned temporary table name is cached per year, period, book and currency
            // until the caller drops the table, which frees the entry through the key kept under
            // the table name.
            var resultTableName =
                ObjectUtils.GetString(methodInfo.Invoke(null, objs));
            CallContext.SetData(cacheKey, resultTableName);
            CallContext.SetData(GetCacheKey(ctx, resultTableName, "GetVoucherVirPostBalanceTmp"), cacheKey);
            return resultTableName;
        }

        /// <summary>
        /// 公式是否按数据状态重算，减少执行SQL的次数
        /// </summary>
        public static bool IsCulateFormulaWithoutCacheData(Context ctx)
        {
            // A CallContext flag equal to "1" returns true without reading the user parameter.
            if (Convert.ToString(CallContext.GetData("IsCulateFormulaWithoutCacheData")) == "1")
                return true;
            IUserParameterService userParameterService = ServiceFactory.GetUserParameterService(ctx);
            bool isCalculateFormulaWithoutCacheData = false;
            var isCalculateFormulaWithoutCacheDataValue = userParameterService.Load(ctx, "IsCulateFormulaWithoutCacheData", 0, "");

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(isCalculateFormulaWithoutCacheDataValue))
            {
                // Convert.ToBoolean accepts True or False in any letter case and throws
                // FormatException for other text.
                isCalculateFormulaWithoutCacheData = Convert.ToBoolean(isCalculateFormulaWithoutCacheDataValue);
            }

            return isCalculateFormulaWithoutCacheData;
        }

        private static int GetRecalculateReportLimitMinutes(Context ctx)
        {
            IUserParameterService userParameterService = ServiceFactory.GetUserParameterService(ctx);
            // Defaults to 30 minutes when the setting is empty or not a number.
            int minutes = 30;

            // The setting is read from user parameters on every call.
            var userParameterValue = userParameterService.Load(ctx, "RecalculateReportLimitMinutes", 0, "");

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(userParameterValue))
            {
                // TryParse sets minutes to 0 when the value is not a number, so the default is
                // put back.
                if (!int.TryParse(userParameterValue, out minutes))
                {
                    minutes = 30;
                }
            }

            return minutes;
        }

        public static void CheckIsRecalculateReportTimeOut(Context ctx)
        {
            // Without a stored begin time no limit is checked.
            object data = CallContext.GetData("RecalculateReportBeginTime");
            if (data != null)
            {
                DateTime recalculateReportBeginTime = Convert.ToDateTime(data);
                ITimeService timeService = ServiceFactory.GetTimeService(ctx);
                // Elapsed time is measured against the system time from the time service, not the
                // local clock.
                DateTime currentTime = timeService.GetSystemDateTime(ctx);

                int recalculateReportLimitMinutes = GetRecalculateReportLimitMinutes(ctx);

                // The comparison is strict. Example: with a begin time of 10:00 and a 30-minute
                // limit, the exception is thrown only once the current time is past 10:30.
                if (recalculateReportBeginTime.AddMinutes(recalculateReportLimitMinutes) < currentTime)
                {
                    throw new KDBusinessException("",
                        ResManager.LoadKDString("报表重算超时。", "002407000006394", SubSystemType.BOS,
                            new object[0]));
                }
            }
        }

        public static List<long> GetSubOrgIds(Context ctx, string AccountBookNumber, long mainOrgID)
        {
            QueryService qryHander = new QueryService();

            // Its rows are filtered below by FAcctSystemID, FMainOrgID and FSubOrgID.
            var acctSystemsInfo = GetAccountSystem(ctx, qryHander);
            //账套科目表
            long acctSystemId = 0;

            QueryBuilderParemeter parameter = new QueryBuilderParemeter
            {
                FormId = "BD_AccountBook",
                SelectItems = new List<SelectorItemInfo> { new SelectorItemInfo("FAcctSystemID") },
                FilterClauseWihtKey = string.Format("FNUMBER = '{0}'", (AccountBookNumber ?? string.Empty).Replace("'", "''"))
            };
                // Only the first matching book is used.
                var accountBookData = qryHander.GetDynamicObjectCollection(ctx, parameter, null).FirstOrDefault();
            // When no book matches, acctSystemId stays zero, so only rows with system id zero can
            // match.
            if (accountBookData != null)
            {
                acctSystemId = Convert.ToInt64(accountBookData["FAcctSystemID"]);
            }

            // 查找出所有适用该科目表的核算组织
            var info = acctSystemsInfo.Where(e => Convert.ToInt64(e["FAcctSystemID"]) == acctSystemId && Convert.ToInt64(e["FMainOrgID"]) == mainOrgID);

            List<long> subOrgIds = new List<long>();
            foreach (var subInfo in info)
            {
                long subOrgId = Convert.ToInt64(subInfo["FSubOrgID"]);
                subOrgIds.Add(subOrgId);
            }

            return subOrgIds;
        }
    }
}
