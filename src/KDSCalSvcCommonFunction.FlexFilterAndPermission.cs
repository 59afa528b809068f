/*
 * Provides the calculation service's shared helpers. One helper rewrites decimal cell text in
 * every sheet of a report so trailing zeros after the point are dropped. Another turns a map of
 * flex item numbers and number ranges into SQL, runs it, and returns a comma-separated list of
 * flex detail IDs. The rest check account-book permission and look up sample report IDs, special
 * group rows, period counts and profit center data. Most of these lookups read CallContext under a
 * key from GetCacheKey before querying and store their result there, so repeated calls in the same
 * logical call context reuse it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Kingdee.BOS.Core.Contribution;
using Kingdee.BOS.Orm.DataEntity;

using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Queue;
using Kingdee.BOS.App.Security.Permission;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.DynamicForm.ForEntityType;
using Kingdee.BOS.App.Security;
using Kingdee.BOS.Orm;


namespace Kingdee.BOS.App.KDSCaculateService
{
    public partial class KDSCalSvcCommonFunction
    {

        /// <summary>
        /// 解析EKD报表中非0的格式，避免在产品金额中产品0%
        /// </summary>
        /// <param name="ekdReport"></param>
        public static void ParseEKDReportZeroFormate(EKDReport ekdReport)
        {
            // Cells are found through the workbook sheet, but values are read and written through
            // the sheet's default data model, which is written back once the loop over that sheet
            // ends.
            KDSWorkBook kdsWorkBook = ekdReport.WorkBook;
            foreach (EKDSheet iSheet in ekdReport.Sheets)
            {
                KDSheet kdsSheet = kdsWorkBook.GetSheet(iSheet.FIndex);
                KDDefaultSheetDataModel defaultDataModel = iSheet.GetDefaultDataModel();
                DefaultSheetDataModel sheetModel = defaultDataModel.DataModel;
                int rowCount = kdsSheet.GetMaxRowIndex();
                int colCount = kdsSheet.GetMaxColIndex();
                // The block runs from (0,0) to the largest used row and column indices, so the
                // iterator covers every cell the sheet holds.
                CellBlock cellBlock = CellBlock.GetNewCellBlock(0, 0, rowCount, colCount);
                ICellsIterator cellsIterator = kdsSheet.GetCellsIterator(cellBlock, false, false);
                KDCell kdCell = null;
                while (cellsIterator.MoveNext())
                {
                    kdCell = cellsIterator.Current as KDCell;
                    // Only cells that have a Var are rewritten. Other cells keep their model value
                    // unchanged.
                    if (kdCell != null && kdCell.Var != null)
                    {
                        object cellValue = sheetModel.GetValue(kdCell.Row, kdCell.Col);
                        if (!cellValue.IsNullOrEmptyOrWhiteSpace())
                        {
                            string cellText = cellValue.ToString();
                            // Only text that passes IsNumeric and contains a decimal point is
                            // changed. Whole numbers such as "120" never reach the trim, so zeros
                            // before the point are not lost.
                            if (cellText.IsNumeric())
                            {
                                if (cellText.Contains('.'))
                                {
                                    // Example: "12.500" trims to "12.5". "3.000" trims to "3." and
                                    // then to "3". The second trim is needed because "3." would
                                    // otherwise be written back with a dangling point.
                                    string normalizedText = cellText.TrimEnd('0');
                                    if (normalizedText.EndsWith("."))
                                        normalizedText = normalizedText.TrimEnd('.');
                                    // The trimmed text is stored as a decimal when it still passes
                                    // IsNumeric. Otherwise it is stored back as a string.
                                    if (normalizedText.IsNumeric())
                                        sheetModel.SetValue(kdCell.Row, kdCell.Col, Convert.ToDecimal(normalizedText));
                                    else
                                        sheetModel.SetValue(kdCell.Row, kdCell.Col, normalizedText);
                                }
                            }
                        }
                    }
                }
                // The frozen column and row counts are read before SetDefaultDataModel runs, so
                // the values from before the model is replaced can be applied again afterwards to
                // sheet 0 of the sheet's workbook.
                int originalFrozenColumns = kdsSheet.FrozenColumnCount;
                int originalFrozenRows = kdsSheet.FrozenRowCount;
                iSheet.SetDefaultDataModel(defaultDataModel);
                // 冻结设置只作用于全量，需要单独处理
                iSheet.WorkBook.GetSheet(0).FrozenColumnCount = originalFrozenColumns;
                iSheet.WorkBook.GetSheet(0).FrozenRowCount = originalFrozenRows;
            }
        }


        /// <summary>
        /// 根据核算项目分录获取核算项目ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dctFlexItem">核算项目分录</param>
        /// <param name="orgId">帐簿组织</param>
        /// <param name="isFlexFullMatch">是否全维度匹配</param>
        /// <returns></returns>
        public static string GetFlexDetailIdFilter(Context ctx, Dictionary<string, string> dctFlexItem, long orgId, bool isFlexFullMatch)
        {
            // flexNumList starts with every flex number found in the property table. Numbers the
            // caller filters on are removed as their clauses are built, and those left over become
            // empty-value terms when isFlexFullMatch is set.
            List<string> flexNumList = new List<string>();
            List<string> whereListDim = new List<string>();
            // whereListPrio gets one exists clause per matched caller item. whereListDim gets the
            // empty-value terms. Every number the caller supplies goes into listFlexParam as a
            // parameter rather than into the SQL text.
            List<string> whereListPrio = new List<string>();
            StringBuilder strSql = new StringBuilder();
            string result = string.Empty;
            Dictionary<string, string> dctFullFlexType = new Dictionary<string, string>();
            List<SqlParam> listFlexParam = new List<SqlParam>();

            strSql.Append(" select t1.FPKFIELDTYPE,t0.FFLEXNUMBER ");
            strSql.Append(" from t_bd_flexitemproperty t0");
            strSql.Append(" left join t_meta_lookupclass t1 on t1.FFormId = t0.FValueSource ");
            strSql.Append(" left join t_meta_basedatatype t2 on t2.FBaseDataTypeId = t1.FFormId ");
            // Maps each flex number to its key field type code. When a number appears on several
            // rows, the dictionary keeps the type from the last row read.
            var enuRows = DBUtils.ExecuteEnumerable(ctx, strSql.ToString());
            //整理出全维度的辅助项目类型列表
            foreach (var row in enuRows)
            {
                if (row["FFLEXNUMBER"] != null && !string.IsNullOrWhiteSpace(row["FFLEXNUMBER"].ToString()))
                {
                    string flexNum = row["FFLEXNUMBER"].ToString();
                    flexNumList.Add(flexNum);
                    if (!dctFullFlexType.ContainsKey(flexNum))
                    {
                        dctFullFlexType.Add(flexNum, row["FPKFIELDTYPE"].ToString());
                    }
                    else
                    {
                        dctFullFlexType[flexNum] = row["FPKFIELDTYPE"].ToString();
                    }
                }
            }

            // Each key is a flex item property number matched on FNumber, and each value is a
            // '|'-separated list of number terms. An entry adds no clause when its property row is
            // missing or its value type is neither "0" nor "1".
            foreach (var item in dctFlexItem)
            {
                strSql.Clear();
                strSql.Append(" select t0.FValueType, t2.FStrategyType, t1.FPKFieldName,t1.FPKFIELDTYPE,t1.FOrgFieldName, ");
                strSql.Append(" t1.FNumberFieldName, t1.FTableName,t0.FFlexNumber ");
                strSql.Append(" from t_bd_flexitemproperty t0");
                strSql.Append(" left join t_meta_lookupclass t1 on t1.FFormId = t0.FValueSource ");
                strSql.Append(" left join t_meta_basedatatype t2 on t2.FBaseDataTypeId = t1.FFormId ");
                strSql.Append(" where t0.FNumber=@FNumber");
                DynamicObjectCollection dyData = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, new SqlParam("@FNumber", KDDbType.String, item.Key));
                if (dyData != null && dyData.Count != 0)
                {
                    DynamicObject dyObj = dyData[0];
                    string tableName;
                    string numberFieldName;
                    string pkFieldName;
                    string orgFieldName;
                    string strategyType;
                    string flexNumber;
                    // GetDynamicObjectValue returns an empty string for a null column, so a
                    // missing FValueType falls to the default branch and the entry is skipped.
                    switch (GetDynamicObjectValue(dyObj, "FValueType"))
                    {
                        case "0"://基础资料
                            // Value type "0" takes the table, number column, key column, org
                            // column and strategy from the lookup metadata joined to the property
                            // row.
                            tableName = GetDynamicObjectValue(dyObj, "FTableName");
                            numberFieldName = GetDynamicObjectValue(dyObj, "FNumberFieldName");
                            pkFieldName = GetDynamicObjectValue(dyObj, "FPKFieldName");
                            orgFieldName = GetDynamicObjectValue(dyObj, "FOrgFieldName");
                            strategyType = GetDynamicObjectValue(dyObj, "FStrategyType");
                            flexNumber = GetDynamicObjectValue(dyObj, "FFlexNumber");
                            break;
                        case "1"://辅助资料
                            // Value type "1" uses fixed names on the assistant data entry table,
                            // with no org column and no strategy. The org filter further down is
                            // therefore never applied to it.
                            tableName = "T_BAS_ASSISTANTDATAENTRY";
                            numberFieldName = "FNumber";
                            pkFieldName = "FentryId";
                            orgFieldName = "";
                            strategyType = "";
                            flexNumber = GetDynamicObjectValue(dyObj, "FFlexNumber");
                            break;
                        default:
                            continue;
                    }

                    List<string> listFilter = new List<string>();
                    string numberValue = "";
                    // Term forms are: "ALL" matches every row, ":B" means number <= B, "A:" means
                    // number >= A, "A:B" applies both bounds, and anything else is an exact match.
                    // Terms are ORed together. Example: with no earlier parameters,
                    // "1001|2001:2099" on column FNumber gives "(FNumber=@FlexNumber0) or
                    // (FNumber>=@FlexNumber1 and FNumber<=@FlexNumber2)".
                    foreach (var num in item.Value.Split('|'))
                    {
                        numberValue = num.Trim();
                        if (string.IsNullOrWhiteSpace(numberValue))
                        {
                            continue;
                        }

                        List<string> listNum = new List<string>();
                        string startNum = numberValue;
                        string endNum = numberValue;
                        if (numberValue.Equals("ALL"))
                        {
                            listNum.Add(" 1 = 1 ");
                        }
                        else if (numberValue.Contains(":"))
                        {
                            if (numberValue.StartsWith(":"))
                            {
                                listNum.Add(string.IsNullOrWhiteSpace(startNum) ? "" : string.Format("{0}<={1}", numberFieldName, AddFlexNumberParam(listFlexParam, endNum.Trim(':'))));
                            }
                            else if (numberValue.EndsWith(":"))
                            {
                                listNum.Add(string.IsNullOrWhiteSpace(startNum) ? "" : string.Format("{0}>={1}", numberFieldName, AddFlexNumberParam(listFlexParam, startNum.Trim(':'))));
                            }
                            else
                            {
                                // Only the first two parts of the split are used as the lower and
                                // upper bounds.
                                string[] startEnd = numberValue.Split(':');
                                startNum = startEnd[0];
                                endNum = startEnd[1];
                                listNum.Add(string.IsNullOrWhiteSpace(startNum) ? "" : string.Format("{0}>={1}", numberFieldName, AddFlexNumberParam(listFlexParam, startNum)));
                                listNum.Add(string.IsNullOrWhiteSpace(endNum) ? "" : string.Format("{0}<={1}", numberFieldName, AddFlexNumberParam(listFlexParam, endNum)));
                            }
                        }
                        else
                        {
                            listNum.Add(string.IsNullOrWhiteSpace(startNum) ? "" : string.Format("{0}={1}", numberFieldName, AddFlexNumberParam(listFlexParam, startNum)));
                        }

                        // Each term is wrapped in parentheses so that its own "and" binds before
                        // the "or" that joins the terms.
                        listFilter.Add(string.Format("({0})", string.Join(" and ", listNum)));
                    }

                    strSql.Clear();
                    // The table name and column names come from metadata and are written into the
                    // SQL text. Only the number values are passed as parameters.
                    strSql.AppendFormat(" exists (select 1 from {0}  where ", tableName);
                    strSql.AppendFormat("({0})", string.Join(" or ", listFilter));
                    // An org filter on orgId is added only when the strategy type is "2" and the
                    // lookup has an org column.
                    if (strategyType.Equals("2") && !string.IsNullOrWhiteSpace(orgFieldName))
                    {
                        strSql.AppendFormat(" and {0} = {1}", orgFieldName, orgId);
                    }
                    // Ties the candidate row to the outer detail row: the detail view's column
                    // named by FFlexNumber must equal the lookup table's key column.
                    strSql.AppendFormat(" and t0.{0} = {1} ", flexNumber, pkFieldName);
                    strSql.Append(")");
                    whereListPrio.Add(strSql.ToString());
                    // Removing the number keeps this flex column out of the empty-value terms,
                    // because the exists clause above already constrains it.
                    flexNumList.Remove(flexNumber);
                }
            }

            strSql.Clear();
            // Every flex column the caller did not filter must hold its empty value when full
            // matching is on. That value is 0 for INT and SEQ, and ' ' for VARCHAR or a blank
            // type. Other type codes add no term. Convert.ToInt32 throws if the stored type text
            // is not an integer.
            foreach (string flexNum in flexNumList)
            {
                //遍历设置为全维度的辅助项目
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dctFullFlexType[flexNum]))
                {
                    whereListDim.Add(string.Format("({0} = ' ')", flexNum));
                }
                else
                {
                    switch (Convert.ToInt32(dctFullFlexType[flexNum]))
                    {
                        case (int)ENUMCODEFLEXFILED.INT:
                        case (int)ENUMCODEFLEXFILED.SEQ:
                            whereListDim.Add(string.Format("({0} = 0 )", flexNum));
                            break;
                        case (int)ENUMCODEFLEXFILED.VARCHAR:
                            whereListDim.Add(string.Format("({0} = ' ')", flexNum));
                            break;
                    }
                }
            }

            // When isFlexFullMatch is false the WHERE has no dimension terms. The " And " on the
            // next step is then left out so that the priority exists-clauses follow "where"
            // directly. If both lists are empty, the WHERE is "1 = 1" and takes every detail.
            strSql.AppendFormat("select t0.FID as FAcctDetailId from t_bd_flexitemdetailv t0  where {0} ", isFlexFullMatch && whereListDim.Count > 0 ? string.Join(" And ", whereListDim) : whereListPrio.Count > 0 ? "" : " 1 = 1 ");
            if (whereListPrio.Count > 0)
            {
                // The leading " And " is needed only when dimension terms were already written
                // after "where". Otherwise the exists clauses follow "where" directly.
                strSql.AppendFormat(" {0}  {1} ", (isFlexFullMatch && whereListDim.Count > 0) ? " And " : "", string.Join(" And ", whereListPrio));
            }

            // All items share one parameter list, and the parameter names stay unique across items
            // because AddFlexNumberParam numbers them by the list's current count.
            DynamicObjectCollection detailRows = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, listFlexParam.ToArray());
            foreach (var row in detailRows)
            {
                // Builds ",id1,id2,…" and then strips the first comma. When the query returns no
                // rows, the result stays an empty string.
                result = string.Format("{0},{1}", result, row["FAcctDetailId"]);
            }

            if (!string.IsNullOrWhiteSpace(result))
            {
                result = result.Remove(0, 1);
            }

            return result;
        }

        private static string AddFlexNumberParam(List<SqlParam> parameters, string value)
        {
            string name = "@FlexNumber" + parameters.Count.ToString();
            parameters.Add(new SqlParam(name, KDDbType.String, value));
            return name;
        }

        /// <summary>
        /// Returns an empty string both for a null object and for a null column value, so callers
        /// can compare or switch on the result without null checks.
        /// </summary>
        public static string GetDynamicObjectValue(DynamicObject dyObj, string key)
        {
            if (dyObj == null || dyObj[key] == null)
            {
                return string.Empty;
            }
            return dyObj[key].ToString();
        }

        public static bool HasAcctBookPermission(Context ctx, long acctBookId)
        {
            // The user id is part of the cache key, so one user's answer is never reused for
            // another. A cached false comes back as a boxed non-null value, so denials are cached
            // too.
            string cacheKey = GetCacheKey(ctx, acctBookId, "HasAcctBookPermission" + ctx.UserId.ToString());
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return Convert.ToBoolean(cacheData);
            }
            bool result = false;
            PermissionService permissionService = new PermissionService();
            List<Kingdee.BOS.Core.Permission.Role> roles = permissionService.GetUserRole(ctx, true);
            HashSet<long> roleIds = new HashSet<long>();
            foreach (var role in roles)
            {
                roleIds.Add(role.Id);
            }

            // Only the first data rule returned for the user's roles on BD_AccountBook, under the
            // KDS_FormulaParams form, is applied. When no rule exists, only the book id filter is
            // used.
            HashSet<OrgIdDataRule> dataRuleSet = permissionService.GetBaseDataDataRuleInfo(ctx, "KDS_FormulaParams", "BD_AccountBook", roleIds);
            OrgIdDataRule rule = dataRuleSet.FirstOrDefault();
            string sqlWhere = string.Format("FBOOKID={0}", acctBookId);
            if (rule != null && rule.DataRule != null)
            {
                sqlWhere = string.Format("{0} AND ({1})", sqlWhere, rule.DataRule.FilterString);
            }
            DataTable dtAcctBook = GetInfoWithQueryService(ctx, "BD_AccountBook", "FBOOKID", sqlWhere, "");
            // The book counts as permitted when the query returns at least one row for this id
            // under the rule's filter.
            if (dtAcctBook != null && dtAcctBook.Rows.Count > 0)
            {
                result = true;
            }
            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Batch form of the check. The cache key joins the ids in the order given, so the same ids
        /// in a different order make a separate entry. An empty list runs no query and returns an
        /// empty dictionary.
        /// </summary>
        public static Dictionary<long, bool> HasAcctBookPermission(Context ctx, List<long> acctBookIds)
        {
            string cacheKey = GetCacheKey(ctx, string.Join(",", acctBookIds), "HasAcctBookPermissions" + ctx.UserId.ToString());
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as Dictionary<long, bool>;
            }

            PermissionService permissionService = new PermissionService();
            List<Kingdee.BOS.Core.Permission.Role> roles = permissionService.GetUserRole(ctx, true);
            HashSet<long> roleIds = new HashSet<long>();
            foreach (var role in roles)
            {
                roleIds.Add(role.Id);
            }

            HashSet<OrgIdDataRule> dataRuleSet = permissionService.GetBaseDataDataRuleInfo(ctx, "KDS_FormulaParams", "BD_AccountBook", roleIds);
            OrgIdDataRule rule = dataRuleSet.FirstOrDefault();
            bool hasRule = rule != null && rule.DataRule != null;
            DataTable dtAcctBook = null;
            if (acctBookIds.Count > 0)
            {
                StringBuilder sqlWhere = new StringBuilder();
                // Duplicate ids are collapsed for the IN list. The result dictionary is keyed by
                // id, so duplicates also map to a single entry.
                var acctBookIdsArr = acctBookIds.Distinct().ToArray();
                sqlWhere.AppendFormat(" FBOOKID IN({0}) ", string.Join(",", acctBookIdsArr));
                sqlWhere.Append(hasRule ? " AND " + rule.DataRule.FilterString : string.Empty);
                dtAcctBook = GetInfoWithQueryService(ctx, "BD_AccountBook", "FBOOKID", sqlWhere.ToString(), "");
            }

            Dictionary<long, bool> result = new Dictionary<long, bool>();
            foreach (var acctBookId in acctBookIds)
            {
                // Each requested id is looked up in the returned table with DataTable.Select. An
                // id absent from the table, or any id when no query ran, maps to false.
                result[acctBookId] = dtAcctBook != null && dtAcctBook.Select(string.Format("FBOOKID = {0}", acctBookId)).Length > 0;
            }
            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, result);
            return result;
        }

        public static string GetRptSampleId(Context ctx, Kingdee.BOS.KDSReportEntity.BusinessClass.RefRptSampleInfo rptSampleInfo)
        {
            // The cache key comes from the info object's ToString. Only non-empty results are
            // cached, so a sample that is not found is queried again on every call.
            string cacheKey = GetCacheKey(ctx, rptSampleInfo.ToString(), "GetRptSampleId");
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return Convert.ToString(cacheData);
            }
            StringBuilder sqlInnerTable = new StringBuilder();
            StringBuilder sqlWhere = new StringBuilder();
            List<SqlParam> parameters = new List<SqlParam>();
            sqlInnerTable.Append("select A.FRPTID from T_KDS_RPT A ");
            // The base query selects sample reports by number and type. Each optional part of the
            // info below adds its own join and a parameterized condition only when that part is
            // set.
            sqlWhere.Append("where A.FIsSample='1' and A.FNUMBER=@RptNumber and A.FRPTTYPE=@RptType ");
            parameters.Add(new SqlParam("@RptNumber", KDDbType.String, rptSampleInfo.RptNumber));
            parameters.Add(new SqlParam("@RptType", KDDbType.Int32, Convert.ToInt32(rptSampleInfo.RptType)));

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptSampleInfo.AcctSystemNumber))
            {
                sqlInnerTable.Append("inner join T_ORG_ACCOUNTSYSTEM B on A.FACCTSYSTEMID=B.FACCTSYSTEMID ");
                sqlWhere.Append("and B.FNumber=@AcctSystemNumber ");
                parameters.Add(new SqlParam("@AcctSystemNumber", KDDbType.String, rptSampleInfo.AcctSystemNumber));
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptSampleInfo.OrgNumber))
            {
                sqlInnerTable.Append("inner join T_ORG_ORGANIZATIONS C on A.FORGID=C.FORGID ");
                sqlWhere.Append("and C.FNumber=@OrgNumber ");
                parameters.Add(new SqlParam("@OrgNumber", KDDbType.String, rptSampleInfo.OrgNumber));
            }

            // The scope filter is skipped for the EQMTFLOW report type. It also needs both a scope
            // type number and a scope number, so when either is empty neither join is added.
            if (rptSampleInfo.RptType != ((int)RPTTYPE.EQMTFLOW).ToString()
                && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptSampleInfo.ScopeTypeNumber)
                && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptSampleInfo.ScopeNumber))
            {
                sqlInnerTable.Append("inner join T_CR_RPTEXTENSION RE on A.FRPTID=RE.FRPTID ");
                sqlInnerTable.Append("inner join T_CR_SCOPETYPE D on RE.FSCOPETYPEID=D.FID ");
                sqlWhere.Append("and D.FNumber=@ScopeTypeNumber ");
                parameters.Add(new SqlParam("@ScopeTypeNumber", KDDbType.String, rptSampleInfo.ScopeTypeNumber));
                sqlInnerTable.Append("inner join T_CR_SCOPE E on RE.FSCOPEID=E.FENTRYID ");
                sqlWhere.Append("and E.FNumber=@ScopeNumber ");
                parameters.Add(new SqlParam("@ScopeNumber", KDDbType.String, rptSampleInfo.ScopeNumber));
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptSampleInfo.ProfitCenterNumber))
            {
                sqlInnerTable.Append("inner join T_BD_ProfitCenter F on A.FPROFITCENTERID=F.FPROFITCENTERID ");
                sqlWhere.Append("and F.FNumber=@ProfitCenterNumber ");
                parameters.Add(new SqlParam("@ProfitCenterNumber", KDDbType.String, rptSampleInfo.ProfitCenterNumber));
            }

            string sqlRpt = sqlInnerTable.ToString() + " " + sqlWhere.ToString();

            // ExecuteScalar returns the report id from the first row, so when several samples
            // match, only that one is returned.
            string rptId = DBUtils.ExecuteScalar<string>(ctx, sqlRpt, "", parameters.ToArray());
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptId))
            {
                System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, rptId);
            }
            return rptId;
        }

        public static string GetRptSampleId(Context ctx, string strSampleInfo)
        {
            // The string is parsed into a RefRptSampleInfo by its constructor, so both overloads
            // share one cache entry for equal info text.
            var rptSampleInfo = new Kingdee.BOS.KDSReportEntity.BusinessClass.RefRptSampleInfo(strSampleInfo);
            return GetRptSampleId(ctx, rptSampleInfo);
        }

        //读取专项分组数据
        public static DynamicObjectCollection GetSpecialGroupData(Context ctx, string tableName)
        {
            // The cache key is per table name. The table name is written straight into the SQL,
            // and rows come back ordered by FNUMBER.
            string cacheKey = GetCacheKey(ctx, tableName, "GetSpecialGroupData");
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as DynamicObjectCollection;
            }
            string sqlSentence = string.Format("SELECT FID,FNUMBER,FPARENTID,FFULLPARENTID FROM {0} A ORDER BY A.FNUMBER ", tableName);

            DynamicObjectCollection dynamicObjectCollection = DBUtils.ExecuteDynamicObject(ctx, sqlSentence);
            if (dynamicObjectCollection != null)
            {
                System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, dynamicObjectCollection);
            }
            return dynamicObjectCollection;
        }

        /// <summary>
        /// 获取会计期间数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="cycle">核算周期</param>
        /// <param name="acctPolicyId">会计政策ID</param>
        /// <param name="year">会计年度</param>
        /// <returns></returns>
        public static int GetPeriodCount(Context ctx, KDSEnums.enuCycle cycle, long acctPolicyId, int year)
        {
            // Results are cached per cycle, accounting policy and year.
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}_{2}", cycle, acctPolicyId, year), "GetPeriodCount");
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return Convert.ToInt32(cacheData);
            }

            // The defaults are 12, 1 for Year and 2 for Semester. The query result then replaces
            // the value only for Month, Day and Quarter, so the other cycles keep their defaults.
            int result = 12;
            if (cycle == KDSEnums.enuCycle.Year)
            {
                result = 1;
            }
            else if (cycle == KDSEnums.enuCycle.Semester)
            {
                result = 2;
            }

            // Returns one row per accounting period of the policy's calendar in the given year.
            // DATEDIFF plus 1 counts both end days, so a period from the 1st to the 31st gives 31.
            string sqlSentence = @"SELECT FQUARTER,FPERIOD,DATEDIFF(DAY,FPERIODSTARTDATE,FPERIODENDDATE)+1 FPERIODDAYS FROM T_FA_ACCTPOLICY T0 
                        INNER JOIN T_BD_ACCOUNTCALENDAR T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN T_BD_ACCOUNTPERIOD T2 ON T1.FID=T2.FID
						WHERE T0.FACCTPOLICYID=@FACCTPOLICYID AND T2.FYEAR=@FYEAR ";

            SqlParam[] parameter = new SqlParam[]
            {
                new SqlParam("@FACCTPOLICYID", KDDbType.Int64,acctPolicyId),
                new SqlParam("@FYEAR", KDDbType.Int32, year)
            };

            var dyData = DBUtils.ExecuteDynamicObject(ctx, sqlSentence, parameters: parameter);
            if (dyData != null)
            {
                // Month counts the period rows, Day sums the period lengths, and Quarter counts
                // the distinct quarter numbers. For example, twelve monthly periods in four
                // quarters give 12, 4, or the total days of the year. An empty result gives 0 for
                // all three.
                switch (cycle)
                {
                    case KDSEnums.enuCycle.Month:
                        result = dyData.Select(p => p["FPERIOD"]).Count();
                        break;
                    case KDSEnums.enuCycle.Day:
                        result = dyData.Select(p => Convert.ToInt32(p["FPERIODDAYS"])).Sum();
                        break;
                    case KDSEnums.enuCycle.Quarter:
                        result = dyData.Select(p => p["FQUARTER"]).Distinct().Count();
                        break;
                }
            }
            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Results are cached per number range, including a null result.
        /// </summary>
        public static DynamicObjectCollection GetProfitCenterData(Context ctx, string numberStart, string numberEnd)
        {
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}", numberStart, numberEnd), "GetProfitCenterData");
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as DynamicObjectCollection;
            }
            SqlParam[] parameter = new SqlParam[]
            {
                new SqlParam("@numberstart", KDDbType.String,numberStart),
                new SqlParam("@numberend", KDDbType.String,numberEnd)
            };
            // Returns every enabled profit center (status 'A') in any profit system that has at
            // least one center numbered within the range, not just the centers inside the range.
            // The left join adds one row per linked cost center.
            string sqlStr = @"select a.FProfitCenterId,a.FParentProfitCenterId,a.FNumber,a.FOrgId,b.FAcctSystemId,c.FProfitDetailId,c.FCostCenterId,c.FCostCenterType
from T_BD_ProfitCenter a
inner join T_BD_PROFITSYSTEM b on a.FProfitSystemId=b.FProfitSystemId
left join t_bd_profitcbcenter c on a.fprofitcenterid=c.fprofitcenterid
where a.FProfitSystemId in (select tbpc.FProfitSystemId from T_BD_ProfitCenter tbpc where tbpc.FNumber>=@numberstart and tbpc.FNumber<=@numberend)
and a.FForbidStatus='A' order by a.FNumber ";
            var dyData = DBUtils.ExecuteDynamicObject(ctx, sqlStr, parameters: parameter);
            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, dyData);
            return dyData;
        }

        public static long[] GetProfitCenterDeptId(Context ctx, string beginNumber, string endNumber)
        {
            // The centers are loaded once through GetProfitCenterData, and those rows are passed
            // to both detail helpers, so the second call reads from the cache instead of querying
            // again.
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}", beginNumber, endNumber), "GetProfitCenterDeptId");
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as long[];
            }

            DynamicObjectCollection tmpProfitCenter = GetProfitCenterData(ctx, beginNumber, endNumber);

            List<long> detailProfitCenterIdList = KDSCalSvcCommonFunction.GetDetailProfitCenterId(ctx, beginNumber, endNumber, tmpProfitCenter);
            long[] result = GetDetailDeptId(ctx, detailProfitCenterIdList, tmpProfitCenter);

            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, result);
            return result;
        }

        public static long[] GetProfitCenterCheckObjectId(Context ctx, string beginNumber, string endNumber)
        {
            // Follows the same steps as GetProfitCenterDeptId, but the detail ids are mapped to
            // check object ids. Results are cached under a separate key.
            string cacheKey = GetCacheKey(ctx, string.Format("{0}_{1}", beginNumber, endNumber), "GetProfitCenterCheckObjectId");
            object cacheData = System.Runtime.Remoting.Messaging.CallContext.GetData(cacheKey);
            if (cacheData != null)
            {
                return cacheData as long[];
            }

            DynamicObjectCollection tmpProfitCenter = GetProfitCenterData(ctx, beginNumber, endNumber);

            List<long> detailProfitCenterIdList = KDSCalSvcCommonFunction.GetDetailProfitCenterId(ctx, beginNumber, endNumber, tmpProfitCenter);
            long[] result = GetDetailCheckObjectId(ctx, detailProfitCenterIdList, tmpProfitCenter);

            System.Runtime.Remoting.Messaging.CallContext.SetData(cacheKey, result);
            return result;
        }
    }
}
