/*
 * Static helpers for the report calculation service that turn internal IDs into numbers or names,
 * read system parameters and assemble a report's property set. Number lookups load a single
 * FNumber field through the view service's cached load. Name lookups go through
 * KDSCalSvcCommonFunction.GetInfoWithQueryService. A few reads run SQL directly through DBUtils.
 * The GenReportProperty overloads fill a ReportProperty by calling same-named lookup methods on
 * KDSCalSvcCommonFunction for each ID that is set. GetFlexItemInfo combines the flex-item property
 * table with per-source lookups to build a readable dimension-range string, and the class itself
 * holds no fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using System.Data;
using Kingdee.BOS.Resource;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// 公共帮助类
    /// </summary>
    public class CommonHelper
    {
        /// <summary>
        /// 根据会计体系内码取会计体系编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctSystemID"></param>
        /// <returns>会计体系编码</returns>
        public static string GetAcctSystemNumberByID(Context ctx, long acctSystemID)
        {
            // Loads only the FNumber field of the account-system form from the view cache,
            // filtered on FAcctSystemID; the ID is a long, so formatting it into the filter text
            // yields only digits and possibly a minus sign.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] accountSystems = viewService.LoadFromCache(ctx,
                                                "Org_AccountSystem", // 会计体系
                                                SelectorItemInfo.CreateItems("FNumber"), // 查询字段：编码
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FAcctSystemID = {0}", acctSystemID)));
            // When no row matches, the empty string is returned rather than null, so callers can
            // test with string.IsNullOrEmpty; if several rows match, only the first is used. The
            // selected FNumber field is read back under the property name Number.
            if (accountSystems.Length > 0)
                return accountSystems[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 根据会计政策内码取会计政策编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctPolicyID"></param>
        /// <returns>会计政策编码</returns>
        public static string GetAcctPolicyNumberByID(Context ctx, long acctPolicyID)
        {
            // Same pattern as the account-system lookup, against the accounting-policy form keyed
            // by FAcctPolicyID.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] acctPolicys = viewService.LoadFromCache(ctx,
                                                "BD_ACCTPOLICY", // 会计政策表
                                                SelectorItemInfo.CreateItems("FNumber"), // 查询字段：编码
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FAcctPolicyID = {0}", acctPolicyID)));
            // An unmatched policy ID yields the empty string, never null.
            if (acctPolicys.Length > 0)
                return acctPolicys[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 根据组织内码取组织编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="orgID"></param>
        /// <returns>组织编码</returns>
        public static string GetOrgNumberByID(Context ctx, long orgID)
        {
            // Organisation numbers come from ORG_Organizations filtered on FOrgID; only FNumber is
            // loaded.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] organizations = viewService.LoadFromCache(ctx,
                                                "ORG_Organizations", // 组织表
                                                SelectorItemInfo.CreateItems("FNumber"), // 查询字段：编码
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FOrgID = {0}", orgID)));
            // Returns the first match's number, or the empty string when the organisation is not
            // found.
            if (organizations.Length > 0)
                return organizations[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 获取利润中心编号
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="profitCenterId"></param>
        /// <returns></returns>
        public static string GetProfitCenterNumberByID(Context ctx, long profitCenterId)
        {
            // Profit centers are matched on FProfitCenterID; only the number is loaded.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] profitCenter = viewService.LoadFromCache(ctx,
                                                "BD_ProfitCenter", // 利润中心表
                                                SelectorItemInfo.CreateItems("FNumber"), // 查询字段：编码
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FProfitCenterID = {0}", profitCenterId)));
            // The empty string stands for a profit center that was not found.
            if (profitCenter.Length > 0)
                return profitCenter[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 获取账别编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="scopeId"></param>
        /// <returns></returns>
        public static string GetScopeNumberByID(Context ctx, long scopeId)
        {
            // Scope records are matched on FEntryId, not an FID-style key, so scopeId must be the
            // entry ID of a CR_Scope row.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] scopes = viewService.LoadFromCache(ctx,
                                                "CR_Scope", // 账别表
                                                SelectorItemInfo.CreateItems("FNumber"), // 查询字段：编码
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FEntryId = {0}", scopeId)));
            if (scopes.Length > 0)
                return scopes[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 获取核算维度类型编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="scopeTypeId"></param>
        /// <returns></returns>
        public static string GetScopeTypeNumberByID(Context ctx, long scopeTypeId)
        {
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            // Scope types are keyed by FID.
            DynamicObject[] scopeTypes = viewService.LoadFromCache(ctx,
                                                "CR_ScopeType", // 核算维度类型表
                                                SelectorItemInfo.CreateItems("FNumber"), // 查询字段：编码
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FID = {0}", scopeTypeId)));
            // Returns the empty string when the scope type ID matches nothing.
            if (scopeTypes.Length > 0)
                return scopeTypes[0]["Number"].ToString();
            else
                return string.Empty;
        }


        /// <summary>
        /// 根据会计核算簿内码取编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="bookID"></param>
        /// <returns>会计核算簿编码</returns>
        public static string GetAcctBookNumberByID(Context ctx, long bookID)
        {
            // Account books are matched on FBookId; only FNumber is selected.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] accounts = viewService.LoadFromCache(ctx,
                                                "BD_AccountBook",
                                                SelectorItemInfo.CreateItems("FNumber"),
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FBookId = {0}", bookID)));
            if (accounts.Length > 0)
                return accounts[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 根据币别内码取币别编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="currencyId">币别内码</param>
        /// <returns>币别编码</returns>
        public static string GetCurrencyNumberById(Context ctx, long currencyId)
        {
            // Currencies are matched on FCURRENCYID; an unknown ID gives the empty string.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] currencys = viewService.LoadFromCache(ctx,
                                                "BD_Currency",
                                                SelectorItemInfo.CreateItems("FNumber"),
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FCURRENCYID = {0}", currencyId)));
            if (currencys.Length > 0)
                return currencys[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 根据金额单位内码取金额单位编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="currUnitID">金额单位内码</param>
        /// <returns>金额单位编码</returns>
        public static string GetCurrUnitNumberByID(Context ctx, long currUnitID)
        {
            // Amount units come from KDS_AmountUnit keyed by FID, the same key style as scope
            // types.
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] currUnits = viewService.LoadFromCache(ctx,
                                                "KDS_AmountUnit",
                                                SelectorItemInfo.CreateItems("FNumber"),
                                                OQLFilter.CreateHeadEntityFilter(string.Format("FID = {0}", currUnitID)));
            if (currUnits.Length > 0)
                return currUnits[0]["Number"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 获取默认会计体系内码
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <returns>会计体系内码</returns>
        public static long GetDefaultAcctSystemId(Context ctx)
        {
            // Reads the account system flagged FISDEFAULT='1'; the query has no ORDER BY, so if
            // more than one row carries the flag, which one comes first is up to the database.
            string strSql = @"SELECT FACCTSYSTEMID FROM T_ORG_ACCOUNTSYSTEM WHERE FISDEFAULT='1';";

            DynamicObjectCollection dyObjs = DBUtils.ExecuteDynamicObject(ctx, strSql);
            // 0 is the result when no default exists; GenReportProperty treats IDs of 0 or less as
            // unset.
            long iDefaultAcctSysId = 0;
            if (dyObjs.Any())
            {
                iDefaultAcctSysId = Convert.ToInt64(dyObjs[0]["FACCTSYSTEMID"]);
            }
            return iDefaultAcctSysId;
        }

        /// <summary>
        /// 获取默认会计核算簿信息
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="acctSysId">会计体系内码</param>
        /// <param name="acctOrgId">核算组织内码</param>
        /// <returns></returns>
        public static DynamicObject GetDefaultAcctBookInfo(Context ctx, long acctSysId, long acctOrgId)
        {
            // Keeps only books of the given account system and accounting organisation whose
            // FDOCUMENTSTATUS is 'C' and FForbidStatus is 'A'. The ordering decides the default:
            // the book with the higher FBookType comes first, and among books of the same type the
            // smaller FNumber wins.
            string strSql = @"SELECT FBookID,FNumber,FBookType,FAcctSystemId, FAccountOrgId, FACCTTABLEID, FCurrentYear, FCurrentPeriod FROM T_BD_AccountBook 
                    WHERE FAcctSystemId = @FAcctSystemId AND FAccountOrgId = @FAccountOrgId AND FDOCUMENTSTATUS = 'C' and  FForbidStatus = 'A'
                    Order by FBookType Desc,FNumber ASC";

            // Both IDs are bound as Int64 parameters, not formatted into the SQL text.
            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@FAcctSystemId", KDDbType.Int64, acctSysId));
            listParam.Add(new SqlParam("@FAccountOrgId", KDDbType.Int64, acctOrgId));

            var dyObjs = DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, listParam.ToArray());
            // Only the first ordered row is returned. With no matching book the result is null, so
            // callers must check before reading fields.
            if (dyObjs.Count > 0)
            {
                return dyObjs[0];
            }

            return null;
        }

        /// <summary>
        /// 获取默认账簿推荐设置中的默认会计核算簿编号
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="acctSysId">会计体系内码</param>
        /// <param name="acctOrgId">核算组织内码</param>
        /// <returns></returns>
        public static string GetDefaultAcctBookNumber(Context ctx, long acctSysId, long acctOrgId)
        {
            // Uses the same filter and ordering as GetDefaultAcctBookInfo, so both methods pick
            // the same book, but this one reads only its number.
            string strSql = @"SELECT FNumber FROM T_BD_AccountBook 
                    WHERE FAcctSystemId = @FAcctSystemId AND FAccountOrgId = @FAccountOrgId AND FDOCUMENTSTATUS = 'C' and  FForbidStatus = 'A'
                    Order by FBookType Desc,FNumber ASC";

            List<SqlParam> listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@FAcctSystemId", KDDbType.Int64, acctSysId));
            listParam.Add(new SqlParam("@FAccountOrgId", KDDbType.Int64, acctOrgId));

            string accountBookNumber = string.Empty;
            // The using block disposes the reader. Only one Read is made, so the first ordered row
            // is the answer, and the empty string stays when there is none.
            using (var dr = DBUtils.ExecuteReader(ctx, strSql, listParam))
            {
                if (dr.Read())
                {
                    accountBookNumber = dr.GetString(0);
                }
            }

            return accountBookNumber;
        }

        /// <summary>
        /// 判断该帐簿指标是否为数量类型
        /// </summary>
        /// <param name="valueType">指标类型</param>
        /// <returns>是否数量类型</returns>
        public static bool IsQtyValueType(string valueType)
        {
            // Null, empty or whitespace input is never a quantity type.
            if (string.IsNullOrWhiteSpace(valueType)) return false;
            //数量指标类型
            string[] arrQtyValueType = new string[] { "QC", "QY", "QJF", "QDF", "QJL", "QDL" };
            // Exact, case-sensitive match against the six listed codes; e.g. "QC" is true while
            // "qc" is false.
            if (arrQtyValueType.Contains(valueType)) return true;
            return false;
        }

        /// <summary>
        /// 刷新整个函数对象缓存
        /// </summary>
        /// <param name="ctx">上下文</param>
        public static void RefreshFunctionObjectCache(Context ctx)
        {
            // Delegates to the FunctionObjectCache singleton to refresh its function objects for
            // this context.
            FunctionObjectCache.Instance.RefreshFunctionObjectCache(ctx);
        }

        /// <summary>
        /// 更新单个函数对象缓存
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="obj">函数对象</param>
        public static void UpdateFunctionObject(Context ctx, DynamicObject obj)
        {
            // Passes the one function object to the shared singleton cache.
            FunctionObjectCache.Instance.UpdateFunctionObject(ctx, obj);
        }

        /// <summary>
        /// 删除函数对象缓存
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="functionName">函数名称</param>
        public static void DeleteFunctionObject(Context ctx, string functionName)
        {
            // Removal from the singleton cache is keyed by function name.
            FunctionObjectCache.Instance.DeleteFunctionObject(ctx, functionName);
        }



        /// <summary>
        /// 加载报表关联信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        public static ReportProperty GenReportProperty(Context ctx, EKDReport report)
        {
            // Starts from the property set the report itself supplies. The lookups below overwrite
            // a number field only when its ID is positive, so for an ID of 0 the number keeps
            // whatever GetReportProperty gave it.
            ReportProperty rpt = report.GetReportProperty();


            if (rpt.AcctSystemId > 0)
                rpt.AcctSystemNumber = KDSCalSvcCommonFunction.GetAcctSystemNumberByID(ctx, rpt.AcctSystemId);


            if (rpt.AcctPolicyId > 0)
                rpt.AcctPolicyNumber = KDSCalSvcCommonFunction.GetAcctPolicyNumberByID(ctx, rpt.AcctPolicyId);


            if (rpt.OrgId > 0)
                rpt.OrgNumber = KDSCalSvcCommonFunction.GetOrgNumberByID(ctx, rpt.OrgId);

            // CR scope and scope-type IDs are taken only from a CREKDReport, so for other report
            // types these fields stay as GetReportProperty set them.
            CREKDReport crReport = report as CREKDReport;

            if (crReport != null)
            {
                // The IDs are copied from the CR report first, so the numbers looked up next
                // correspond to that report's own scope and scope type.
                rpt.CRScopeId = crReport.FScopeId;
                if (rpt.CRScopeId > 0)
                    rpt.CRScopeNumber = KDSCalSvcCommonFunction.GetScopeNumberByID(ctx, rpt.CRScopeId);

                rpt.CRSocpeTypeId = crReport.FScopeTypeId;
                if (rpt.CRSocpeTypeId > 0)
                    rpt.CRSocpeTypeNumber = KDSCalSvcCommonFunction.GetScopeTypeNumberByID(ctx, rpt.CRSocpeTypeId);
            }

            if (rpt.CurrencyId > 0)
                rpt.CurrencyNumber = KDSCalSvcCommonFunction.GetCurrencyNumberById(ctx, rpt.CurrencyId);

            if (rpt.CurrencyUnitId > 0)
                rpt.CurrencyUnitNumber = KDSCalSvcCommonFunction.GetCurrUnitNumberByID(ctx, rpt.CurrencyUnitId);

            // The default book depends on both the account system and the organisation, so it is
            // looked up only when both IDs are positive.
            if (rpt.AcctSystemId > 0 && rpt.OrgId > 0)
                rpt.DefaultAcctBookNumber = KDSCalSvcCommonFunction.GetDefaultAcctBookNumber(ctx, rpt.AcctSystemId, rpt.OrgId);

            if (rpt.ProfitCenterId > 0)
                rpt.ProfitCenterNumber = KDSCalSvcCommonFunction.GetProfitCenterNumberByID(ctx, rpt.ProfitCenterId);

            // Formula default parameters are taken from the report on every call, whatever the
            // IDs.
            rpt.AcctParameter = report.GetEKDReportFormulaDefaultParams();

            return rpt;
        }

        /// <summary>
        /// 加载报表关联信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptProperty"></param>
        public static ReportProperty GenReportProperty(Context ctx, ReportProperty rptProperty)
        {
            // Unlike the EKDReport overload, this one updates an existing property set in place
            // and returns the same instance; a null argument returns null.
            if (rptProperty == null) return null;

            if (rptProperty.AcctSystemId > 0)
                rptProperty.AcctSystemNumber = KDSCalSvcCommonFunction.GetAcctSystemNumberByID(ctx, rptProperty.AcctSystemId);

            if (rptProperty.AcctPolicyId > 0)
                rptProperty.AcctPolicyNumber = KDSCalSvcCommonFunction.GetAcctPolicyNumberByID(ctx, rptProperty.AcctPolicyId);

            if (rptProperty.OrgId > 0)
                rptProperty.OrgNumber = KDSCalSvcCommonFunction.GetOrgNumberByID(ctx, rptProperty.OrgId);

            // Scope IDs are used as already present on the property set; nothing here copies them
            // from a report.
            if (rptProperty.CRScopeId > 0)
                rptProperty.CRScopeNumber = KDSCalSvcCommonFunction.GetScopeNumberByID(ctx, rptProperty.CRScopeId);

            if (rptProperty.CRSocpeTypeId > 0)
                rptProperty.CRSocpeTypeNumber = KDSCalSvcCommonFunction.GetScopeTypeNumberByID(ctx, rptProperty.CRSocpeTypeId);

            if (rptProperty.CurrencyId > 0)
                rptProperty.CurrencyNumber = KDSCalSvcCommonFunction.GetCurrencyNumberById(ctx, rptProperty.CurrencyId);

            if (rptProperty.CurrencyUnitId > 0)
                rptProperty.CurrencyUnitNumber = KDSCalSvcCommonFunction.GetCurrUnitNumberByID(ctx, rptProperty.CurrencyUnitId);

            if (rptProperty.ProfitCenterId > 0)
                rptProperty.ProfitCenterNumber = KDSCalSvcCommonFunction.GetProfitCenterNumberByID(ctx, rptProperty.ProfitCenterId);
            // Unlike the other overload, the default book number is fetched even when AcctSystemId
            // or OrgId is 0, in which case the query filters on those zero IDs and usually returns
            // the empty string.
            rptProperty.DefaultAcctBookNumber = KDSCalSvcCommonFunction.GetDefaultAcctBookNumber(ctx, rptProperty.AcctSystemId, rptProperty.OrgId);
            return rptProperty;
        }

        /// <summary>
        /// 根据报表的计算周期及预算期间获取年胀期间值(不直接取报表年会计期间)
        /// </summary>
        /// <param name="ekdReport"></param>
        /// <returns></returns>
        public static Tuple<int, int> GetReportGLPeriodByCycle(Context ctx, EKDReport ekdReport)
        {
            // Delegates to the ReportProperty overload using the report's own property set;
            // ekdReport must not be null.
            return GetReportGLPeriodByCycle(ctx, ekdReport.GetReportProperty());
        }

        /// <summary>
        /// 根据报表的计算周期及预算期间获取年胀期间值(不直接取报表年会计期间)
        /// </summary>
        /// <param name="reportProperty"></param>
        /// <returns></returns>
        public static Tuple<int, int> GetReportGLPeriodByCycle(Context ctx, ReportProperty reportProperty)
        {
            // Cycle 2 is resolved against the accounting-policy calendar using ReportDate. Every
            // other cycle value is converted from the report's Period by the shared
            // KDSReportCommon helper.
            int enuCycle = reportProperty.Cycle;
            if (enuCycle == 2)//会计期间
            {
                return GetGLPeriodByPolicyAndDate(ctx, reportProperty.AcctPolicyId, reportProperty.ReportDate);
            }
            return Kingdee.BOS.KDSReportCommon.CommonHelper.GetReportGLPeriodByCycle(enuCycle, reportProperty.Period);
        }

        /// <summary>
        /// 返回一个会计政策在小于等于给定日期的最大一个会计期间的会计期间数字
        /// </summary>
        /// <param name="policyId"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public static Tuple<int, int> GetGLPeriodByPolicyAndDate(Context ctx, long policyId, DateTime date)
        {
            // Joins the policy to its accounting calendar and then to that calendar's periods. It
            // keeps periods that start on or before the date and end on or after it, i.e. the
            // period containing the date. With non-overlapping periods that is at most one row.
            string sql = string.Format(@"SELECT FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FPERIODSTARTDATE<=@FPERIODSTARTDATE AND T2.FPERIODENDDATE >= @FPERIODENDDATE",
                                        "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");

            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@ACCTPOLICYID", KDDbType.Int64, policyId));
            // The same date is bound to both parameters, one compared with the period start and
            // one with the period end.
            pars.Add(new SqlParam("@FPERIODSTARTDATE", KDDbType.Date, date));
            pars.Add(new SqlParam("@FPERIODENDDATE", KDDbType.Date, date));

            int iPeriod = 0;
            using (IDataReader rs = DBUtils.ExecuteReader(ctx, sql, pars))
            {
                // Every row is read and each overwrites iPeriod, so with several matches the last
                // row returned wins; the query has no ORDER BY.
                while (rs.Read())
                {
                    iPeriod = Convert.ToInt32(rs["FPERIOD"]);
                }
            }
            // The period number fills both tuple slots, and both are 0 when no period contains the
            // date; FYEAR and the other selected columns are not used.
            return new Tuple<int, int>(iPeriod, iPeriod);
        }

        /// <summary>
        /// 获取报表创建者姓名
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <returns></returns>
        public static string GetCreatorByRptId(Context ctx, string rptId)
        {
            // The LEFT JOIN keeps the report row even when its creator has no user record. That
            // gives a null FNAME, which ends as the empty string below.
            string sql = @"SELECT R.FNAME FROM T_KDS_RPT T LEFT JOIN T_SEC_USER R ON T.FCREATORID=R.FUSERID WHERE FRPTID=@FRPTID";
            SqlParam par = new SqlParam("@FRPTID", KDDbType.String, rptId);

            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, par))
            {
                // Only the first row is considered; null, empty or whitespace names fall through
                // to the empty string.
                if (dr.Read())
                {
                    object objValue = dr["FNAME"];
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objValue))
                        return objValue.ToString();
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// 获取自定义函数使用类型
        /// </summary>
        /// <param name="rptType"></param>
        /// <returns></returns>
        public static string GetCustomFunctionUseType(KDSEnums.enuReportType rptType)
        {
            // Maps report types to use-type codes. CNT, CST, ANL and NORMAL give "1"; INT_TABLE
            // and INT_TABLE_DETAIL give "3"; HIGHTBALANCE and LOWBALANCE give "2". Any other type
            // also falls back to "1".
            string funcUseType;
            switch (rptType)
            {
                case KDSEnums.enuReportType.CNT:
                case KDSEnums.enuReportType.CST:
                case KDSEnums.enuReportType.ANL:
                case KDSEnums.enuReportType.NORMAL:
                    funcUseType = "1";
                    break;
                case KDSEnums.enuReportType.INT_TABLE:
                case KDSEnums.enuReportType.INT_TABLE_DETAIL:
                    funcUseType = "3";
                    break;
                case KDSEnums.enuReportType.HIGHTBALANCE:
                case KDSEnums.enuReportType.LOWBALANCE:
                    funcUseType = "2";
                    break;
                default:
                    funcUseType = "1";
                    break;
            }
            return funcUseType;
        }

        /// <summary>
        /// 判断是否使用内存表[true:ok, false:no]
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static bool IsUseMemoryDB(Context ctx)
        {
            // Reads the FIsUseMemoryDB system parameter, passing false as the default value for
            // the scalar.
            string sql = @"SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FKEY='FIsUseMemoryDB'";
            return DBUtils.ExecuteScalar(ctx, sql, false);
        }

        /// <summary>
        /// 判断已锁定的表格是否可以重算[true:ok, false:no]
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static bool IsLockedSheetCanRecal(Context ctx)
        {
            // Unlike IsUseMemoryDB, this parameter lookup is also restricted to
            // FSUBSYSTEMID='KDS'.
            string sql = @"SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FSUBSYSTEMID='KDS' AND FKEY='FIsLockedSheetCanRecal' ";
            return DBUtils.ExecuteScalar(ctx, sql, false);
        }

        /// <summary>
        /// 获取币别名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="cyID"></param>
        /// <returns></returns>
        public static string GetCurrencyName(Context ctx, long cyID)
        {
            // Reads FName of BD_Currency through the query service. The first column of the first
            // row is the name, and the empty string is returned for an unknown ID or a null table.
            string currencyName = "";
            string selectorItem = "FName";
            string filter = string.Format("FCurrencyID = {0}", cyID);
            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "BD_Currency", selectorItem, filter, "");
            if (dt != null && dt.Rows.Count > 0)
            {
                currencyName = dt.Rows[0][0].ToString();
            }
            return currencyName;
        }

        /// <summary>
        /// 获取币别ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="cyNumber"></param>
        /// <returns></returns>
        public static long GetCurrencyId(Context ctx, string cyNumber)
        {
            long currencyId = 0;
            string selectorItem = "FCURRENCYID";
            // A null number becomes the empty string, and single quotes are doubled before the
            // value is quoted into the filter, e.g. A'B becomes FNUMBER = 'A''B'.
            string filter = string.Format("FNUMBER = '{0}'", (cyNumber ?? string.Empty).Replace("'", "''"));
            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "BD_Currency", selectorItem, filter, "");
            if (dt != null && dt.Rows.Count > 0)
            {
                // TryParse leaves currencyId at 0 when the value does not parse, so 0 means either
                // not found or not numeric.
                long.TryParse(dt.Rows[0][0].ToString(), out currencyId);
            }
            return currencyId;
        }

        /// <summary>
        /// 获取账套名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="scopeId"></param>
        /// <returns></returns>
        public static string GetScopeNameById(Context ctx, long scopeId)
        {
            // CR_Scope is matched on FENTRYID, the same key GetScopeNumberByID uses.
            string filter = string.Format("FENTRYID={0}", scopeId);
            string selectorItem = "FNAME";

            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "CR_Scope", selectorItem, filter, "");
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取报表周期名称
        /// </summary>
        /// <param name="enuCycle"></param>
        /// <returns></returns>
        public static string GetRptCycleName(KDSEnums.enuCycle enuCycle)
        {
            // Each known cycle maps to a localised string loaded by its resource key; a value
            // outside these cases returns the empty string.
            switch (enuCycle)
            {
                case KDSEnums.enuCycle.UnKnown:
                    return ResManager.LoadKDString("未知", "002407030020656", SubSystemType.SC);
                case KDSEnums.enuCycle.GLPERIOD:
                    return ResManager.LoadKDString("会计期间", "002407030020643", SubSystemType.SC);
                case KDSEnums.enuCycle.DAY:
                    return ResManager.LoadKDString("日报", "002407030020644", SubSystemType.SC);
                case KDSEnums.enuCycle.MONTH:
                    return ResManager.LoadKDString("月报", "002407030020645", SubSystemType.SC);
                case KDSEnums.enuCycle.QUARTER:
                    return ResManager.LoadKDString("季报", "002407030020646", SubSystemType.SC);
                case KDSEnums.enuCycle.HYEAR:
                    return ResManager.LoadKDString("半年报", "002407030020647", SubSystemType.SC);
                case KDSEnums.enuCycle.YEAR:
                    return ResManager.LoadKDString("年报", "002407030020648", SubSystemType.SC);
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取报表组织名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="iOrgID"></param>
        /// <returns></returns>
        public static string GetRptOrgeName(Context ctx, long iOrgID)
        {
            string selectorItem = "FName";
            // Looks up by FOrgID like GetOrgNumberByID, but reads FName through the query service
            // instead of the view cache.
            string filter = string.Format("FOrgID = {0}", iOrgID);
            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "ORG_Organizations", selectorItem, filter, "");
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取利润中心名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="profitCenterId"></param>
        /// <returns></returns>
        public static string GetProfitCenterNameByID(Context ctx, long profitCenterId)
        {
            string selectorItem = "FName";
            // Returns the empty string when no profit center matches or the table is null.
            string filter = string.Format("FProfitCenterId = {0}", profitCenterId);
            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "BD_ProfitCenter", selectorItem, filter, "");
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 根据核算簿编号获取核算簿名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctNumber"></param>
        /// <returns></returns>
        public static string GetAcctBookNameByNumber(Context ctx, string acctNumber)
        {
            string selectorItem = "FNAME";
            // Same quoting rule as GetCurrencyId: null becomes empty and quotes are doubled.
            string filter = string.Format("FNUMBER = '{0}'", (acctNumber ?? string.Empty).Replace("'", "''"));
            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "BD_AccountBook", selectorItem, filter, "");
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 根据核算簿编号获取核算簿名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctNumbers">逗号相隔的编码</param>
        /// <returns></returns>
        public static string GetAcctBookNameByNumbers(Context ctx, string acctNumbers)
        {
            string selectorItem = "FNAME";
            // Quotes are doubled before commas become "','", so the quotes inserted for the IN
            // list are not escaped themselves; e.g. "B01,B02" gives FNUMBER IN ('B01','B02').
            // acctNumbers must not be null, since Replace is called on it directly.
            string filter = string.Format("FNUMBER IN ('{0}')", acctNumbers.Replace("'", "''").Replace(",", "','"));
            DataTable dt = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "BD_AccountBook", selectorItem, filter, "");
            List<string> extractedValues = new List<string>();
            if (dt != null && dt.Rows.Count > 0)
            {
                // Names come back in the order the query returns rows, not the order of
                // acctNumbers. Numbers that match nothing are simply absent from the comma-joined
                // result.
                for(int i=0; i<dt.Rows.Count; i++)
                {
                    extractedValues.Add(Convert.ToString(dt.Rows[i][0]));
                }
            }
            return string.Join(",", extractedValues);
        }

        /// <summary>
        /// 获取多选基础资料的源、名称
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <returns></returns>
        private static DataTable GetFlexItemNumberNameDic(Context ctx)
        {
            // 查询多选基础资料属性表
            string strTable = "BD_FLEXITEMPROPERTY";
            // FVALUESOURCE is what GetFlexItemInfo matches against each FlexItemName, and
            // FVALUETYPE later chooses between the base-data and assistant-data lookups.
            string strFields = "FVALUESOURCE,FNAME,FVALUETYPE";
            string strFilter = " FVALUETYPE <> 2"; // 过滤掉手工录入的

            return KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, strTable, strFields, strFilter, "");
        }

        /// <summary>
        /// 获取多选基础资料源对象的编码、名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formId">基础资料、辅助资料表单标识</param>
        /// <param name="numbers">基础资料编码或辅助资料编码</param>
        /// <param name="valueType">多选资料类型: 0，基础资料；1，辅助资料</param>
        /// <returns></returns>
        public static Dictionary<string, string> GetFlexItemValue(Context ctx, string formId, string numbers, int valueType)
        {
            // 源头对象可能是基础资料表，也可能是辅助资料表
            string strFilter = string.Format("FNUMBER IN ('{0}')", numbers.Replace("'", "''").Replace(",", "','"));

            DataTable tableInfo = new DataTable();

            // valueType 0 reads FNUMBER and FNAME straight from the form named by formId.
            if (valueType == 0) //查找基础资料对象表
            {
                // 基础资料
                string strFields = "FNUMBER,FNAME";
                tableInfo = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, formId, strFields, strFilter, "");
            }
            else //查找辅助资料表
            {
                // 辅助资料
                string strFields = "FNUMBER,FDATAVALUE AS FNAME";
                // For assistant data, formId is used as the FID within BOS_ASSISTANTDATA_DETAIL.
                // FDATAVALUE is aliased to FNAME so the loop below reads both branches by the same
                // column names.
                strFilter += " AND FID = '" + (formId ?? string.Empty).Replace("'", "''") + "'";
                tableInfo = KDSCalSvcCommonFunction.GetInfoWithQueryService(ctx, "BOS_ASSISTANTDATA_DETAIL", strFields, strFilter, "");
            }

            Dictionary<string, string> dictFlexItems = new Dictionary<string, string>();
            if (tableInfo != null && tableInfo.Rows.Count > 0)
            {
                for (int i = 0; i < tableInfo.Rows.Count; i++)
                {
                    // If a number appears in more than one row, the first row's name is kept.
                    if (!dictFlexItems.ContainsKey(Convert.ToString(tableInfo.Rows[i]["FNUMBER"])))
                    {
                        dictFlexItems[Convert.ToString(tableInfo.Rows[i]["FNUMBER"])] = Convert.ToString(tableInfo.Rows[i]["FNAME"]);
                    }
                }
            }

            return dictFlexItems;
        }

        /// <summary>
        /// 获取账簿核算维度名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstFlexItemParam"></param>
        /// <returns></returns>
        public static string GetFlexItemInfo(Context ctx, List<FlexItemParam> lstFlexItemParam)
        {
            // The property table is loaded once before the loop and reused for every parameter.
            string rtnFlexItemInfo = string.Empty;
            // 获取多选基础资料的源、名称
            DataTable tableFlexItem = GetFlexItemNumberNameDic(ctx);
            // Each parameter adds one segment shaped PropertyName:FromName-ToName plus a comma.
            // For example, two items that both resolve give "P1:n1-n2,P2:n3-n4" once the trailing
            // comma is trimmed.
            foreach (var flexItem in lstFlexItemParam)
            {
                // 获取多选资料名称
                var rowFlexItemInfoList = tableFlexItem.AsEnumerable().Where(dr => (dr.Field<string>("FVALUESOURCE") == flexItem.FlexItemName));

                // When no property row has FVALUESOURCE equal to FlexItemName, the segment gets no
                // name and no value lookup, leaving only its trailing comma.
                if (rowFlexItemInfoList.FirstOrDefault() != null)
                {
                    rtnFlexItemInfo += (rowFlexItemInfoList.FirstOrDefault()).Field<string>("FNAME");
                }

                // 获取多选资料编码对应的名称
                List<string> numbers = new List<string>();
                // From and To are both optional; an empty one is left out of the lookup.
                if (!string.IsNullOrEmpty(flexItem.FlexItemNumberFrom))
                {
                    numbers.Add(flexItem.FlexItemNumberFrom);

                }
                if (!string.IsNullOrEmpty(flexItem.FlexItemNumberTo))
                {
                    numbers.Add(flexItem.FlexItemNumberTo);
                }

                // The From and To numbers are looked up in one query and joined with a comma, so
                // they are resolved together; without a property row there is no source to read.
                if (numbers.Count > 0 && rowFlexItemInfoList.FirstOrDefault() != null)
                {
                    // 判断多选资料是基础资料还是辅助资料
                    int valueType = Convert.ToInt32((rowFlexItemInfoList.FirstOrDefault()).Field<string>("FVALUETYPE"));
                    // 获取呈现内容
                    var flexItemValues = GetFlexItemValue(ctx, flexItem.FlexItemName, string.Join(",", numbers), valueType);

                    // The ':' and '-' are appended only if at least one number resolved. A From or
                    // To that did not resolve leaves its side blank, e.g. only To resolving gives
                    // "P1:-n2".
                    if (flexItemValues.Count > 0)
                    {
                        rtnFlexItemInfo += ":";
                        if (!string.IsNullOrEmpty(flexItem.FlexItemNumberFrom) && flexItemValues.ContainsKey(flexItem.FlexItemNumberFrom) && rtnFlexItemInfo != string.Empty)
                        {
                            rtnFlexItemInfo += flexItemValues[flexItem.FlexItemNumberFrom].ToString();
                        }
                        rtnFlexItemInfo += "-";
                        if (!string.IsNullOrEmpty(flexItem.FlexItemNumberTo) && flexItemValues.ContainsKey(flexItem.FlexItemNumberTo) && rtnFlexItemInfo != string.Empty)
                        {
                            rtnFlexItemInfo += flexItemValues[flexItem.FlexItemNumberTo].ToString();
                        }
                    }

                }

                // The separator is appended for every item, even one that added nothing, so an
                // empty item in the middle produces ",," in the result.
                rtnFlexItemInfo += ",";
            }

            // TrimEnd removes every trailing comma, so trailing items that added nothing vanish
            // along with the final separator; an empty list returns the empty string.
            if (!string.IsNullOrWhiteSpace(rtnFlexItemInfo))
            {
                rtnFlexItemInfo = rtnFlexItemInfo.TrimEnd(',');
            }

            return rtnFlexItemInfo;
        }

        /// <summary>
        /// 笛卡尔积：每个组合从每个列表中依次取一个值
        /// </summary>
        /// <param name="lists"></param>
        /// <returns></returns>
        public static List<List<string>> CartesianProduct(List<List<string>> lists)
        {
            // Seeded with one empty combination so that each value of the first list starts a
            // combination; with no lists at all the result is that single empty combination.
            List<List<string>> result = new List<List<string>>() { new List<string>() };
            foreach (var list in lists)
            {
                // Each partial combination is copied and extended by each value of the next list,
                // so sizes multiply. For example, [[a,b],[1,2,3]] gives 6 combinations:
                // [a,1],[a,2],[a,3],[b,1],[b,2],[b,3]. Any empty inner list makes the whole result
                // empty.
                result = result.SelectMany(r => list.Select(v => new List<string>(r) { v })).ToList();
            }
            return result;
        }
    }
}
