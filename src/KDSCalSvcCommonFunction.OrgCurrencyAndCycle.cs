/*
 * Maps business numbers to internal ids, and back, for profit centres, account books, currencies,
 * amount units and the CR_Scope and CR_ScopeType forms, and turns report cycle names into cycle
 * ids and back. Most lookups share one pattern: build a key with GetCacheKey, return any value
 * already stored under it with CallContext.GetData, otherwise query through
 * GetInfoWithQueryService, the view service or direct SQL and store the result with
 * CallContext.SetData for later calls on the same call context. Whether a miss is cached, returns
 * a default or throws differs per method. Cycle names are kept in the shared dctCylceLocalIdName
 * dictionary. GetSheetDataModelByArgs finds a stored report by sample, currency, unit, year and
 * period and returns the data model of one named sheet.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Session;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.App.Core.KDSCommon;
using Kingdee.BOS.KDSContractBusiness;
using System.Data.SqlClient;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.App.Security;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.JSON;
using System.Data.Common;
using System.Text;
using Kingdee.BOS.KDSReportEntity.Kcml;
using Kingdee.BOS.Core.DynamicForm;
using FarPoint.Win.Spread.Model;

namespace Kingdee.BOS.App.KDSCaculateService
{
    public partial class KDSCalSvcCommonFunction
    {

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted filter or SQL literal
        /// built with String.Format, e.g. a'b becomes a''b. Null stays null, which String.Format
        /// writes as an empty string, giving FNumber = ''.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the FProfitCenterId of the first BD_ProfitCenter row whose FNumber matches. A
        /// missing number yields 0, and that 0 is cached too, so later calls with the same number
        /// return 0 without querying again.
        /// </summary>
        public static long GetProfitCenterIdByNumber(Context ctx, string number)
        {
            string cachekey = GetCacheKey(ctx, number, "GetProfitCenterIdByNumber");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                // A cached 0 is still a non-null boxed value, so it counts as a hit.
                return Convert.ToInt64(cache);
            }

            long profitCenterId = 0;
            string filter = String.Format("FNumber = '{0}'", EscapeSqlValue(number));
            DataTable dt =
                GetInfoWithQueryService(ctx, "BD_ProfitCenter", "FProfitCenterId", filter);
            if (dt != null
                    && dt.Rows.Count > 0)
            {
                profitCenterId = Convert.ToInt64(dt.Rows[0][0].ToString());
            }

            CallContext.SetData(cachekey, profitCenterId);

            return profitCenterId;
        }


        /// <summary>
        /// Lists the profit centres of organisation orgId whose profit system belongs to accounting
        /// system acctSystemId, one entry per joined row, or an empty list when none match. Nothing
        /// is cached, so every call runs the query.
        /// </summary>
        public static List<long> GetProfitCenterIdsByAcctSysAndOrg(
            Context ctx, long acctSystemId, long orgId)
        {
            List<long> lstProfitCenterIds = new List<long>();
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(" Select bpc.FProfitCenterId From t_BD_ProfitSystem bps ");
            sql.AppendLine("     Inner Join t_BD_ProfitCenter bpc On bps.FProfitSystemId = bpc.FProfitSystemId ");
            // Both ids are longs, so formatting them straight into the SQL can only insert digits.
            sql.AppendFormat("     Where bps.FAcctSystemId = {0} And bpc.FOrgId = {1} ", acctSystemId, orgId);
            DataTable dt = DBUtils.ExecuteDataSet(ctx, sql.ToString()).Tables[0];
            if (dt != null
                && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    lstProfitCenterIds.Add(Convert.ToInt64(row["FProfitCenterId"]));
                }
            }
            return lstProfitCenterIds;
        }

        /// <summary>
        /// Returns the id of the profit centre with the given number once for each
        /// T_BD_ProCenterRelationEry row whose FLowProfitCenterId is that centre; a centre with no
        /// such rows gives an empty list. Nothing is cached.
        /// </summary>
        public static List<long> GetUpperProfitCenterIdByNumber(Context ctx, string number)
        {
            List<long> lstProfitCenterId = new List<long>();
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("    Select bpc.FProfitCenterId From t_BD_ProCenterRelationEry bpre ");
            sql.AppendLine("        Inner Join T_BD_PROFITCENTER bpc On bpre.FLowProfitCenterId = bpc.FPROFITCENTERID ");
            sql.AppendFormat(" Where bpc.FNUMBER = '{0}'", EscapeSqlValue(number));
            DataTable dt = DBUtils.ExecuteDataSet(ctx, sql.ToString()).Tables[0];
            if (dt != null
                    && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    lstProfitCenterId.Add(Convert.ToInt64(row["FProfitCenterId"]));
                }
            }
            return lstProfitCenterId;
        }



        /// <summary>
        /// The list always starts with orgId itself, so a main organisation with no detail rows
        /// still yields a one-element list; sub-organisations follow in reader order. The ids are
        /// bound as SqlParam values rather than formatted into the SQL, and nothing is cached.
        /// </summary>
        public static List<long> GetSubOrgIdList(Context ctx, long acctSystemId, long orgId)
        {
            //返回该核算体系下，某主线公司的从属公司列表
            List<long> lstOrgs = new List<long>();
            //把自身公司的加进去
            lstOrgs.Add(orgId);
            string strSql = @"SELECT FSUBORGID FROM T_ORG_ACCTSYSENTRY Y LEFT JOIN T_ORG_ACCTSYSDETAIL L ON Y.FENTRYID=L.FENTRYID 
                            WHERE FACCTSYSTEMID=@FACCTSYSTEMID AND FMAINORGID=@FMAINORGID ";
            List<SqlParam> paramList = new List<SqlParam>
            {
                new SqlParam("@FACCTSYSTEMID",KDDbType.Int64, acctSystemId),
                new SqlParam("@FMAINORGID", KDDbType.Int64, orgId)
            };
            // The using block disposes the reader even when parsing a value throws.
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, strSql, paramList))
            {
                while (reader.Read())
                {
                    // The left join gives a null FSUBORGID for an entry without detail rows; it adds
                    // no organisation.
                    if (reader["FSUBORGID"] != DBNull.Value)
                    {
                        lstOrgs.Add(long.Parse(reader["FSUBORGID"].ToString()));
                    }
                }
            }
            return lstOrgs;
        }

        /// <summary>
        /// An unknown book gives (0, 0), and that pair is cached like a real one. The numeric
        /// overload below keys on the id under a tag of its own.
        /// </summary>
        public static Tuple<int, int> GetCurrentYearAndPeriod(Context ctx, string bookNumber)
        {
            string cachekey = GetCacheKey(ctx, bookNumber, "GetCurrentYearAndPeriod");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as Tuple<int, int>;
            }

            string strRelationFields = "FBookID,FCurrentYear,FCurrentPeriod";
            string strSql = String.Format("FNumber = '{0}'", EscapeSqlValue(bookNumber));
            int year = 0; int period = 0;
            //业务WCF接口调用
            DataTable dt =
                GetInfoWithQueryService(ctx, "BD_AccountBook", strRelationFields, strSql);
            // Only the first matching row is read; with no row the pair stays (0, 0).
            if (dt != null
                        && dt.Rows.Count > 0)
            {
                //当前年
                year = Convert.ToInt32(dt.Rows[0]["FCurrentYear"]);
                //当前期
                period = Convert.ToInt32(dt.Rows[0]["FCurrentPeriod"]);
            }

            var result = new Tuple<int, int>(year, period);
            CallContext.SetData(cachekey, result);

            return result;
        }


        /// <summary>
        /// Same lookup as the number overload but filtered on FBookID; an unknown id also gives (0,
        /// 0), and that pair is cached.
        /// </summary>
        public static Tuple<int, int> GetCurrentYearAndPeriod(Context ctx, long acctBookId)
        {
            string cachekey = GetCacheKey(ctx, acctBookId, "GetCurrentYearAndPeriodById");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as Tuple<int, int>;
            }

            string strRelationFields = "FBookID,FCurrentYear,FCurrentPeriod";
            string strSql = String.Format("FBookID = {0}", acctBookId);
            int year = 0; int period = 0;
            //业务WCF接口调用
            DataTable dt =
                GetInfoWithQueryService(ctx, "BD_AccountBook", strRelationFields, strSql);
            if (dt != null
                        && dt.Rows.Count > 0)
            {
                //当前年
                year = Convert.ToInt32(dt.Rows[0]["FCurrentYear"]);
                //当前期
                period = Convert.ToInt32(dt.Rows[0]["FCurrentPeriod"]);
            }

            var result = new Tuple<int, int>(year, period);
            CallContext.SetData(cachekey, result);

            return result;
        }


        /// <summary>
        /// Builds a map from account book number to its current (year, period) for every book whose
        /// FDOCUMENTSTATUS is 'C', and caches the whole map under a key made with id 0. Once
        /// cached, the same map is returned for the rest of the call context, so books approved
        /// later in it are not seen.
        /// </summary>
        public static Dictionary<string, Tuple<int, int>> GetCurrentYearAndPeriod(Context ctx)
        {
            string cachekey = GetCacheKey(ctx, 0, "CurrentYearAndPeriod");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as Dictionary<string, Tuple<int, int>>;
            }

            var yearAndPeriod = new Dictionary<string, Tuple<int, int>>();

            string bookFields = "FNUMBER,FCURRENTYEAR,FCURRENTPERIOD";
            string bookStatus = "FDOCUMENTSTATUS='C'";
            DataTable bookTable =
                    GetInfoWithQueryService(ctx, "BD_AccountBook", bookFields, bookStatus);
            foreach (DataRow item in bookTable.Rows)
            {
                // Dictionary.Add throws ArgumentException if two returned rows share the same
                // FNUMBER.
                yearAndPeriod.Add(item["FNUMBER"].ToString(), new Tuple<int, int>(
                    Convert.ToInt32(item["FCURRENTYEAR"]), Convert.ToInt32(item["FCURRENTPERIOD"])));
            }
            CallContext.SetData(cachekey, yearAndPeriod);
            return yearAndPeriod;
        }

        /// <summary>
        /// Reads the FNumber of the CR_Scope entry whose FEntryId is scopeId through the view
        /// service's LoadFromCache. Only a found number is cached; an unknown id returns "" and
        /// repeats the load on every call.
        /// </summary>
        public static string GetScopeNumberByID(Context ctx, long scopeId)
        {
            string cachekey = GetCacheKey(ctx, scopeId, "GetScopeNumberByID");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as string;
            }

            string result = "";
            IViewService viewService = ServiceFactory.GetViewService(ctx);
            DynamicObject[] objs = viewService.LoadFromCache(ctx, "CR_Scope", SelectorItemInfo.CreateItems("FNumber"),
                        OQLFilter.CreateHeadEntityFilter(string.Format("FEntryId = {0}", scopeId)));
            if (objs.Length > 0)
            {
                // The loaded object is read by the key Number, while the selector names FNumber.
                result = objs[0]["Number"].ToString();
                CallContext.SetData(cachekey, result);
            }
            return result;
        }


        /// <summary>
        /// Same pattern as GetScopeNumberByID, for CR_ScopeType filtered on FID; a miss returns ""
        /// and is not cached.
        /// </summary>
        public static string GetScopeTypeNumberByID(Context ctx, long scopeTypeId)
        {
            string cachekey = GetCacheKey(ctx, scopeTypeId, "GetScopeTypeNumberByID");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as string;
            }

            string result = "";
            IViewService viewService = ServiceFactory.GetViewService(ctx);
            DynamicObject[] objs = viewService.LoadFromCache(ctx, "CR_ScopeType", SelectorItemInfo.CreateItems("FNumber"),
                        OQLFilter.CreateHeadEntityFilter(string.Format("FID = {0}", scopeTypeId)));
            if (objs.Length > 0)
            {
                result = objs[0]["Number"].ToString();
                CallContext.SetData(cachekey, result);
            }
            return result;
        }

        /// <summary>
        /// Two-step lookup: the book's FCurrencyID from BD_AccountBook, then that currency's
        /// FNumber from BD_Currency. A missing book, a currency id of 0 or less, or a missing
        /// currency all end in "", which is cached like a real number.
        /// </summary>
        public static string GetCurrencyNumberByBookID(Context ctx, long bookID)
        {
            string cachekey = GetCacheKey(ctx, bookID, "GetCurrencyNumberByBookID");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as string;
            }

            string currencyNumber = "";
            long currencyId = 0;
            string strField = "FCurrencyID";
            string strSql = string.Format("FBookID = {0}", bookID);
            //查询业务ID
            DataTable dt = GetInfoWithQueryService(ctx, "BD_AccountBook", strField, strSql);
            if (dt != null
                    && dt.Rows.Count > 0)
            {
                currencyId = Convert.ToInt64(dt.Rows[0][0]);
            }
            // Skips the second query when the book row is missing or carries no currency, e.g.
            // currencyId 0.
            if (currencyId > 0)
            {
                strField = "FNumber";
                strSql = string.Format("FCurrencyID = {0}", currencyId);
                //查询币别编码
                DataTable dtCurrency = GetInfoWithQueryService(ctx, "BD_Currency", strField, strSql);
                if (dtCurrency != null
                        && dtCurrency.Rows.Count > 0)
                {
                    currencyNumber = dtCurrency.Rows[0][0].ToString();
                }
            }

            CallContext.SetData(cachekey, currencyNumber);
            return currencyNumber;
        }

        /// <summary>
        /// Returns the FCURRENCYID for a currency number. An empty string, or ZHBWB in any letter
        /// case, returns 0 at once without caching; a whitespace-only number skips the query and
        /// caches 0; an unknown number throws KDBusinessException with the localised message naming
        /// it, and nothing is cached.
        /// </summary>
        public static long GetCurrencyIDByNumber(Context ctx, string currencyNumber)
        {
            string cachekey = GetCacheKey(ctx, currencyNumber, "GetCurrencyIDByNumber");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return Convert.ToInt64(cache);
            }

            long currencyId = 0;
            // This check runs after the cache lookup, so these two values never reach the query or
            // the cache.
            if (currencyNumber.Equals("") || currencyNumber.ToUpperInvariant() == "ZHBWB")
            {
                return currencyId;
            }
            if (!string.IsNullOrWhiteSpace(currencyNumber))
            {
                //业务WCF接口调用
                DataTable dt = GetInfoWithQueryService(ctx, "BD_Currency"
                        , "FCURRENCYID", String.Format("FNUMBER='{0}'", EscapeSqlValue(currencyNumber)));
                if (dt != null && dt.Rows.Count > 0)
                {
                    currencyId = Convert.ToInt64(dt.Rows[0]["FCURRENCYID"]);
                }
                else
                {
                    throw new KDBusinessException("", string.Format(ResManager
                        .LoadKDString("公式中编码为“{0}”的币别不存在。", "002407000017170", SubSystemType.KDSVR), currencyNumber));
                }
            }

            CallContext.SetData(cachekey, currencyId);
            return currencyId;
        }
        /// <summary>
        /// Reverse of GetCurrencyIDByNumber without any exception: an unknown id yields "", and
        /// that "" is cached.
        /// </summary>
        public static string GetCurrencyNumberById(Context ctx, long currencyId)
        {
            string cachekey = GetCacheKey(ctx, currencyId, "GetCurrencyNumberById");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as string;
            }
            string currencyNumber = "";
            //业务WCF接口调用
            DataTable dt = GetInfoWithQueryService(ctx, "BD_Currency"
                    , "FNUMBER", String.Format("FCURRENCYID={0}", currencyId));
            if (dt != null && dt.Rows.Count > 0)
            {
                currencyNumber = dt.Rows[0]["FNUMBER"].ToString();
            }

            CallContext.SetData(cachekey, currencyNumber);
            return currencyNumber;
        }


        /// <summary>
        /// Reads the FNumber of the KDS_AmountUnit whose FID is currUnitID; an unknown id gives "",
        /// which is cached.
        /// </summary>
        public static string GetCurrUnitNumberByID(Context ctx, long currUnitID)
        {
            string cachekey = GetCacheKey(ctx, currUnitID, "GetCurrUnitNumberByID");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return cache as string;
            }
            string currUnitNumber = "";
            string strField = "FNumber";
            string strSql = string.Format("FID = {0}", currUnitID);
            DataTable dt = GetInfoWithQueryService(ctx, "KDS_AmountUnit", strField, strSql);
            if (dt != null
                        && dt.Rows.Count > 0)
            {
                currUnitNumber = dt.Rows[0][0].ToString();
            }

            CallContext.SetData(cachekey, currUnitNumber);
            return currUnitNumber;
        }

        /// <summary>
        /// Null, empty or whitespace numbers return 0 without caching. An unknown number throws
        /// KDBusinessException with the localised message and caches nothing. A found FID is
        /// cached.
        /// </summary>
        public static long GetCurrUnitIDByNumber(Context ctx, string currUnitNumber)
        {
            string cachekey = GetCacheKey(ctx, currUnitNumber, "GetCurrUnitIDByNumber");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return Convert.ToInt64(cache);
            }

            long currUnitId = 0;
            if (string.IsNullOrWhiteSpace(currUnitNumber))
            {
                return currUnitId;
            }
            string strField = "FID";
            string strSql = string.Format("FNumber = '{0}'", EscapeSqlValue(currUnitNumber));
            DataTable dt = GetInfoWithQueryService(ctx, "KDS_AmountUnit", strField, strSql);
            if (dt != null
                    && dt.Rows.Count > 0)
            {
                currUnitId = Convert.ToInt64(dt.Rows[0][0].ToString());
            }
            else
            {
                throw new KDBusinessException("", string.Format(ResManager
                    .LoadKDString("公式中编码为“{0}”的金额单位不存在。", "002407000017171", SubSystemType.KDSVR), currUnitNumber));
            }

            CallContext.SetData(cachekey, currUnitId);
            return currUnitId;
        }

        /// <summary>
        /// Returns the currency's FAmountDigits; an unknown id gives 0, and that 0 is cached.
        /// </summary>
        public static int GetCurrencyDigits(Context ctx, long currencyId)
        {
            string cachekey = GetCacheKey(ctx, currencyId, "GetCurrencyDigits");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return Convert.ToInt32(cache);
            }

            int currencyDigit = 0;
            // Builds the query with a new QueryService and a QueryBuilderParemeter, filtering
            // through FilterClauseWihtKey, instead of going through GetInfoWithQueryService.
            QueryService queryService = new QueryService();
            QueryBuilderParemeter paremeter = new QueryBuilderParemeter();
            paremeter.FormId = "BD_Currency";
            paremeter.SelectItems.Add(new SelectorItemInfo("FAmountDigits"));
            paremeter.FilterClauseWihtKey = string.Format("FCurrencyID = {0}", currencyId);
            DataTable resultTable = queryService.GetDataTable(ctx, paremeter);
            if (resultTable != null
                        && resultTable.Rows.Count > 0)
            {
                currencyDigit = Convert.ToInt32(resultTable.Rows[0]["FAmountDigits"]);
            }

            CallContext.SetData(cachekey, currencyDigit);
            return currencyDigit;
        }



        /// <summary>
        /// The value returned is the scope type's FVersionGroupId column, not the FID that
        /// GetScopeTypeNumberByID filters on. An unknown number throws KDBusinessException and
        /// nothing is cached.
        /// </summary>
        public static long GetScopeTypeIdByNumber(Context ctx, string number)
        {
            string cachekey = GetCacheKey(ctx, number, "GetScopeTypeIdByNumber");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return Convert.ToInt64(cache);
            }

            long scopeTypeId;

            string filter = String.Format("FNumber = '{0}'", EscapeSqlValue(number));
            DataTable dt =
                GetInfoWithQueryService(ctx, "CR_ScopeType", "FVersionGroupId", filter);
            if (dt != null
                    && dt.Rows.Count > 0)
            {
                scopeTypeId = Convert.ToInt64(dt.Rows[0][0].ToString());
            }
            else
            {
                throw new KDBusinessException("", string.Format(ResManager
                    .LoadKDString("公式中编码为“{0}”的合并方案不存在。", "002407000017172", SubSystemType.KDSVR), number));
            }

            CallContext.SetData(cachekey, scopeTypeId);
            return scopeTypeId;
        }

        /// <summary>
        /// Returns the FEntryId of the CR_Scope with this number, the same column
        /// GetScopeNumberByID filters on, so the two map in opposite directions over one column. An
        /// unknown number throws KDBusinessException and is not cached.
        /// </summary>
        public static long GetScopeIdByNumber(Context ctx, string number)
        {
            string cachekey = GetCacheKey(ctx, number, "GetScopeIdByNumber");
            object cache = CallContext.GetData(cachekey);
            if (cache != null)
            {
                return Convert.ToInt64(cache);
            }

            long scopeId;

            string filter = String.Format("FNumber = '{0}'", EscapeSqlValue(number));
            DataTable dt =
                GetInfoWithQueryService(ctx, "CR_Scope", "FEntryId", filter);
            if (dt != null
                    && dt.Rows.Count > 0)
            {
                scopeId = Convert.ToInt64(dt.Rows[0][0].ToString());
            }
            else
            {
                throw new KDBusinessException("", String.Format(ResManager
                .LoadKDString("公式中编码为“{0}”的合并范围不存在。", "002407030037454", SubSystemType.KDSVR), number));
            }
            CallContext.SetData(cachekey, scopeId);

            return scopeId;
        }

        /// <summary>
        /// Returns (FAcctSystemId, FAccountOrgId) of the first book with this number, or null when
        /// none matches, so callers must check for null before reading Item1 or Item2. Nothing is
        /// cached.
        /// </summary>
        public static Tuple<long, long> GetAcctSystemIdAndOrgIdByBookNumber(Context ctx, string strBookNumber)
        {
            string strSql = String.Format("FNumber = '{0}'", EscapeSqlValue(strBookNumber));
            string strRelationFields = "FBookID,FNumber,FName,FAcctSystemId,FAccountOrgId";
            DataTable dt =
                GetInfoWithQueryService(ctx, "BD_AccountBook", strRelationFields, strSql);
            if (dt != null
                        && dt.Rows.Count > 0)
            {
                return new Tuple<long, long>(
                    Convert.ToInt64(dt.Rows[0]["FAcctSystemId"])
                    , Convert.ToInt64(dt.Rows[0]["FAccountOrgId"]));
            }
            return null;
        }

        /// <summary>
        /// Copies the rows into a new table that has the schema of the first row's table; ImportRow
        /// keeps each row's values and row state. An empty array returns a new table with no
        /// columns, and a null array throws NullReferenceException at drows.Length.
        /// </summary>
        public static DataTable DataRowsToDataTable(DataRow[] drows)
        {
            DataTable dt = new DataTable();
            if (drows.Length > 0)
            {
                dt = drows[0].Table.Clone();
                foreach (DataRow row in drows)
                {
                    dt.ImportRow(row);
                }
            }

            return dt;
        }

        /// <summary>
        /// 缓存报表相关内容
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        public static void SetSlotData(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            // Stores the four values in named slots of KdsCalcCacheMananger; ReportProperty is
            // computed from ctx and report when this runs rather than stored as given.
            KdsCalcCacheMananger.SetNamedSlotData("Context", ctx);
            KdsCalcCacheMananger.SetNamedSlotData("KDSContext", kdsContext);
            KdsCalcCacheMananger.SetNamedSlotData("EKDReport", report);
            KdsCalcCacheMananger.SetNamedSlotData("ReportProperty", CommonHelper.GenReportProperty( ctx, report));
        }

        public static void ReleaseSlotData()
        {
        }


        /// <summary>
        /// Maps a cycle name, or its digit as a string, to a cycle id of 1, 2, 4, 5, 6 or 7, and to
        /// -1 for anything else. Names are compared with localised resource strings that are loaded
        /// once and kept in dctCylceLocalIdName under keys of the form cycle_localId. Checks run in
        /// cycle order, so e.g. "5" loads and caches the names for 1, 2 and 4 before it matches at
        /// 5.
        /// </summary>
        public static int GetCycleId(int localId, string strCylceName)
        {
            // localId only forms the cache key; the resource string itself is loaded without it.
            string key = $"1_{localId}";
            string cylceName = "";
            if (!dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                cylceName = ResManager.LoadKDString("会计期间", "002407030020643", SubSystemType.KDSVR);
                dctCylceLocalIdName[key] = cylceName;
            }


            // The comparison is exact and case-sensitive, and no trimming is done.
            if (strCylceName == cylceName || strCylceName == "1")
            {
                return 1;
            }

            key = $"2_{localId}";
            if (!dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                cylceName = ResManager.LoadKDString("日报", "002407030020644", SubSystemType.KDSVR);
                dctCylceLocalIdName[key] = cylceName;
            }

            if (strCylceName == cylceName || strCylceName == "2")
            {
                return 2;
            }

            key = $"4_{localId}";
            if (!dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                cylceName = ResManager.LoadKDString("月报", "002407030020645", SubSystemType.KDSVR);
                dctCylceLocalIdName[key] = cylceName;
            }
            if (strCylceName == cylceName || strCylceName == "4")
            {
                return 4;
            }

            key = $"5_{localId}";
            if (!dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                cylceName = ResManager.LoadKDString("季报", "002407030020646", SubSystemType.KDSVR);
                dctCylceLocalIdName[key] = cylceName;
            }

            if (strCylceName == cylceName || strCylceName == "5")
            {
                return 5;
            }

            key = $"6_{localId}";
            if (!dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                cylceName = ResManager.LoadKDString("半年报", "002407030020647", SubSystemType.KDSVR);
                dctCylceLocalIdName[key] = cylceName;
            }
            if (strCylceName == cylceName || strCylceName == "6")
            {
                return 6;
            }

            key = $"7_{localId}";
            if (!dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                cylceName = ResManager.LoadKDString("年报", "002407030020648", SubSystemType.KDSVR);
                dctCylceLocalIdName[key] = cylceName;
            }

            if (strCylceName == cylceName || strCylceName == "7")
            {
                return 7;
            }
            // The ids skip 3, so "3" also ends here with -1.
            return -1;
        }

        /// <summary>
        /// Same mapping as the cached overload but without a cache: each call loads up to six
        /// resource strings again.
        /// </summary>
        [Obsolete("已作废")]
        public static int GetCycleId(string strCylceName)
        {
            int cycleId = -1;
            if (strCylceName == ResManager.LoadKDString("会计期间", "002407030020643", SubSystemType.KDSVR) || strCylceName == "1")
            {
                cycleId = 1;
            }
            else if (strCylceName == ResManager.LoadKDString("日报", "002407030020644", SubSystemType.KDSVR) || strCylceName == "2")
            {
                cycleId = 2;
            }
            else if (strCylceName == ResManager.LoadKDString("月报", "002407030020645", SubSystemType.KDSVR) || strCylceName == "4")
            {
                cycleId = 4;
            }
            else if (strCylceName == ResManager.LoadKDString("季报", "002407030020646", SubSystemType.KDSVR) || strCylceName == "5")
            {
                cycleId = 5;
            }
            else if (strCylceName == ResManager.LoadKDString("半年报", "002407030020647", SubSystemType.KDSVR) || strCylceName == "6")
            {
                cycleId = 6;
            }
            else if (strCylceName == ResManager.LoadKDString("年报", "002407030020648", SubSystemType.KDSVR) || strCylceName == "7")
            {
                cycleId = 7;
            }

            return cycleId;
        }

        /// <summary>
        /// Reverse mapping without a cache; ids other than 1, 2 and 4 to 7 give an empty string.
        /// </summary>
        [Obsolete("已作废")]
        public static string GetCycleName(int cycleId)
        {
            string cycleName = string.Empty;
            if (cycleId == 1)
            {
                cycleName = ResManager.LoadKDString("会计期间", "002407030020643", SubSystemType.KDSVR);
            }
            else if (cycleId == 2)
            {
                cycleName = ResManager.LoadKDString("日报", "002407030020644", SubSystemType.KDSVR);
            }
            else if (cycleId == 4)
            {
                cycleName = ResManager.LoadKDString("月报", "002407030020645", SubSystemType.KDSVR);
            }
            else if (cycleId == 5)
            {
                cycleName = ResManager.LoadKDString("季报", "002407030020646", SubSystemType.KDSVR);
            }
            else if (cycleId == 6)
            {
                cycleName = ResManager.LoadKDString("半年报", "002407030020647", SubSystemType.KDSVR);
            }
            else if (cycleId == 7)
            {
                cycleName = ResManager.LoadKDString("年报", "002407030020648", SubSystemType.KDSVR);
            }
            return cycleName;
        }

        /// <summary>
        /// Looks up dctCylceLocalIdName under the key localId_cycleId before loading the localised
        /// name. An unknown cycleId stores and returns an empty string, so later calls with it hit
        /// the cache.
        /// </summary>
        public static string GetCycleName(int localId, int cycleId)
        {
            string cylceName = string.Empty;

            string key = $"{localId}_{cycleId}";
            if (dctCylceLocalIdName.TryGetValue(key, out cylceName))
            {
                return cylceName;
            }

            if (cycleId == 1)
            {
                cylceName = ResManager.LoadKDString("会计期间", "002407030020643", SubSystemType.KDSVR);
            }
            else if (cycleId == 2)
            {
                cylceName = ResManager.LoadKDString("日报", "002407030020644", SubSystemType.KDSVR);
            }
            else if (cycleId == 4)
            {
                cylceName = ResManager.LoadKDString("月报", "002407030020645", SubSystemType.KDSVR);
            }
            else if (cycleId == 5)
            {
                cylceName = ResManager.LoadKDString("季报", "002407030020646", SubSystemType.KDSVR);
            }
            else if (cycleId == 6)
            {
                cylceName = ResManager.LoadKDString("半年报", "002407030020647", SubSystemType.KDSVR);
            }
            else if (cycleId == 7)
            {
                cylceName = ResManager.LoadKDString("年报", "002407030020648", SubSystemType.KDSVR);
            }

            dctCylceLocalIdName.Add(key, cylceName);

            return cylceName;
        }

        /// <summary>
        /// Finds the non-sample report (FISSAMPLE '0') made from sample reportSample for the given
        /// currency number, amount unit number, year and period, then returns the default data
        /// model of its sheet named sheetName, matched ignoring case. Null comes back when no
        /// report or sheet matches, and only a found model is cached.
        /// </summary>
        public static DefaultSheetDataModel GetSheetDataModelByArgs(Context ctx, KDSContext kdsContext, string reportSample, string currencyNumber, string currencyUnitNumber, int year, int period, string sheetName)
        {
            // E.g. sample S1, currency C1, unit U1, year 10, period 3 and sheet A give the key
            // S1_C1_U1_10_3_A, which GetCacheKey then combines with the tag DefaultSheetDataModel.
            string cachekey = $"{reportSample}_{currencyNumber}_{currencyUnitNumber}_{year}_{period}_{sheetName}";

            DefaultSheetDataModel dataModel = null;
            string sampleCachekey = GetCacheKey(ctx, cachekey, "DefaultSheetDataModel");
            object cache = CallContext.GetData(sampleCachekey);
            if (cache != null)
            {
                return cache as DefaultSheetDataModel;
            }

            string sql = $@"select FRPTID from T_KDS_RPT R 
                    inner join T_BD_CURRENCY C ON R.FCURRENCYID=C.FCURRENCYID and C.FNUMBER=@CurrencyNumber
                    inner join T_BD_AMOUNTUNIT U ON R.FCURRUNITID=U.FID and U.FNUMBER=@CurrenctUnitNumber
                    where FISSAMPLE='0' and FSAMPLEID=@SampleId and FYEAR=@Year and FPERIOD=@Period";
            List<SqlParam> listParams = new List<SqlParam>();
            listParams.Add(new SqlParam("@CurrencyNumber", KDDbType.AnsiString, currencyNumber));
            listParams.Add(new SqlParam("@CurrenctUnitNumber", KDDbType.AnsiString, currencyUnitNumber));
            listParams.Add(new SqlParam("@SampleId", KDDbType.AnsiString, reportSample));
            listParams.Add(new SqlParam("@Year", KDDbType.Int32, year));
            listParams.Add(new SqlParam("@Period", KDDbType.Int32, period));
            // Guid.Empty is the default when the query finds no row, so it serves as the not-found
            // signal; if several reports match, ExecuteScalar yields only one id.
            Guid reportid = DBUtils.ExecuteScalar(ctx, sql, Guid.Empty, listParams.ToArray());
            if (reportid == Guid.Empty)
            {
                return null;
            }

            EKDReport report = GetReportDetail(ctx, kdsContext, reportid);

            if (report != null)
            {
                // Matching ignores case; if several sheets share the name, the first one is used.
                var sheets = report.Sheets.Where(s => StringUtils.EqualsIgnoreCase(sheetName, s.FName));
                if (sheets.Count() == 0)
                {
                    return null;
                }

                dataModel = sheets.First().GetDefaultDataModel().DataModel;
                CallContext.SetData(sampleCachekey, dataModel);
            }
            return dataModel;
        }
    }
}
