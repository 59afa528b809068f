// Stand-in for the platform custom-function definition (Kingdee.BOS.KDSReportEntity.OuterFunc),
// its SQL part: the query of one call, the query of many calls, and the filter of one call's
// arguments, each built from the function's rows (SQLFrom, SQLWhere, the pre-condition, the fetch
// settings and the parameters' columns and compare operators). Values go in as parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc.CustomFunc;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.KDSReportEntity.OuterFunc
{
    public partial class FunctionElement
    {
        /// <summary>
        /// The department list a function's SQL may name; it stands for the user's permitted departments.
        /// </summary>
        private const string DeptParamName = "@ParamFDeptID";

        /// <summary>
        /// The SQL that gives one value for one set of arguments: the fetch setting's column aggregated
        /// by its FetchType (1 sum, 2 count, 3 max, 4 min, 5 first row; a price table gives the first
        /// row), over SQLFrom, filtered by SQLWhere, the pre-condition and one condition per argument.
        /// It ends after the WHERE, so an ORDER BY may follow. Blank when there is nothing to fetch.
        /// </summary>
        public string BuildSigleFullSQL(Context ctx, string selectKey, string[] args, ReportProperty reportProperty, out List<SqlParam> sqlParams)
        {
            sqlParams = new List<SqlParam>();
            FunctionFetchProperty fetch = FindSelect(selectKey);
            if (fetch == null || string.IsNullOrWhiteSpace(fetch.SelectSQL) || string.IsNullOrWhiteSpace(SQLFrom))
            {
                return string.Empty;
            }
            string column = fetch.SelectSQL;
            string select;
            switch (PriceTable.Contains(DataSourceFormId) ? 5 : fetch.FetchType)
            {
                case 2:
                    select = "COUNT(*)";
                    break;
                case 3:
                    select = "MAX(" + column + ")";
                    break;
                case 4:
                    select = "MIN(" + column + ")";
                    break;
                case 5:
                    select = column;
                    break;
                default:
                    select = "SUM(" + column + ")";
                    break;
            }
            ConditionWriter writer = new ConditionWriter(sqlParams, null);
            List<string> where = FixedConditions(ctx, writer);
            where.AddRange(ArgumentConditions(args, writer, false));
            return "SELECT " + select + " FROM " + SQLFrom + WhereClause(where);
        }

        /// <summary>
        /// The SQL that gives the rows of many sets of arguments, for the caller to filter and
        /// aggregate per set: the columns of the fetch settings named by their SelectKey, each
        /// parameter's column named alias_field (t1.FDATE as t1_FDATE), the check object's key column
        /// named alias and field joined (t1FMATERIALID, see GetCheckObjectPKFieldName) and, for a
        /// price table, t1_FEFFECTIVEDATE. The rows are those of any set's arguments. The row index
        /// lists each id-list parameter by its 1-based place in sqlParams, with the ids' numbers.
        /// </summary>
        public string BuildBatchFullSQL(Context ctx, List<string> selectKeys, List<string[]> args, ReportProperty reportProperty, out List<SqlParam> sqlParams, out List<Tuple<int, Dictionary<long, string>>> parameterRowIndex)
        {
            sqlParams = new List<SqlParam>();
            parameterRowIndex = new List<Tuple<int, Dictionary<long, string>>>();
            List<FunctionFetchProperty> fetches = (selectKeys ?? new List<string>()).Select(FindSelect)
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.SelectKey) && !string.IsNullOrWhiteSpace(p.SelectSQL)).ToList();
            if (fetches.Count == 0 || string.IsNullOrWhiteSpace(SQLFrom))
            {
                return string.Empty;
            }

            Dictionary<string, string> columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (FunctionFetchProperty fetch in fetches)
            {
                AddColumn(columns, fetch.SelectKey, fetch.SelectSQL);
            }
            foreach (FunctionParamProperty param in Params.Values)
            {
                if (string.IsNullOrWhiteSpace(param.ParamFieldSQL))
                {
                    continue;
                }
                // Dates come as 'yyyy-MM-dd HH:mm:ss' text, which the caller's quoted date literals compare with.
                AddColumn(columns, param.ParamFieldSQL.Replace(".", "_"), param.Parameter.Type == 4 ? "datetime(" + param.ParamFieldSQL + ")" : param.ParamFieldSQL);
                string pkField = GetCheckObjectPKFieldName(param.Rules, GetCheckObjectKey(param.Rules));
                if (!string.IsNullOrWhiteSpace(pkField) && param.ParamFieldSQL.Contains("."))
                {
                    string alias = param.ParamFieldSQL.Split('.')[0];
                    AddColumn(columns, alias + pkField, alias + "." + pkField);
                }
            }
            if (PriceTable.Contains(DataSourceFormId))
            {
                AddColumn(columns, "t1_FEFFECTIVEDATE", "datetime(t1.FEFFECTIVEDATE)");
            }

            ConditionWriter writer = new ConditionWriter(sqlParams, parameterRowIndex);
            List<string> where = FixedConditions(ctx, writer);
            List<string> sets = new List<string>();
            foreach (string[] setArgs in args ?? new List<string[]>())
            {
                List<string> conditions = ArgumentConditions(setArgs, writer, true);
                if (conditions.Count == 0)
                {
                    // A set without conditions needs every row.
                    sets.Clear();
                    break;
                }
                sets.Add(string.Join(" AND ", conditions.Select(c => "(" + c + ")")));
            }
            if (sets.Count > 0)
            {
                where.Add(string.Join(" OR ", sets.Select(c => "(" + c + ")")));
            }
            string select = string.Join(", ", columns.Select(c => c.Value + " AS \"" + c.Key + "\""));
            return "SELECT " + select + " FROM " + SQLFrom + WhereClause(where);
        }

        /// <summary>
        /// Appends the filter of the arguments (the parameters' form fields, ParamFieldKey, or their
        /// SQL column when it is blank, compared as in the SQL, values written in) to the builder,
        /// joined to what it holds with AND, and returns the builder's text.
        /// </summary>
        public string BuildFilter(StringBuilder sb, string[] args)
        {
            List<string> conditions = ArgumentConditions(args, new ConditionWriter(null, null), false);
            foreach (string condition in conditions)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" AND ");
                }
                sb.Append("(").Append(condition).Append(")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The fetch setting by its key; a key that is none is taken as a zero-based position, and a
        /// blank key gives the first setting.
        /// </summary>
        private FunctionFetchProperty FindSelect(string selectKey)
        {
            FunctionFetchProperty fetch;
            if (string.IsNullOrWhiteSpace(selectKey))
            {
                return SQLSelects.Values.FirstOrDefault();
            }
            if (SQLSelects.TryGetValue(selectKey, out fetch))
            {
                return fetch;
            }
            int position;
            if (int.TryParse(selectKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out position) && position >= 0 && position < SQLSelects.Count)
            {
                return SQLSelects.Values.ElementAt(position);
            }
            return null;
        }

        private static void AddColumn(Dictionary<string, string> columns, string name, string expression)
        {
            if (!columns.ContainsKey(name))
            {
                columns.Add(name, expression);
            }
        }

        private static string WhereClause(List<string> conditions)
        {
            return conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", conditions.Select(c => "(" + c + ")"));
        }

        /// <summary>
        /// SQLWhere and the pre-condition; when the function's SQL names @ParamFDeptID, it gets the
        /// departments (all of them: the stand-in has no department permissions).
        /// </summary>
        private List<string> FixedConditions(Context ctx, ConditionWriter writer)
        {
            List<string> conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(SQLWhere))
            {
                conditions.Add(SQLWhere);
            }
            if (!string.IsNullOrWhiteSpace(SQLPreConditionVal))
            {
                conditions.Add(SQLPreConditionVal);
            }
            string text = SQLFrom + " " + SQLWhere + " " + SQLPreConditionVal + " " + string.Join(" ", SQLSelects.Values.Select(p => p.SelectSQL));
            if (text.IndexOf(DeptParamName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Dictionary<long, string> departments = new Dictionary<long, string>();
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, "SELECT FDEPTID FROM T_BD_DEPARTMENT"))
                {
                    while (reader.Read())
                    {
                        departments[Convert.ToInt64(reader[0])] = string.Empty;
                    }
                }
                writer.AddIdList(DeptParamName, departments);
            }
            return conditions;
        }

        /// <summary>
        /// One condition per parameter that filters and has an argument, the arguments taken in the
        /// order of Params. In a batch the material and customer group parameters add none (their
        /// member lists are worked out per set by the caller).
        /// </summary>
        private List<string> ArgumentConditions(string[] args, ConditionWriter writer, bool batch)
        {
            List<string> conditions = new List<string>();
            int index = 0;
            foreach (FunctionParamProperty param in Params.Values)
            {
                string value = args != null && index < args.Length ? args[index] : null;
                index++;
                if (param.Parameter.Type == NoFilterParameterType || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                string objectKey = param.Parameter.ObjectKey ?? string.Empty;
                if (batch && (objectKey == "AMB_MaterialGroup" || objectKey == "AMB_CustomerGroup"))
                {
                    continue;
                }
                string condition = ParamCondition(param, value, writer);
                if (!string.IsNullOrWhiteSpace(condition))
                {
                    conditions.Add(condition);
                }
            }
            return conditions;
        }

        /// <summary>
        /// The condition of one argument. A profit center parameter whose check object is a cost
        /// center or department filters that object's key column by the cost centers and departments
        /// of the detail profit centers; a material or customer group parameter filters the key column
        /// by the members of the groups. Other parameters compare their column with the argument by
        /// the compare operator: BETWEEN "from:to" (an open side when blank), IN "a,b,c", CONTAIN and
        /// NOTCONTAIN (LIKE), or =, &lt;&gt;, &gt;, &lt;, &gt;=, &lt;=. Parameter types 3 and 8 compare
        /// numbers, type 4 dates (an end date without a time runs to the end of that day), the others text.
        /// </summary>
        private string ParamCondition(FunctionParamProperty param, string value, ConditionWriter writer)
        {
            string column = !writer.IsSql && !string.IsNullOrWhiteSpace(param.ParamFieldKey) ? param.ParamFieldKey : param.ParamFieldSQL;
            if (string.IsNullOrWhiteSpace(column))
            {
                return string.Empty;
            }
            string objectKey = param.Parameter.ObjectKey ?? string.Empty;
            string checkKey = GetCheckObjectKey(param.Rules);
            string pkField = GetCheckObjectPKFieldName(param.Rules, checkKey);
            string idColumn = column;
            if (writer.IsSql && !string.IsNullOrWhiteSpace(pkField))
            {
                idColumn = column.Contains(".") ? column.Split('.')[0] + "." + pkField : pkField;
            }
            if (objectKey == "BD_ProfitCenter" && (checkKey == "CB_COSTCENTER" || checkKey == "BD_Department") && !string.IsNullOrWhiteSpace(pkField))
            {
                Dictionary<long, string> ids = CheckObjectIds();
                if (ids.Count > 0)
                {
                    return idColumn + " IN " + writer.AddIdList(null, ids);
                }
            }
            else if (objectKey == "AMB_MaterialGroup" || objectKey == "AMB_CustomerGroup")
            {
                IEnumerable<long> members = (objectKey == "AMB_MaterialGroup" ? DetailMaterialIds : DetailCustomerIds) ?? new long[0];
                Dictionary<long, string> ids = members.Distinct().ToDictionary(p => p, p => string.Empty);
                return ids.Count == 0 ? "1=0" : idColumn + " IN " + writer.AddIdList(null, ids);
            }

            int type = param.Parameter.Type;
            bool isDate = type == 4;
            string target = isDate && writer.IsSql ? "datetime(" + column + ")" : column;
            if (isDate && PriceTable.Contains(DataSourceFormId))
            {
                string day = writer.Value(ToDate(value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 00:00:00");
                if (string.Equals(param.Parameter.Number, "SYS_KSRQ", StringComparison.OrdinalIgnoreCase))
                {
                    return target + " <= " + day;
                }
                if (string.Equals(param.Parameter.Number, "SYS_JSRQ", StringComparison.OrdinalIgnoreCase))
                {
                    string effective = writer.IsSql ? "datetime(t1.FEFFECTIVEDATE)" : "FEFFECTIVEDATE";
                    return effective + " <= " + day + " AND " + day + " <= " + target;
                }
            }

            string op = (param.CompareOperator ?? string.Empty).Trim().ToUpperInvariant();
            switch (op)
            {
                case "BETWEEN":
                    {
                        string[] range = value.Split(':');
                        string begin = range.First().Trim();
                        string end = range.Last().Trim();
                        if (!isDate && begin == end)
                        {
                            return target + " = " + writer.Value(TypedValue(type, begin, false));
                        }
                        List<string> bounds = new List<string>();
                        if (!string.IsNullOrWhiteSpace(begin))
                        {
                            bounds.Add(target + " >= " + writer.Value(TypedValue(type, begin, false)));
                        }
                        if (!string.IsNullOrWhiteSpace(end))
                        {
                            bounds.Add(target + " <= " + writer.Value(TypedValue(type, end, true)));
                        }
                        return string.Join(" AND ", bounds);
                    }
                case "IN":
                    return target + " IN (" + string.Join(", ", value.Split(',').Select(v => writer.Value(TypedValue(type, v.Trim(), false)))) + ")";
                case "CONTAIN":
                    return column + " LIKE " + writer.Value("%" + value + "%");
                case "NOTCONTAIN":
                    return column + " NOT LIKE " + writer.Value("%" + value + "%");
                default:
                    if (!op.In("=", "<>", ">", "<", ">=", "<="))
                    {
                        op = "=";
                    }
                    return target + " " + op + " " + writer.Value(TypedValue(type, value.Trim(), op == "<="));
            }
        }

        /// <summary>
        /// The value as the parameter type compares it: a number for types 3 and 8 (text when it is
        /// none), a date text yyyy-MM-dd HH:mm:ss for type 4 (moved to 23:59:59 for an upper bound
        /// given without a time), the text for the others.
        /// </summary>
        private static object TypedValue(int type, string value, bool upperBound)
        {
            if (type == 3 || type == 8)
            {
                decimal number;
                if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
                return value;
            }
            if (type == 4)
            {
                DateTime date;
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return value;
                }
                if (upperBound && date.TimeOfDay == TimeSpan.Zero)
                {
                    date = date.Date.AddDays(1).AddSeconds(-1);
                }
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return value;
        }

        private static DateTime ToDate(string value)
        {
            return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cost centers and departments of the detail profit centers of the last range, with the
        /// numbers of their profit centers.
        /// </summary>
        private Dictionary<long, string> CheckObjectIds()
        {
            Dictionary<long, string> result = new Dictionary<long, string>();
            if (ProfitCenterData == null || ProfitCenterIds == null)
            {
                return result;
            }
            HashSet<long> profitCenterIds = new HashSet<long>(ProfitCenterIds);
            foreach (var row in ProfitCenterData)
            {
                long profitCenterId = Convert.ToInt64(row["FProfitCenterId"] ?? 0L);
                object checkId = row["FCostCenterId"];
                if (profitCenterIds.Contains(profitCenterId) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(checkId) && Convert.ToInt64(checkId) > 0)
                {
                    result[Convert.ToInt64(checkId)] = Convert.ToString(row["FNumber"]);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes values either as SQL parameters (@FEP0, @FEP1...) or, without a parameter list, as
        /// literals of a filter.
        /// </summary>
        private sealed class ConditionWriter
        {
            private readonly List<SqlParam> _sqlParams;

            private readonly List<Tuple<int, Dictionary<long, string>>> _rowIndex;

            public ConditionWriter(List<SqlParam> sqlParams, List<Tuple<int, Dictionary<long, string>>> rowIndex)
            {
                _sqlParams = sqlParams;
                _rowIndex = rowIndex;
            }

            public bool IsSql
            {
                get { return _sqlParams != null; }
            }

            public string Value(object value)
            {
                if (_sqlParams == null)
                {
                    return value is decimal ? ((decimal)value).ToString(CultureInfo.InvariantCulture) : "'" + Convert.ToString(value).Replace("'", "''") + "'";
                }
                string name = "@FEP" + _sqlParams.Count;
                _sqlParams.Add(new SqlParam(name, value is decimal ? KDDbType.Decimal : KDDbType.String, value));
                return name;
            }

            /// <summary>
            /// The parenthesised list of the ids, for IN: an integer table parameter (named, or
            /// numbered when name is null) listed in the row index, or the ids written in.
            /// </summary>
            public string AddIdList(string name, Dictionary<long, string> ids)
            {
                long[] values = ids.Keys.ToArray();
                if (_sqlParams == null)
                {
                    return "(" + string.Join(",", values) + ")";
                }
                name = name ?? "@FEP" + _sqlParams.Count;
                _sqlParams.Add(new SqlParam(name, KDDbType.udt_inttable, values));
                if (_rowIndex != null)
                {
                    _rowIndex.Add(new Tuple<int, Dictionary<long, string>>(_sqlParams.Count, ids));
                }
                return "(SELECT FID FROM " + StringUtils.GetSqlWithCardinality(values.Length, name, 1, true) + " " + name.TrimStart('@') + "_ids)";
            }
        }
    }
}
