/*
 * Looks up accounting and organisation base data by number or by ID: account books, the highest
 * sub-account number, cash flow types, flex item and flex aux property schemas, organisations,
 * materials, accounting policies, price lists and profit centers. Most methods share one pattern.
 * They build a key from their input and their own name with GetCacheKey, return the object held in
 * CallContext under that key, and only on a miss run a parameterised SQL query, a QueryService
 * query, a GetInfoWithQueryService call or a view-service load, then store the result under the
 * key. Later calls on the same call context reuse it. GetMainBookNumber and GetDefaultAcctBookId
 * go through GetDefaultAcctBookInfo, and GetOrgIdByMultiNumber turns user input into a filter with
 * GetMultiNumberFilter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// 数据报表引擎通用功能
    /// </summary>
    public partial class KDSCalSvcCommonFunction
    {
        /// <summary>
        /// 获取会计账簿编码相关详细信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="accBookNumber">账簿编码</param>
        /// <returns></returns>
        public static DynamicObject GetAcctBookDetailInfo(Context ctx, string accBookNumber)
        {
            // The key is built from the book number, so each book number gets its own cached row.
            // A hit is cast back with "as", so whatever was stored under this key must be a
            // DynamicObject.
            string cacheKey = GetCacheKey(ctx, accBookNumber, nameof(GetAcctBookDetailInfo));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObject;
            }
            DynamicObject returnValue = null;
            // Only books whose FDOCUMENTSTATUS is 'C' match. The table name is inserted with
            // string.Format, while the book number is bound as @FNumber, and a null number is
            // bound as an empty string.
            var sqlWhere = string.Format(@"SELECT FBookID,FNumber,FBookType,FAcctSystemId, FAccountOrgId, FACCTTABLEID, FCurrentYear, FCurrentPeriod,FSTARTYEAR,FSTARTPERIOD FROM {0} 
                    WHERE FNumber =@FNumber  AND FDOCUMENTSTATUS = 'C'", "T_BD_AccountBook");
            SqlParam[] parameters = new SqlParam[] { new SqlParam("@FNumber", KDDbType.String, accBookNumber ?? string.Empty) };
            var dy = DBUtils.ExecuteDynamicObject(ctx, sqlWhere, null, null, CommandType.Text, parameters);
            // The row is cached only when one is found. A missing book returns null and stores
            // nothing, so every later call for that number queries again.
            if (dy.Count > 0)
            {
                returnValue = dy[0];
                CallContext.SetData(cacheKey, returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// 获取会计科目下级科目的最大编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="accountNumber">会计科目</param>
        /// <returns></returns>
        public static string GetMaxAccountNumber(Context ctx, string accountNumber)
        {
            // Only the part before the first '.' is kept, for example "1001.01" becomes "1001", so
            // any account in a branch maps to the same top-level search and cache key. A leading
            // '.' gives index 0 and is left untouched.
            var indx = accountNumber.IndexOf('.');
            if (indx > 0)
            {
                accountNumber = accountNumber.Substring(0, indx);
            }
            string cacheKey = GetCacheKey(ctx, accountNumber, nameof(GetMaxAccountNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as string;
            }
            string returnValue = "";
            // The pattern appends ".%", so "1001" matches "1001.01" and "1001.02.03" but not
            // "1001" itself or "10011". MAX compares the numbers as strings, not as numbers.
            var sqlWhere = @"SELECT MAX(FNUMBER) FROM T_BD_ACCOUNT WHERE FNUMBER LIKE @AccountNumber";
            SqlParam[] parameters = new SqlParam[] { new SqlParam("@AccountNumber", KDDbType.String, accountNumber + ".%") };
            returnValue = DBUtils.ExecuteScalar<string>(ctx, sqlWhere, accountNumber, parameters);
            // A null result is stored as null, and GetData then returns null, which reads as a
            // miss, so the query runs again on the next call.
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// 返回现金流量类型编码列表
        /// </summary>
        /// <param name="ctx"></param>
        public static List<string> GetCashFlowTypeNumberList(Context ctx)
        {
            // There is no input, so one list covers the whole account set for this call context.
            // Callers get the cached list instance itself.
            string cacheKey = GetCacheKey(ctx, "", nameof(GetCashFlowTypeNumberList));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as List<string>;
            }
            List<string> returnValue = new List<string>();
            var sqlWhere = "select FNUMBER from T_GL_CASHFLOWTYPE";
            using (var reader = DBUtils.ExecuteReader(ctx, sqlWhere))
            {
                while (reader.Read())
                {
                    // Convert.ToString turns a database null into an empty string, so the list
                    // never holds null entries.
                    returnValue.Add(Convert.ToString(reader["FNUMBER"]));
                }
                reader.Close();
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// 获取辅助资料属性
        /// </summary>
        /// <param name="ctx"></param>
        public static DynamicObjectCollection GetFlexItemSchema(Context ctx)
        {
            string cacheKey = GetCacheKey(ctx, "", nameof(GetFlexItemSchema));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObjectCollection;
            }
            // Each CASE picks the source table and field names by value type. For '0' they come
            // from the lookup class row joined on FValueSource. For '1' they are fixed to the
            // assistant data entry table with key FENTRYID, key type 2, number FNUMBER and name
            // FDATAVALUE. Any other value type yields NULL in these columns.
            var sqlWhere = string.Format(@"SELECT t0.FID,t0l.FNAME,t0.FNUMBER,t0.FFLEXNUMBER,t0.FVALUETYPE,t2.FSTRATEGYTYPE, t1.FORGFIELDNAME,
					CASE t0.FVALUETYPE WHEN '0' THEN t1.FTABLENAME WHEN '1' THEN 'T_BAS_ASSISTANTDATAENTRY' END FTABLENAME,
                    CASE t0.FVALUETYPE WHEN '0' THEN t1.FTABLENAME || '_L' WHEN '1' THEN 'T_BAS_ASSISTANTDATAENTRY_L' END FTABLENAME_L,
                    CASE t0.FVALUETYPE WHEN '0' THEN t1.FPKFIELDNAME WHEN '1' THEN 'FENTRYID' END FPKFIELDNAME,
                    CASE t0.FVALUETYPE WHEN '0' THEN t1.FPKFIELDTYPE WHEN '1' THEN 2 END FPKFIELDTYPE,
                    CASE t0.FVALUETYPE WHEN '0' THEN t1.FNUMBERFIELDNAME WHEN '1' THEN 'FNUMBER' END FNUMBERFIELDNAME,
                    CASE t0.FVALUETYPE WHEN '0' THEN t1.FNAMEFIELDNAME WHEN '1' THEN 'FDATAVALUE' END FNAMEFIELDNAME,
                    CASE t0.FVALUETYPE WHEN '0' THEN t1.FNAMEISLOCALE WHEN '1' THEN 1 END FNAMEISLOCALE                    
                    FROM t_bd_flexitemproperty t0
                    LEFT JOIN t_bd_flexitemproperty_L t0l on t0.FID=t0l.FID and T0l.FLOCALEID={0}
                    LEFT JOIN t_meta_lookupclass t1 on t1.FFormId = t0.FValueSource 
                    LEFT JOIN t_meta_basedatatype t2 on t2.FBaseDataTypeId = t1.FFormId
                    WHERE t0.Fdocumentstatus='C' and t0.fforbidstatus='A'", ctx.UserLocale.LCID);
            // The name is joined for the user's locale (LCID formatted into the SQL), while the
            // cache key passed in is only the method name. Only rows with document status 'C' and
            // forbid status 'A' are returned.
            DynamicObjectCollection returnValue = DBUtils.ExecuteDynamicObject(ctx, sqlWhere);
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// 获取辅助资料属性
        /// </summary>
        /// <param name="ctx"></param>
        public static DynamicObjectCollection GetFlexAuxProperty(Context ctx)
        {
            string cacheKey = GetCacheKey(ctx, "", nameof(GetFlexAuxProperty));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObjectCollection;
            }
            // Unlike GetFlexItemSchema, there is no CASE by value type. Table, key and number
            // fields always come from the lookup class joined on FValueSource, so rows with no
            // matching lookup class carry NULL in those columns. FPKFIELDTYPE is selected twice.
            var sqlWhere = @"SELECT t0.FID,t0.FNUMBER,t0.FFLEXNUMBER,t0.FVALUETYPE,t0.FVALUESOURCE,
                    t1.FPKFIELDTYPE, t2.FSTRATEGYTYPE, t1.FPKFIELDNAME,t1.FPKFIELDTYPE,
                    t1.FORGFIELDNAME,t1.FNUMBERFIELDNAME, t1.FTABLENAME
                    FROM T_BD_FLEXAUXPROPERTY t0
                    LEFT JOIN t_meta_lookupclass t1 on t1.FFormId = t0.FValueSource 
                    LEFT JOIN t_meta_basedatatype t2 on t2.FBaseDataTypeId = t1.FFormId
                    WHERE t0.Fdocumentstatus='C' and t0.fforbidstatus='A'";
            DynamicObjectCollection returnValue = DBUtils.ExecuteDynamicObject(ctx, sqlWhere);
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// 获取核算项目的ID
        /// <para>业务场景：凭证分录的辅助资料是从MYN_TELVILIN_TemplateLog取数，只能获取核算项目编码，但是在构建核算维度时需要核算项目ID</para>
        /// <para>调用此方法通过核算项目编码获取核算项目的ID</para>
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="valueType">辅助资料类型；0 基础资料；1 自定义 ；3 动态对象 </param>
        /// <param name="valueSource">核算项目具体类型(基础资料指基础资料的FormId;自定义指自定义类型的ID)</param>
        /// <param name="baseDataNumber">核算项目编码</param>
        /// <returns></returns>
        public static Tuple<EnumPkFieldType, object> GetFlexBaseDataId(Context ctx, string valueType, string valueSource, string baseDataNumber)
        {
            object returnValue = null;
            EnumPkFieldType enumPk = EnumPkFieldType.String;
            // All three inputs go into the key, so the same number under two different sources or
            // value types is cached separately.
            string key = $"{valueType}_{valueSource}_{baseDataNumber}";//构造 缓存Key
            string cacheKey = GetCacheKey(ctx, key, nameof(GetFlexBaseDataId));
            object oCacheData = CallContext.GetData(cacheKey);//获取线程缓存
            if (oCacheData != null)
            {
                return oCacheData as Tuple<EnumPkFieldType, object>;//有缓存返回缓存
            }
            //获取ID：按类型分开处理，因为是从基础资料的主键获取ID
            if (valueType == "0")   //0 基础资料
            {
                // For base data, the form's metadata supplies the primary key name and type and
                // the key of its number field, so the lookup works for any form passed in
                // valueSource.
                MetaDataService metaDataService = new MetaDataService();//元数据服务
                FormMetadata valueMeta = (FormMetadata)metaDataService.Load(ctx, valueSource, true);    //基础资料元数据
                Form valueForm = valueMeta.BusinessInfo.GetForm();
                string pkName = valueForm.PkFieldName;  //主键名称
                enumPk = valueForm.PkFieldType;         //主键类型
                string numberFName = valueForm.NumberFieldKey; //编码属性名
                IViewService viewService = ServiceFactory.GetViewService(ctx);
                // The filter compares the number field with the given number, with single quotes
                // doubled. Only the primary key is selected, and the first match's "Id" is taken.
                // No match leaves returnValue null.
                DynamicObject[] valueObject = viewService.LoadFromCache(ctx, valueSource, SelectorItemInfo.CreateItems(pkName), OQLFilter.CreateHeadEntityFilter($"{numberFName} = '{baseDataNumber?.Replace("'", "''")}'"));
                if (valueObject.Length > 0)
                {
                    returnValue = valueObject[0]["Id"];
                }
            }
            else if (valueType == "1")  //1 自定义
            {
                enumPk = EnumPkFieldType.String;
                // For custom assistant data, the entry key comes from T_BAS_ASSISTANTDATAENTRY
                // where FID is the source and FNUMBER is the number, and it is always treated as a
                // string key.
                string sqlWhere = @"select FENTRYID from T_BAS_ASSISTANTDATAENTRY where FID =@ValueSource and FNUMBER = @BaseDataNumber";
                List<SqlParam> parameters = new List<SqlParam>();
                parameters.Add(new SqlParam("@ValueSource", KDDbType.String, valueSource));
                parameters.Add(new SqlParam("@BaseDataNumber", KDDbType.String, baseDataNumber));
                returnValue = DBUtils.ExecuteScalar<string>(ctx, sqlWhere, "", parameters.ToArray());
            }

            // Only a found ID is cached. A value type other than "0" or "1", or a number with no
            // match, returns the String key type with a null ID, and the lookup repeats on the
            // next call.
            if (returnValue != null)
            {
                CallContext.SetData(cacheKey, new Tuple<EnumPkFieldType, object>(enumPk, returnValue));//存入线程缓存
            }
            // A new tuple is returned even on the uncached path, so callers must check Item2 for
            // null rather than the tuple.
            return new Tuple<EnumPkFieldType, object>(enumPk, returnValue);
        }

        /// <summary>
        /// 根据利润中心，获取价目表编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="profitCenterId">利润中心ID</param>
        /// <returns></returns>
        public static string GetDefaultPriceListNumberByProfitCenterId(Context ctx, long profitCenterId)
        {
            //尝试从缓存中取
            string cacheKey = GetCacheKey(ctx, profitCenterId, nameof(GetDefaultPriceListNumberByProfitCenterId));
            // The profit center ID alone forms the key, so each profit center keeps one cached
            // price list number.
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as string;
            }

            //返回值
            string returnValue;
            // Only price lists with document status 'C' and forbid status 'A' match. They are
            // ordered by FMODIFYDATE ascending, and the scalar read returns the first column of
            // the first row, which is the earliest-modified match.
            string sqlWhere = @"select FNUMBER from T_BD_ProfitCenterPrice 
                    where FPROFITCENTERID = @ProfitCenterId and FDOCUMENTSTATUS='C' and FFORBIDSTATUS='A' order by FMODIFYDATE";
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@ProfitCenterId", KDDbType.Int64, profitCenterId));
            // With no match the result can be null. That null is stored and reads back as a miss,
            // so the query repeats.
            returnValue = DBUtils.ExecuteScalar<string>(ctx, sqlWhere, "", parameters.ToArray());
            //把其存入缓存
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// 获取默认账簿的详细信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctSysId">账簿所属核算体系ID</param>
        /// <param name="acctOrgId">账簿所属会计主体（应等于核算体系的主要核算组织）</param>
        /// <returns></returns>
        public static DynamicObject GetDefaultAcctBookInfo(Context ctx, long acctSysId, long acctOrgId)
        {
            // Accounting system and organisation are joined with '_' into one key, for example
            // 1_100, so each pair is cached separately.
            string cacheKey = GetCacheKey(ctx, $"{acctSysId}_{acctOrgId}", nameof(GetDefaultAcctBookInfo));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObject;
            }
            DynamicObject returnValue = null;
            // Books are sorted by FBookType descending, then by number, and only the first row is
            // kept. The book with the highest type wins, and ties go to the lowest number.
            var sqlWhere = string.Format(@"SELECT FBookID,FNumber,FBookType,FAcctSystemId, FAccountOrgId, FACCTTABLEID, FCurrentYear, FCurrentPeriod,FSTARTYEAR,FSTARTPERIOD FROM {0} 
                    WHERE FAcctSystemId = @FAcctSystemId AND FAccountOrgId = @FAccountOrgId AND FDOCUMENTSTATUS = 'C' and  FForbidStatus = 'A'
                    Order by FBookType Desc,FNumber ASC", "T_BD_AccountBook");
            List<SqlParam> parameters = new List<SqlParam>() {
                new SqlParam("@FAcctSystemId", KDDbType.Int64, acctSysId),
                new SqlParam("@FAccountOrgId", KDDbType.Int64, acctOrgId)
            };
            var dy = DBUtils.ExecuteDynamicObject(ctx, sqlWhere, null, null, CommandType.Text, parameters.ToArray());
            if (dy.Count > 0)
            {
                returnValue = dy[0];
                // As in GetAcctBookDetailInfo, only a found book is cached. A missing pair queries
                // again each time.
                CallContext.SetData(cacheKey, returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// Reuses GetDefaultAcctBookInfo and its cache, returning the book's number, or an empty
        /// string when the pair has no book.
        /// </summary>
        public static string GetMainBookNumber(Context ctx, long acctSystemId, long orgId)
        {
            var aBookInfo = GetDefaultAcctBookInfo(ctx, acctSystemId, orgId);
            if (aBookInfo != null)
            {
                return aBookInfo["FNumber"].ToString();
            }
            return "";
        }

        /// <summary>
        /// 获取默认账簿ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctSysId">账簿所属核算体系ID</param>
        /// <param name="acctOrgId">账簿所属会计主体（应等于核算体系的主要核算组织）</param>
        /// <returns></returns>
        public static long GetDefaultAcctBookId(Context ctx, long acctSysId, long acctOrgId)
        {
            // Same source as GetMainBookNumber, but returns FBookID, or 0 when no book is found.
            // Callers must treat 0 as "not found".
            var abookInfo = GetDefaultAcctBookInfo(ctx, acctSysId, acctOrgId);
            if (abookInfo != null)
            {
                return Convert.ToInt64(abookInfo["FBookID"]);
            }
            return 0;
        }

        /// <summary>
        /// 获取“本年利润科目”
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strBookNumber"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetAcctOfProfit(Context ctx, string strBookNumber)
        {
            // The key is the book number, so the profit accounts of each book are cached once per
            // call context.
            string cacheKey = GetCacheKey(ctx, strBookNumber, nameof(GetAcctOfProfit));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObjectCollection;
            }
            // Accounts reach the book through their account table (faccttblid to the book's
            // faccttableid), and their type and group through fgroupid and facctgroupid. Only
            // groups flagged FISPROFIT = '1' are kept. Detail flag and forbidder ID are returned
            // for the caller to filter.
            string sqlWhere = string.Format(@"select g.FAccountType,acct.FAcctId,acct.FNumber,acct.FIsDetail,acct.fforbidderid
                                            from {0} acct
                                            inner join {1} t on acct.fgroupid = t.faccttypeid
                                            inner join {2} g on g.facctgroupid = t.facctgroupid
                                            inner join {3} book on book.faccttableid = acct.faccttblid
                                            where book.FNumber = @BookNumber and FISPROFIT= '1' ",
                    "T_BD_ACCOUNT", "T_BD_ACCOUNTTYPE", "T_BD_ACCOUNTGROUP", "T_BD_ACCOUNTBOOK");
            SqlParam[] parameters = new SqlParam[] { new SqlParam("@BookNumber", KDDbType.String, strBookNumber ?? string.Empty) };

            DynamicObjectCollection returnCol = DBUtils.ExecuteDynamicObject(ctx, sqlWhere, null, null, CommandType.Text, parameters);
            // The collection is stored whatever it holds, so a book with no profit accounts is
            // cached as an empty result when the query returns a collection.
            CallContext.SetData(cacheKey, returnCol);
            return returnCol;
        }

        public static string GetAcctSystemNumberByID(Context ctx, long acctSystemID)
        {
            // This and the other ID-to-number lookups below start from an empty string and store
            // it on a miss. The empty string is non-null, so "not found" is cached too and is not
            // queried again.
            string cacheKey = GetCacheKey(ctx, acctSystemID, nameof(GetAcctSystemNumberByID));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as string;
            }
            string returnValue = "";
            string selectFields = "FNumber";        //编码字段名
            // The ID is a long formatted into the filter, so it needs no quoting.
            string filter = string.Format("FAcctSystemID = {0}", acctSystemID);
            DataTable dtTmp = GetInfoWithQueryService(ctx, "Org_AccountSystem", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = dtTmp.Rows[0][0].ToString();
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        public static long GetAcctSystemIdByNumber(Context ctx, string number)
        {
            string cacheKey = GetCacheKey(ctx, number, nameof(GetAcctSystemIdByNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                // The cached value is a boxed long, non-null even when it is 0, so a cached "not
                // found" 0 is returned without a query.
                return Convert.ToInt64(oCacheData);
            }
            long returnValue = 0;
            string selectFields = "FAcctSystemID";        //ID字段名
            // The number is placed in quotes with single quotes doubled, so a number such as O'1
            // becomes 'O''1'. A null number produces FNumber = ''.
            string filter = string.Format("FNumber = '{0}'", number?.Replace("'", "''"));
            DataTable dtTmp = GetInfoWithQueryService(ctx, "Org_AccountSystem", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                // The first column of the first row is converted through its string form, so a
                // non-numeric or empty value would throw here.
                returnValue = Convert.ToInt64(dtTmp.Rows[0][0].ToString());
            }
            // 0 is stored when nothing matches, so the miss is remembered for the rest of the call
            // context.
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        public static string GetOrgNumberByID(Context ctx, long orgID)
        {
            // Same ID-to-number pattern against ORG_Organizations, with an empty string cached on
            // a miss.
            string cacheKey = GetCacheKey(ctx, orgID, nameof(GetOrgNumberByID));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as string;
            }
            string returnValue = "";
            string selectFields = "FNumber";        //编码字段名
            string filter = string.Format("FOrgID = {0}", orgID);
            DataTable dtTmp = GetInfoWithQueryService(ctx, "ORG_Organizations", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = dtTmp.Rows[0][0].ToString();
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        public static string GetAcctBookNumberByID(Context ctx, long bookID)
        {
            // Same ID-to-number pattern against BD_AccountBook filtered by FBookId. This goes
            // through the query service rather than raw SQL, unlike GetAcctBookDetailInfo.
            string cacheKey = GetCacheKey(ctx, bookID, nameof(GetAcctBookNumberByID));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as string;
            }
            string returnValue = "";
            string selectFields = "FNumber";        //编码字段名
            string filter = string.Format("FBookId = {0}", bookID);
            DataTable dtTmp = GetInfoWithQueryService(ctx, "BD_AccountBook", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = dtTmp.Rows[0][0].ToString();
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        public static long GetOrgIdByNumber(Context ctx, string number)
        {
            // Number-to-ID lookup for organisations. The number is quoted with doubled single
            // quotes, and 0 is cached when nothing matches.
            string cacheKey = GetCacheKey(ctx, number, nameof(GetOrgIdByNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return Convert.ToInt64(oCacheData);
            }
            long returnValue = 0;
            string selectFields = "FOrgID";
            string filter = string.Format("FNumber = '{0}'", number?.Replace("'", "''"));
            DataTable dtTmp = GetInfoWithQueryService(ctx, "ORG_Organizations", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = Convert.ToInt64(dtTmp.Rows[0][0].ToString());
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// 依据组织编码获取组织ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="multiNumber">多组织编码</param>
        /// <returns></returns>
        public static List<long> GetOrgIdByMultiNumber(Context ctx, string multiNumber)
        {
            // The raw input string is the key, so "100,200" and "200,100" are cached as two
            // separate entries.
            string cacheKey = GetCacheKey(ctx, multiNumber, nameof(GetOrgIdByMultiNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as List<long>;
            }
            var listReturn = new List<long>();
            // The input may be a single number, a comma list or a colon range, for example
            // "100:200" gives FNumber>='100' And FNumber<='200'.
            string filter = GetMultiNumberFilter("FNumber", multiNumber);
            DataTable dtTmp = GetInfoWithQueryService(ctx, "ORG_Organizations", "FOrgID", filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                foreach (DataRow rTmp in dtTmp.Rows)
                {
                    listReturn.Add(Convert.ToInt64(rTmp[0].ToString()));
                }
            }
            // The list is stored even when empty, so an input with no match is not queried again
            // on this call context.
            CallContext.SetData(cacheKey, listReturn);
            return listReturn;
        }

        /// <summary>
        /// 将界面录入的内容转换为数据库查询的格式(适用于各种带编码的多选字段：multicoretextbox、multicorecode)
        /// </summary>
        /// <param name="numberFieldKey"></param>
        /// <param name="multiNumber"></param>
        /// <returns></returns>
        public static string GetMultiNumberFilter(string numberFieldKey, string multiNumber)
        {
            // multiNumber must not be null, because IndexOf would throw. Input holding both ':'
            // and ',' is rejected with a localised KDException before any filter is built.
            if (multiNumber.IndexOf(':') > -1 && multiNumber.IndexOf(',') > -1)
            {
                throw new KDException("", ResManager.LoadKDString("多选组织编码不支持同时存在“：”和“,”。", "002407000004364", SubSystemType.BOS, new object[0]));
            }
            StringBuilder bTmp = new StringBuilder();
            if (multiNumber.IndexOf(':') > -1)
            {
                // The bounds are the smallest and largest parts by string comparison, so "200:100"
                // gives the same filter as "100:200". With "100:150:200" the middle part plays no
                // role.
                string minValue = multiNumber.Split(':').Min();
                string maxValue = multiNumber.Split(':').Max();
                // An empty side leaves that bound open, for example ":200" yields only
                // FNumber<='200' and "100:" only FNumber>='100'. The empty string is the smallest
                // value, so with an empty upper side the given number moves to minValue.
                if (string.IsNullOrWhiteSpace(multiNumber.Split(':').Last()))
                {
                    minValue = maxValue;
                    maxValue = string.Empty;
                }
                // Each bound is added only when non-blank, and " And " is placed only when a lower
                // bound already exists. An input of just ":" yields an empty filter.
                if (!string.IsNullOrWhiteSpace(minValue))
                {
                    bTmp.AppendFormat("{0}>='{1}'", numberFieldKey, minValue.Replace("'", "''"));
                }
                if (!string.IsNullOrWhiteSpace(maxValue))
                {
                    if (bTmp.Length > 0)
                    {
                        bTmp.Append(" And ");
                    }
                    bTmp.AppendFormat("{0}<='{1}'", numberFieldKey, maxValue.Replace("'", "''"));
                }
            }
            else if (multiNumber.IndexOf(',') > -1)
            {
                // Quotes are doubled first, then each comma becomes ',' so that "100,200" becomes
                // FNumber in ('100','200'). Spaces around the commas are kept inside the values.
                bTmp.AppendFormat("{0} in ('{1}')", numberFieldKey, multiNumber.Replace("'", "''").Replace(",", "','"));
            }
            else
            {
                // Input with neither separator is an exact match, for example "100" gives
                // FNumber='100'.
                bTmp.AppendFormat("{0}='{1}'", numberFieldKey, multiNumber.Replace("'", "''"));
            }

            return bTmp.ToString();
        }

        /// <summary>
        /// Number-to-ID lookup on BD_MATERIAL that returns FMATERIALID, with 0 cached on a miss.
        /// </summary>
        public static long GetMaterialIdByNumber(Context ctx, string number)
        {
            string cacheKey = GetCacheKey(ctx, number, nameof(GetMaterialIdByNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return Convert.ToInt64(oCacheData);
            }
            long returnValue = 0;
            string selectFields = "FMATERIALID";
            string filter = string.Format("FNumber = '{0}'", number?.Replace("'", "''"));
            DataTable dtTmp = GetInfoWithQueryService(ctx, "BD_MATERIAL", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = Convert.ToInt64(dtTmp.Rows[0][0].ToString());
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }
        /// <summary>
        /// Same form and filter as GetMaterialIdByNumber but returns FMASTERID. It has its own
        /// cache key, so the two results never mix.
        /// </summary>
        public static long GetMaterialMasterIdByNumber(Context ctx, string number)
        {
            string cacheKey = GetCacheKey(ctx, number, nameof(GetMaterialMasterIdByNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return Convert.ToInt64(oCacheData);
            }
            long returnValue = 0;
            string selectFields = "FMASTERID";
            string filter = string.Format("FNumber = '{0}'", number?.Replace("'", "''"));
            DataTable dtTmp = GetInfoWithQueryService(ctx, "BD_MATERIAL", selectFields, filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = Convert.ToInt64(dtTmp.Rows[0][0].ToString());
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        public static DynamicObject GetDefAcctPolicy4Kds(Context ctx, long acctSystemId, long orgId)
        {
            // The key combines accounting system and main organisation in the same form as
            // GetDefaultAcctBookInfo, but under this method's name, so the two caches stay
            // separate.
            string cacheKey = GetCacheKey(ctx, $"{acctSystemId}_{orgId}", nameof(GetDefAcctPolicy4Kds));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObject;
            }
            DynamicObject returnValue = null;
            // Reads the system's default accounting policy together with its number and name
            // through reference fields, aliased to FAcctPolicyId, FAcctPolicyNumber and
            // FAcctPolicyName. These are the same column names that GetDefAcctPolicy4CR returns,
            // so callers can read either result the same way.
            QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter()
            {
                FormId = "Org_AccountSystem",
                SelectItems = SelectorItemInfo.CreateItems("FDefAcctPolicy as FAcctPolicyId,FDefAcctPolicy.FNumber as FAcctPolicyNumber,FDefAcctPolicy.FName as FAcctPolicyName"),
                FilterClauseWihtKey = string.Format("FACCTSYSTEMID={0} AND FMAINORGID={1}", acctSystemId, orgId)
            };
            QueryService queryService = new QueryService();
            var res = queryService.GetDynamicObjectCollection(ctx, queryBuilderParemeter, null);
            if (res != null && res.Count > 0)
            {
                returnValue = res[0];
            }
            // When no row matches, null is stored, which reads back as a miss, so the query runs
            // again next time.
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        public static DynamicObject GetDefAcctPolicy4CR(Context ctx, long scopeTypeId)
        {
            // Keyed by scope type ID, so each scope type's policy is cached separately from the
            // accounting-system variant.
            string cacheKey = GetCacheKey(ctx, scopeTypeId, nameof(GetDefAcctPolicy4CR));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData as DynamicObject;
            }
            DynamicObject returnValue = null;
            // Selects the scope type's policy with aliases matching GetDefAcctPolicy4Kds. The
            // filter formats the ID directly, so no quoting is involved.
            QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter()
            {
                FormId = "CR_ScopeType",
                SelectItems = SelectorItemInfo.CreateItems("FAcctPolicyId,FAcctPolicyId.FNumber AS FAcctPolicyNumber,FAcctPolicyId.FName as FAcctPolicyName"),
                FilterClauseWihtKey = $"FID={scopeTypeId}"
            };
            QueryService queryService = new QueryService();
            var res = queryService.GetDynamicObjectCollection(ctx, queryBuilderParemeter, null);
            if (res != null && res.Count > 0)
            {
                returnValue = res[0];
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// ID-to-number lookup on BD_ACCTPOLICY. The cached object is returned through ToString,
        /// and a cached empty string marks an ID with no policy.
        /// </summary>
        public static string GetAcctPolicyNumberByID(Context ctx, long policyID)
        {
            string cacheKey = GetCacheKey(ctx, policyID, nameof(GetAcctPolicyNumberByID));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData.ToString();
            }
            string returnValue = "";
            string filter = $"FAcctPolicyId = {policyID}";
            DataTable dtTmp = GetInfoWithQueryService(ctx, "BD_ACCTPOLICY", "FNumber", filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = dtTmp.Rows[0][0].ToString();
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// Number-to-ID lookup on BD_ACCTPOLICY with single quotes doubled. A null number filters
        /// on an empty string, and 0 is cached when nothing matches.
        /// </summary>
        public static long GetAcctPolicyIdByNumber(Context ctx, string number)
        {
            string cacheKey = GetCacheKey(ctx, number, nameof(GetAcctPolicyIdByNumber));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return Convert.ToInt64(oCacheData);
            }
            long returnValue = 0;
            string filter = $"FNumber = '{number?.Replace("'", "''")}'";
            DataTable dtTmp = GetInfoWithQueryService(ctx, "BD_ACCTPOLICY", "FAcctPolicyId", filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = Convert.ToInt64(dtTmp.Rows[0][0].ToString());
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }

        /// <summary>
        /// ID-to-number lookup on BD_ProfitCenter with the same caching of an empty string on a
        /// miss. The result is independent of the price list lookup keyed by the same ID.
        /// </summary>
        public static string GetProfitCenterNumberByID(Context ctx, long profitCenterID)
        {
            string cacheKey = GetCacheKey(ctx, profitCenterID, nameof(GetProfitCenterNumberByID));
            object oCacheData = CallContext.GetData(cacheKey);
            if (oCacheData != null)
            {
                return oCacheData.ToString();
            }
            string returnValue = "";
            string filter = string.Format("FProfitCenterId = {0}", profitCenterID);
            DataTable dtTmp = GetInfoWithQueryService(ctx, "BD_ProfitCenter", "FNumber", filter, "");
            if (dtTmp != null && dtTmp.Rows.Count > 0)
            {
                returnValue = dtTmp.Rows[0][0].ToString();
            }
            CallContext.SetData(cacheKey, returnValue);
            return returnValue;
        }
    }
}
