/*
 * Resolves flex item code filters into the number and name of each matching value, maps grouping
 * dimensions onto assistant dimensions, and reads account book data. GetFlexToDetailNumberName
 * first parses each "[number~+~...~+~codes]" string through ParseFlexItem and ParseOneFlexItem. In
 * memory DB mode it then picks an account book and may build a temporary balance table, whose name
 * it hands back through shouldDeleteTmpTables. It then runs one SQL query per flex item. Most
 * lookups store their result in CallContext under a GetCacheKey key, so a repeat call in the same
 * logical call skips the database. GetDimensionDetailMap, GetFlexItemProperty and
 * GetInfoWithQueryService query every time.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Cache;
using Kingdee.BOS.Core.Account;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata.BusinessFlowElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Orm.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data.SqlBuilder;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using System.Text;
using System.Runtime.Remoting.Messaging;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.JSONModel;
using System.Data;
using Kingdee.BOS.Util.JsonAnalysis;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Common;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.KDSReportCommon.Util;

namespace Kingdee.BOS.App.KDSCaculateService
{
    public partial class KDSCalSvcCommonFunction
    {
        #region 辅助属性
        /// <summary>
        /// 辅助属性。按属性。返回此核算属性多选范围（编码）：编码Item1(有效值), 编码Item2(其他)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strFetchType"></param>
        /// <param name="flexItems"></param>
        /// <param name="shouldDeleteTmpTables">根据临时表的创建需要，记载需要删除的中间表</param>
        /// <returns></returns>
        public static Dictionary<Tuple<string, string>, List<Tuple<string, string>>> GetFlexToDetailNumberName(Context ctx, string strFetchType, string[] flexItems,
            HashSet<string> shouldDeleteTmpTables, DynamicObjectCollection flexItemSchema = null)
        {

            // Maps (item number, item name) from the schema to the (value number, value name) rows
            // found for it. Only items that have both a schema row and parsed codes get an entry.
            Dictionary<Tuple<string, string>, List<Tuple<string, string>>> rtn = new Dictionary<Tuple<string, string>, List<Tuple<string, string>>>();

            //核算项目多选范围（编码）
            string cacheKey = GetCacheKey(ctx, $@"{strFetchType}|{String.Join("|", flexItems)}", "GetFlexToDetailNumberName");
            // Results are cached in CallContext for the logical call, keyed by the fetch type and
            // the joined flex item strings, as the memory DB query below depends on both. The
            // memory DB setting and the report property are not part of the key.
            object cacheData = CallContext.GetData(cacheKey);
            // On a cache hit the schema and report property are not read. Nothing is added to
            // shouldDeleteTmpTables, because no temporary table is built.
            if (cacheData != null)
            {
                rtn = cacheData as Dictionary<Tuple<string, string>, List<Tuple<string, string>>>;
                return rtn;
            }
            // A caller that already holds the schema can pass it in to avoid reloading it here.
            if (flexItemSchema == null)
            {
                flexItemSchema = GetFlexItemSchema(ctx);
            }
            // The report property comes from the KdsCalcCacheMananger slot. When it is null, none
            // of the balance joins below are added, and in memory DB mode only the detail view
            // join narrows the values.
            ReportProperty reportProperty = KdsCalcCacheMananger.GetNamedSlotData("ReportProperty") as ReportProperty;  //报表配置
            Dictionary<string, string> mapFlexItem = ParseFlexItem(flexItems);
            bool isUseMemoryDB = IsUseMemoryDB(ctx);
            string sourceBalanceInitTable = "";
            string sourceBalanceTable = "";
            long acctBookID = 0;
            int curYearPeriod = 0;
            if (isUseMemoryDB && reportProperty != null)
            {
                // Each AcctParameter value falls back to the report's own value when it is not
                // positive. For example, StartPeriod 0 with Period 3 gives startPeriod 3, and
                // EndPeriod 5 gives endPeriod 5.
                int curYear = reportProperty.AcctParameter.Year > 0 ? reportProperty.AcctParameter.Year : reportProperty.Year;
                int startPeriod = reportProperty.AcctParameter.StartPeriod > 0 ? reportProperty.AcctParameter.StartPeriod : reportProperty.Period;
                int endPeriod = reportProperty.AcctParameter.EndPeriod > 0 ? reportProperty.AcctParameter.EndPeriod : reportProperty.Period;


                if (curYear > 0 && startPeriod > 0)
                {
                    // Only a single book number, one with no comma, is looked up by number. A
                    // blank number or a comma-separated list uses the default book of the report's
                    // account system and organization.
                    if (!string.IsNullOrWhiteSpace(reportProperty.AcctParameter.AcctBookNumber) && !reportProperty.AcctParameter.AcctBookNumber.Contains(","))
                    {
                        acctBookID = GetAcctBookIDByNumber(ctx, reportProperty.AcctParameter.AcctBookNumber).Item1;
                    }
                    else
                    {
                        acctBookID = GetDefaultAcctBookId(ctx, reportProperty.AcctSystemId, reportProperty.OrgId);
                    }
                    // A book number that matches nothing also yields 0 from GetAcctBookIDByNumber,
                    // so it ends here with the same exception.
                    if (acctBookID == 0)
                    {
                        throw new KDBusinessException("", "默认账簿不存在，请设置默认取数账簿。");
                    }

                    // The value is compared below against numbers built as year*100+period.
                    curYearPeriod = GetBookCurrentYearPeriod(ctx, acctBookID);
                    // When unposted vouchers count, at most one virtual posted balance table is
                    // built per call. Fetch type "C" builds it for period 1 of the year, and any
                    // other type builds it for endPeriod. The caller owns dropping it through
                    // shouldDeleteTmpTables.
                    if (reportProperty.AcctParameter.IncludeUnPostVch)
                    {
                        if (strFetchType == "C")
                        {
                            sourceBalanceInitTable = GetVoucherVirPostBalanceTmp(ctx, curYear, 1,
                                acctBookID, 0);
                            shouldDeleteTmpTables.Add(sourceBalanceInitTable);
                        }
                        else
                        {
                            sourceBalanceTable = GetVoucherVirPostBalanceTmp(ctx, curYear, endPeriod,
                                acctBookID, 0);
                            shouldDeleteTmpTables.Add(sourceBalanceTable);
                        }
                    }
                }

            }
            // Parsed items with no schema row are skipped. Two schema rows with the same FNumber
            // make SingleOrDefault throw.
            foreach (var kvFlexItem in mapFlexItem)
            {
                var dr = flexItemSchema.SingleOrDefault(f => Convert.ToString(f["FNumber"]) == kvFlexItem.Key);
                if (dr != null)
                {
                    string fNumber = Convert.ToString(dr["FNumber"]);
                    string fName = Convert.ToString(dr["FName"]);
                    string fFLEXNUMBER = Convert.ToString(dr["FFLEXNUMBER"]);
                    Tuple<string, string> key = new Tuple<string, string>(fNumber, fName);//核算项目编码名称
                    string fPKFIELDNAME = Convert.ToString(dr["FPKFIELDNAME"]);
                    string fNUMBERFIELDNAME = Convert.ToString(dr["FNUMBERFIELDNAME"]);//被参照编码
                    string fNAMEFIELDNAME = Convert.ToString(dr["FNAMEFIELDNAME"]);//被参照名称
                    string fTABLENAME = Convert.ToString(dr["FTABLENAME"]);
                    string fTABLENAME_L = Convert.ToString(dr["FTABLENAME_L"]);
                    string fORGFIELDNAME = Convert.ToString(dr["FORGFIELDNAME"]);
                    bool fNAMEISLOCALE = Convert.ToBoolean(dr["FNAMEISLOCALE"]);
                    string fVALUETYPE = Convert.ToString(dr["FVALUETYPE"]);
                    // For value type "1" only the table and number column are replaced. The name,
                    // key and locale table columns still come from the schema row.
                    if (fVALUETYPE == "1")//辅助资料
                    {
                        fTABLENAME = "T_BAS_ASSISTANTDATAENTRY";
                        fNUMBERFIELDNAME = "FNumber";
                    }
                    string butfilteredItems = string.Empty;
                    // fNumber equals the matched key, so this lookup returns the codes that
                    // ParseFlexItem joined with '|'.
                    if (mapFlexItem.TryGetValue(fNumber, out butfilteredItems))
                    {
                        string[] codes = butfilteredItems.Split('|');
                        List<string> strings = new List<string>();
                        List<SqlParam> parameters = new List<SqlParam>();
                        int pindex = 0;
                        foreach (var item in codes)
                        {
                            // "ALL", an empty code or a bare ":" means every item, so the filter
                            // is only "number is not blank". Any ranges collected before it are
                            // still kept and ORed with it, and codes after it are ignored.
                            if (item.Equals("ALL") || item.Equals("") || item.Trim().Equals(":"))
                            {
                                //包括所有下级
                                strings.Add($@"{fNUMBERFIELDNAME}<>' '");
                                break;
                            }

                            // Only a code with exactly one colon adds a filter. A bare code such
                            // as "B02" splits into one part and is skipped, so a single value must
                            // be written "B02:B02".
                            string[] cc = item.Split(':');
                            if (cc.Length == 2)
                            {
                                string strFilter = string.Empty;
                                string fromNumber = "";
                                string toNumber = "";
                                if (!string.IsNullOrWhiteSpace(cc[0]))
                                {
                                    fromNumber = cc[0];
                                }
                                if (!string.IsNullOrWhiteSpace(cc[1]))
                                {
                                    toNumber = cc[1];
                                }

                                // For example, "B02:B02" at pindex 0 gives "FNumber=@FNumber0"
                                // with B02 as an AnsiString parameter.
                                if (fromNumber == toNumber)
                                {
                                    var pname = $"@{fNUMBERFIELDNAME}{pindex}";
                                    strFilter = $"{fNUMBERFIELDNAME}={pname}";
                                    parameters.Add(new SqlParam(pname, KDDbType.AnsiString, fromNumber));
                                }
                                else
                                {
                                    // A range may be open at either end. "A01:" gives only
                                    // ">=@FNumber1_n", and ":A05" gives only "<=@FNumber2_n".
                                    // "A01:A05" gives both, joined with AND.
                                    if (!string.IsNullOrWhiteSpace(fromNumber))
                                    {
                                        // The "1_" and "2_" infixes keep range parameter names apart
                                        // from the equality names. For example, with pindex 0 the
                                        // names are @FNumber1_0 and @FNumber2_0 against @FNumber0,
                                        // and @FNumber10 stays the equality name of pindex 10.
                                        // pindex only moves for codes that added a filter.
                                        var pname1 = $"@{fNUMBERFIELDNAME}1_{pindex}";
                                        strFilter = $"{fNUMBERFIELDNAME}>={pname1}";
                                        parameters.Add(new SqlParam(pname1, KDDbType.AnsiString, fromNumber));
                                    }
                                    if (!string.IsNullOrWhiteSpace(toNumber))
                                    {
                                        var pname2 = $"@{fNUMBERFIELDNAME}2_{pindex}";
                                        strFilter += $@" {(strFilter.Length > 0 ? "AND" : "")} {fNUMBERFIELDNAME}<={pname2}";
                                        parameters.Add(new SqlParam(pname2, KDDbType.AnsiString, toNumber));
                                    }
                                }
                                // The parentheses keep the AND of a range intact when the filters
                                // are ORed at the end.
                                strings.Add($"({strFilter})");
                                pindex++;
                            }
                        }

                        // Column 0 is always the number and column 1 the name. When the item has
                        // no name column, a blank aliased FNAME stands in its place. A localized
                        // name left joins the _L table on the key column and the user's locale id.
                        StringBuilder enumQuery = new StringBuilder();
                        if (!string.IsNullOrWhiteSpace(fNAMEFIELDNAME))
                        {
                            if (fNAMEISLOCALE)
                                enumQuery.Append("select distinct " + fNUMBERFIELDNAME + "," + fNAMEFIELDNAME + " from " + fTABLENAME + @" T0 left join " + fTABLENAME_L + @" T0L on T0." + fPKFIELDNAME + "=T0L." + fPKFIELDNAME + " and T0L.FLOCALEID=" + ctx.UserLocale.LCID);
                            else
                                enumQuery.AppendFormat(@"select distinct {0},{1} from {2} T0", fNUMBERFIELDNAME, fNAMEFIELDNAME, fTABLENAME);
                        }
                        else
                            enumQuery.AppendFormat(@"select distinct {0},' ' as FNAME from {1} T0", fNUMBERFIELDNAME, fTABLENAME);
                        // The detail view joins on its column named by FFLEXNUMBER, matched
                        // against the item table's key. Only values that occur in flex detail rows
                        // are returned.
                        if (isUseMemoryDB)
                        {
                            //使用辅助账
                            enumQuery.AppendFormat(@" inner join t_bd_flexitemdetailv dv on dv.{0}=T0.{1}", fFLEXNUMBER, fPKFIELDNAME);
                        }
                        // Exactly one join aliased bal is added: t_gl_balance when unposted
                        // vouchers are excluded, or else the temporary table built above. The year
                        // and period conditions appended after it extend that join's ON clause.
                        if (isUseMemoryDB && reportProperty != null)
                        {
                            int curYear = reportProperty.AcctParameter.Year > 0 ? reportProperty.AcctParameter.Year : reportProperty.Year;
                            int startPeriod = reportProperty.AcctParameter.StartPeriod > 0 ? reportProperty.AcctParameter.StartPeriod : reportProperty.Period;
                            int endPeriod = reportProperty.AcctParameter.EndPeriod > 0 ? reportProperty.AcctParameter.EndPeriod : reportProperty.Period;
                            if (curYear > 0 && startPeriod > 0)
                            {
                                if (!reportProperty.AcctParameter.IncludeUnPostVch)
                                {  //如果不计入未过账凭证
                                    enumQuery.AppendFormat(@" inner join t_gl_balance bal on bal.FACCOUNTBOOKID ={0}", acctBookID);
                                }
                                if (strFetchType == "C")
                                {
                                    if (reportProperty.AcctParameter.IncludeUnPostVch)
                                    {
                                        //会计年初数
                                        enumQuery.AppendFormat(@" inner join {0} bal on bal.FACCOUNTBOOKID ={1}", sourceBalanceInitTable, acctBookID);
                                        enumQuery.AppendFormat(@" and bal.FYear={0} and FPeriod=1", curYear);
                                    }
                                    else
                                    {
                                        // For curYear 7, periodIni is 701. With curYearPeriod 703
                                        // only the period-1 rows of year 7 match. With 701 or
                                        // lower, rows up to curYearPeriod match instead.
                                        int periodIni = curYear * 100 + 1;
                                        if (periodIni < curYearPeriod)
                                            enumQuery.AppendFormat(@" and bal.FYear={0} and FPeriod=1", curYear);
                                        else
                                            enumQuery.AppendFormat(@" and bal.FYearPeriod<={0}", curYearPeriod);
                                    }
                                }
                                else
                                {
                                    if (reportProperty.AcctParameter.IncludeUnPostVch)
                                    {
                                        //会计期末数
                                        enumQuery.AppendFormat(@" inner join {0} bal on bal.FACCOUNTBOOKID ={1}", sourceBalanceTable, acctBookID);
                                        enumQuery.AppendFormat(@" and bal.FYear={0} and FPeriod={1}", curYear, endPeriod);
                                    }
                                    else
                                    {
                                        // For curYear 7 and endPeriod 3, periodEnd is 703. With
                                        // curYearPeriod 705 only period-3 rows match. With 703 or
                                        // lower, equality included, rows up to curYearPeriod
                                        // match.
                                        int periodEnd = curYear * 100 + endPeriod;
                                        if (periodEnd < curYearPeriod)
                                            enumQuery.AppendFormat(@" and bal.FYear={0} and FPeriod={1}", curYear, endPeriod);
                                        else
                                            enumQuery.AppendFormat(@" and bal.FYearPeriod<={0}", curYearPeriod);
                                    }
                                }
                                // This ties each balance row to the flex detail row joined as dv,
                                // so only values that have balances in the chosen book and periods
                                // remain.
                                enumQuery.AppendFormat(@" and bal.FDetailID=dv.FID");
                            }
                        }
                        // Code filters are joined with OR. With several codes or ranges, an item
                        // must fall in one of them. If no code produced a filter, the where clause
                        // is empty and the SQL is invalid.
                        enumQuery.AppendFormat(@" where ({0})", string.Join(" or ", strings));
                        // Only the SQL text is logged. The code values travel as parameters and do
                        // not appear in it.
                        LoggerWithContext.Info(ctx, "KDS", enumQuery.ToString());
                        List<Tuple<string, string>> rtnList = new List<Tuple<string, string>>();
                        using (var reader = DBUtils.ExecuteReader(ctx, enumQuery.ToString(), parameters))
                        {
                            while (reader.Read())
                            {
                                var fvalue = Convert.ToString(reader[0]);
                                var fname = Convert.ToString(reader[1]);
                                rtnList.Add(new Tuple<string, string>(fvalue, fname));
                            }
                        }
                        // Each item's list ends with a FlexNumber_IsWLR entry that has an empty
                        // name. It is added even when the query returned no rows.
                        rtnList.Add(new Tuple<string, string>(FlexNumber_IsWLR, ""));

                        rtn[key] = rtnList;
                    }
                }
            }

            // The result is stored even when empty, so a later call with the same fetch type and
            // items in this logical call returns it without querying or building temporary tables.
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }
        /// <summary>
        /// 获取维度明细DataTable
        /// 返回正确的Dictionary Key：分组维度编码+名称  value：维度编码 Key：维度编码  value:维度编码+名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strDimensionMaps"></param>
        /// <returns></returns>
        private static Tuple<Dictionary<Tuple<string, string>, string>,Dictionary<string,string>> GetDimensionDetailMap(Context ctx, DynamicObjectCollection flexItemSchema, string strDimensionMaps)
        {
            // Blank input returns this pair of empty dictionaries.
            var tupDefaultValue = new Tuple<Dictionary<Tuple<string, string>, string>, Dictionary<string, string>>(
                new Dictionary<Tuple<string, string>, string>(), new Dictionary<string, string>()
                );
            if (string.IsNullOrWhiteSpace(strDimensionMaps)) { return tupDefaultValue; }
            // This reads the report property from the CallContext slot, not from
            // KdsCalcCacheMananger as GetFlexToDetailNumberName does. The organization is the
            // book's FAccountOrgId when a book number is set and found, else the report's OrgId,
            // and the current organization when that is 0.
            ReportProperty reportProperty = CallContext.GetData("ReportProperty") as ReportProperty;
            long acctOrgId = 0;
            if (reportProperty != null)
            {
                if (reportProperty.AcctParameter != null && !string.IsNullOrWhiteSpace(reportProperty.AcctParameter.AcctBookNumber))
                {
                    var acctBookInfo = GetAcctBookDetailInfo(ctx, reportProperty.AcctParameter.AcctBookNumber);
                    if (acctBookInfo != null)
                    {
                        acctOrgId = Convert.ToInt64(acctBookInfo["FAccountOrgId"]);
                    }
                    else
                    {
                        acctOrgId = reportProperty.OrgId;
                    }
                }
                else
                {
                    acctOrgId = reportProperty.OrgId;
                }
            }
            if (acctOrgId == 0)
            {
                acctOrgId = ctx.CurrentOrganizationInfo.ID;
            }
            var rtnDic = new Dictionary<Tuple<string, string>, string>();
            var rtnOrgDic = new Dictionary<string, string>();
            // For input "[G1]:[A1].[F1]|[G2]:[A2].[F2]" the entries are "[G1]:[A1].[F1" and
            // "G2]:[A2].[F2]". Trimming the brackets then gives group G1 with dimension A1 and
            // field F1, and group G2 with A2 and F2. An entry without "]:[" or "].[" throws
            // IndexOutOfRangeException.
            var dimensionMaps = strDimensionMaps.Split(new string[] { @"]|[" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var itm in dimensionMaps)
            {
                var grpDimension = itm.Split(new string[] { @"]:[" }, StringSplitOptions.RemoveEmptyEntries)[0];
                var grpDimensionFix = grpDimension.TrimStart(new char[] { '[' });
                var assisDimeNumber = itm.Split(new string[] { @"]:[" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { @"].[" }, StringSplitOptions.RemoveEmptyEntries)[0];
                var assisDime = itm.Split(new string[] { @"]:[" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { @"].[" }, StringSplitOptions.RemoveEmptyEntries)[1];
                var assisDimeFix = assisDime.TrimEnd(new char[] { ']' });
                // Entries whose assistant dimension has no schema row add nothing.
                var dimenSchemaDr = flexItemSchema.SingleOrDefault(f => Convert.ToString(f["FNUMBER"]) == assisDimeNumber);
                if (dimenSchemaDr != null)
                {
                    var orgFieldName = Convert.ToString(dimenSchemaDr["FORGFIELDNAME"]);
                    //取出属性表
                    var flexItemProperty = GetFlexItemProperty(ctx, assisDimeNumber);
                    // FValueSource is used as the form id, so the query runs against the form that
                    // supplies the dimension's values.
                    string fromEntityType = Convert.ToString(flexItemProperty["FValueSource"]);
                    QueryService queryService = new QueryService();
                    var parameter = new QueryBuilderParemeter();
                    parameter.FormId = fromEntityType;
                    // Each row gives a source record's number and the number of the record that
                    // its field assisDimeFix refers to.
                    parameter.SelectItems= SelectorItemInfo.CreateItems($"FNumber,{assisDimeFix}.FNumber AS FToNumber");
                    // Records are limited to the accounting organization only when the schema
                    // names an organization field and an organization id was found.
                    if(!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgFieldName) && acctOrgId > 0)
                    {
                        parameter.FilterClauseWihtKey = $"{orgFieldName}={acctOrgId}";
                    }
                    var dtRtn = queryService.GetDataTable(ctx, parameter);
                    foreach (DataRow r in dtRtn.Rows)
                    {
                        // For group G1, dimension A1, FNumber X1 and FToNumber Y1, the code builds
                        // fto "[G1~+~ ~+~Y1]" and ffrom "[A1~+~ ~+~X1]". This is the bracketed
                        // layout that ParseOneFlexItem reads.
                        var toValue = Convert.ToString(r["FToNumber"]);
                        var fto = $"[{grpDimensionFix}~+~ ~+~{toValue}]";
                        var fromValue = Convert.ToString(r["FNumber"]);
                        var ffrom = $"[{assisDimeNumber}~+~ ~+~{fromValue}]";
                        // Rows with a blank target are dropped. When several sources point to one
                        // target, the later row overwrites rtnDic, while rtnOrgDic keeps every
                        // source.
                        if (!string.IsNullOrWhiteSpace(toValue))
                        {
                            rtnDic[new Tuple<string, string>(fto, assisDimeNumber)] = ffrom;
                            rtnOrgDic[ffrom] = fto;
                        }
                    }
                }
            }
            return new Tuple<Dictionary<Tuple<string, string>, string>, Dictionary<string, string>>(rtnDic, rtnOrgDic);

        }

        /// <summary>
        /// Looks up the flex item property row by number, with single quotes doubled inside the
        /// filter literal. It returns the first row, or null when there is none.
        /// </summary>
        private static DynamicObject GetFlexItemProperty(Context ctx, string dimeNumber)
        {
            QueryService queryService = new QueryService();
            var parameter = new QueryBuilderParemeter();
            parameter.FormId = "BD_FlexItemPty_Select";
            parameter.SelectItems = SelectorItemInfo.CreateItems($"FNUMBER,FName,FValueType,FValueSource");
            parameter.FilterClauseWihtKey = $"FNUMBER='{dimeNumber.Replace("'", "''")}'";
            var dynamicCollection = queryService.GetDynamicObjectCollection(ctx, parameter);
            if (dynamicCollection != null && dynamicCollection.Count > 0)
            {
                //根据编码只有一个
                return dynamicCollection[0];
            }
            return null;
        }
        /// <summary>
        /// 返回值 key-编码，value-编码;名称; 或 编码;编码
        /// </summary>
        /// <param name="flexItems"></param>
        /// <returns></returns>
        private static Dictionary<string, string> ParseFlexItem(string[] flexItems)
        {
            // Codes for the same item number are joined with '|' in input order, and duplicates
            // are kept. For example, "[A~+~ ~+~1:2]" and "[A~+~ ~+~3:3]" give {"A": "1:2|3:3"}.
            Dictionary<string, string> rtn = new Dictionary<string, string>();
            foreach (var item in flexItems)
            {
                var tp = ParseOneFlexItem(item);
                var pre = tp.Item1;
                var suf = tp.Item2;
                if (!rtn.ContainsKey(pre))
                {
                    rtn.Add(pre, suf);
                }
                else
                {
                    var tmp = rtn[pre];
                    rtn[pre] = $@"{tmp}|{suf}";
                }
            }
            return rtn;
        }

        /// <summary>
        /// The brackets are trimmed from both ends and the text is split on "~+~", keeping empty
        /// parts. Segment 0 is the number and segment 2 is the codes, and any middle segment is
        /// ignored. Text without "~+~" gives one segment, and index 2 then throws.
        /// </summary>
        public static Tuple<string, string> ParseOneFlexItem(string flexItem)
        {
            var arr = new string[] { "~+~" };
            string[] strTemp = flexItem.Trim('[', ']').Split(arr, StringSplitOptions.None);//["COST_PROJECT_0005" ,"  ", "STD001:STD002"]
            // "[A~+~name]" has no code segment, so "ALL" is appended and the result ("A", "ALL")
            // selects every value.
            if (strTemp.Length == 2)
            {
                //编码，编码
                strTemp = Kingdee.BOS.KDSReportCommon.Util.ObjectUtils.ArrayAppendEelement(strTemp, "ALL");
            }
            return new Tuple<string, string>(strTemp[0], strTemp[2]);
        }
        #endregion
        #region 前缀原则上是为了区分不同报表工具（BD_AccountSourceEntry应该是区分报表工具取数的唯一标记），报表取数一次后可以缓存，批量取数改掉
        /// <summary>
        /// 返回信息构建的Key 上下文语言 
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="key"></param>
        /// <param name="objType"></param>
        /// <returns></returns>
        internal static string GetCacheKey(Context ctx, object key, string objType = "")
        {
            // For example, key "B01" with objType "GetAcctBookIdByNumberLong" gives
            // "KDSCalSvcCommon.B01.GetAcctBookIdByNumberLong". objType keeps apart methods that
            // key on the same value, such as the two book-number lookups.
            return $"KDSCalSvcCommon.{key}.{objType}";
        }
        /// <summary>
        /// 清除本地缓存
        /// </summary>
        /// <param name="ctx"></param>
        [Obsolete("改为CallContext 这个函数不再需要")]
        public static void ClearCache(Context ctx)
        {
        }
        #endregion
        #region 变量集合存储 
        /// <summary>
        /// 因为变量集合存储经常修改，这里每次获取都重新从数据库拿数据，否则会取到缓存中的值。
        /// </summary>
        /// <param name="strFormId"></param>
        /// <param name="selectKeys"></param>
        /// <param name="strFilter"></param>
        /// <param name="strOrderBy"></param>
        /// <returns></returns>
        public static DataTable GetInfoWithQueryService(Context ctx, string strFormId, string selectKeys, string strFilter = "", string strOrderBy = "")
        {
            // The filter and order-by text are passed on unchanged. A caller that puts a value
            // into strFilter escapes it itself, as GetAcctBookIDByNumber does by doubling quotes.
            QueryService queryService = new QueryService();
            var parameter = new QueryBuilderParemeter();
            parameter.FormId = strFormId;
            parameter.SelectItems = SelectorItemInfo.CreateItems(selectKeys);
            parameter.FilterClauseWihtKey = strFilter;
            parameter.OrderByClauseWihtKey = strOrderBy;
            return queryService.GetDataTable(ctx, parameter);
        }
        #endregion
        #region 获取账簿信息
        /// <summary>
        /// 获取默认账簿[目前这个东西是使用抛去员工核算体系的账簿]
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static string GetDefaultAcctBookNumber(Context ctx, long acctSysId, long acctOrgId)
        {
            // The cache key is the account system id and organization id joined with '_', for
            // example "5_100".
            string cacheKey = GetCacheKey(ctx, $@"{acctSysId}_{acctOrgId}", "DefaultAcctBookNumber");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as string;
            }
            // Among books with document status 'C' and forbid status 'A', the scalar takes the
            // first row. That is the highest FBookType, with ties going to the lowest FNumber.
            var sql = $@"SELECT FNumber FROM {"T_BD_AccountBook"} WHERE FAcctSystemId =@FAcctSystemId AND FAccountOrgId =@FAccountOrgId AND FDOCUMENTSTATUS = 'C' and  FForbidStatus = 'A'
                    Order by FBookType Desc,FNumber ASC";
            List<SqlParam> parameters = new List<SqlParam>
            {
                new SqlParam("@FAcctSystemId", KDDbType.Int64, acctSysId),
                new SqlParam("@FAccountOrgId", KDDbType.Int64, acctOrgId),
            };
            var rtn = DBUtils.ExecuteScalar<string>(ctx, sql, "", parameters.ToArray());
            // A null result fails the null check on the next call, so that case is queried again
            // rather than served from the cache.
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }
        public static long GetAcctBookIdByNumber(Context ctx, string nubmer)
        {
            // The boxed result is never null, so after the first call the result is served from
            // the cache.
            string cacheKey = GetCacheKey(ctx, nubmer, "GetAcctBookIdByNumberLong");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return Convert.ToInt64(cacheData);
            }
            var sql = $@"SELECT FBookID FROM T_BD_AccountBook WHERE FNumber = @FNumber";
            List<SqlParam> parameters = new List<SqlParam>
            {
                new SqlParam("@FNumber", KDDbType.String, nubmer),
            };
            var rtn = DBUtils.ExecuteScalar<long>(ctx, sql, 0, parameters.ToArray());
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }
        public static List<long> GetAcctBookIdsByOrgIds(Context ctx, List<long> orgIds)
        {
            // The key joins the ids in the order given, so the same organizations in another order
            // make a separate cache entry.
            string cacheKey = GetCacheKey(ctx, string.Join(",", orgIds), "GetAcctBookIdsByOrgIds");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as List<long>;
            }
            var rtn = new List<long>();
            // GetPermissionAcctBookIds calls this only with a non-empty list.
            var sql = $@"SELECT FBOOKID FROM T_BD_ACCOUNTBOOK WHERE FDOCUMENTSTATUS='C' AND FACCOUNTORGID in ({string.Join(",", orgIds)})";
            using (var rdr = DBUtils.ExecuteReader(ctx, sql))
            {
                while (rdr.Read())
                {
                    rtn.Add(Convert.ToInt64(rdr["FBOOKID"]));
                }
                rdr.Close();
            }
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }
        /// <summary>
        /// 获取有权限的账簿id
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static List<long> GetPermissionAcctBookIds(Context ctx)
        {
            string cacheKey = GetCacheKey(ctx, "", "GetPermissionAcctBookIds");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as List<long>;
            }
            var rtn = new List<long>();
            var permissionServiceHelper = ServiceHelper.GetService<IPermissionService>();
            // The organizations where the user holds the given permission item on BD_AccountBook
            // decide which books are returned.
            var orgList = permissionServiceHelper.GetPermissionOrg(ctx, new BusinessObject { Id = "BD_AccountBook" }, "6e44119a58cb4a8e86f6c385e14a17ad");

            // With no permitted organization the empty list is cached and returned. Otherwise both
            // this key and the GetAcctBookIdsByOrgIds key receive the same list.
            if (orgList.Count > 0)
            {
                rtn = GetAcctBookIdsByOrgIds(ctx, orgList);
            }
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }

        /// <summary>
        /// 【数据库开箱即用，直接读取】Tuple<FBookID，FAccountOrgID，FACCTTABLEID>
        /// </summary>
        public static Tuple<long, long, long> GetAcctBookIDByNumber(Context ctx, string acctBookNumber)
        {
            // The tuple holds the book id, the accounting organization id and the account table
            // id.
            string cacheKey = GetCacheKey(ctx, acctBookNumber, "GetAcctBookIDByNumberTuple3");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as Tuple<long, long, long>;
            }
            long fBookId = 0;
            long fOrgId = 0;
            long fTableId = 0;
            if (!string.IsNullOrWhiteSpace(acctBookNumber))
            {
                // A number that matches no book, like a blank number, gives (0,0,0).
                var dt = GetInfoWithQueryService(ctx, "BD_AccountBook", $"FBOOKID,FAccountOrgID,FACCTTABLEID", $@"FNUMBER='{acctBookNumber.Replace("'", "''")}'", "");
                // Only the first matching row is used.
                if (dt.Rows.Count > 0)
                {
                    fBookId = Convert.ToInt64(dt.Rows[0]["FBOOKID"]);
                    fOrgId = Convert.ToInt64(dt.Rows[0]["FAccountOrgID"]);
                    fTableId = Convert.ToInt64(dt.Rows[0]["FACCTTABLEID"]);
                }
            }
            var tuple = new Tuple<long, long, long>(fBookId, fOrgId, fTableId);
            CallContext.SetData(cacheKey, tuple);
            return tuple;
        }
        /// <summary>
        /// 获取账簿名称-ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static Dictionary<string, long> GetAllAcctBook(Context ctx)
        {
            string cacheKey = GetCacheKey(ctx, "", "GetAllAcctBook");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as Dictionary<string, long>;
            }
            // Maps each book number with document status 'C' to its id. A duplicate FNUMBER makes
            // Dictionary.Add throw.
            var rtn = new Dictionary<string, long>();
            var sql = $@"SELECT FBOOKID,FNUMBER FROM T_BD_ACCOUNTBOOK WHERE FDOCUMENTSTATUS='C'";
            using (var r = DBUtils.ExecuteReader(ctx, sql))
            {
                while (r.Read())
                {
                    rtn.Add(r["FNUMBER"].ToString(), Convert.ToInt64(r["FBOOKID"]));
                }
            }
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }
        /// <summary>
        /// 存放账簿详细信息-字典
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="accBookNumbers"></param>
        /// <returns></returns>
        public static Dictionary<string, DynamicObject> GetAcctBookDetailInfos(Context ctx, string[] accBookNumbers)
        {
            // Null or empty input returns a new empty dictionary without touching the cache.
            var rtn = new Dictionary<string, DynamicObject>();
            if (accBookNumbers == null || accBookNumbers.Length == 0)
            {
                return rtn;
            }
            // The key keeps duplicates and order as given, while the query below uses only the
            // distinct numbers.
            string cacheKey = GetCacheKey(ctx, string.Join(",", accBookNumbers), "GetAcctBookDetailInfos");
            object cacheData = CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as Dictionary<string, DynamicObject>;
            }
            StringBuilder enumQuery = new StringBuilder();
            enumQuery.Append($"select FBookID,FNumber,FBookType,FAcctSystemId, FAccountOrgId, FACCTTABLEID, FCurrentYear, FCurrentPeriod,FSTARTYEAR,FSTARTPERIOD FROM {"T_BD_AccountBook"} acctbook ");
            var distinctBookNumbers = accBookNumbers.Distinct().ToArray();
            var itemFilterSql = Kingdee.BOS.Util.StringUtils.GetSqlWithCardinality(distinctBookNumbers.Length, "@acctbooknumber", 2, true);
            // The distinct numbers go in as one table-valued parameter, and each book is matched
            // on the fs.FID column of that parameter table.
            enumQuery.Append(" inner join " + itemFilterSql + " fs on acctbook.FNumber= fs.FID ");
            enumQuery.Append($" where acctbook.FDOCUMENTSTATUS = 'C'");
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@acctbooknumber", KDDbType.udt_varchartable, distinctBookNumbers));
            var dyn = DBUtils.ExecuteDynamicObject(ctx, enumQuery.ToString(), null, null, System.Data.CommandType.Text, parameters.ToArray());
            // The first row per number is kept. Numbers that match no book with status 'C' are
            // absent from the result.
            foreach (DynamicObject item in dyn)
            {
                var number = item["FNumber"].ToString();
                if (!rtn.ContainsKey(number))
                {
                    rtn.Add(number, item);
                }
            }
            CallContext.SetData(cacheKey, rtn);
            return rtn;
        }
        #endregion
    }
}
