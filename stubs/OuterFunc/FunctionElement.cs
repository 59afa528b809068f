// Stand-in for the platform custom-function definition classes
// (Kingdee.BOS.KDSReportEntity.OuterFunc and .CustomFunc): a function defined by rows of
// CR_CustomFunction, its parameters and fetch settings, and the SQL it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.KDSReportEntity.OuterFunc
{
    /// <summary>
    /// The source types of a custom function, as CR_CustomFunction.FSourceType holds them. The
    /// numbers follow the list of source kinds in FunctionElementFactory.BuildFunctionElement (1 common
    /// function, 2 bill, 3 custom SQL, 4 report, 5 business entity): a data-service function is a common
    /// function, a custom function is custom SQL, and the kinds 4 and 5, which have no member, are
    /// the ones CustomFunction.GetFunctionsResults leaves out of the batch fetch. The cost and balance-sheet
    /// kinds come after them.
    /// </summary>
    public static class FunctionTypeEnum
    {
        public const int DataService = 1;
        public const int Custom = 3;
        public const int CostDetail = 6;
        public const int CostTotal = 7;
        public const int BalanceSheet = 8;
    }

    /// <summary>
    /// One custom function: what FunctionElementFactory reads of its rows, and the SQL it runs
    /// (the SQL part is in FunctionElement.Sql.cs).
    /// </summary>
    [Serializable]
    public partial class FunctionElement
    {
        /// <summary>
        /// The parameter type whose argument is no filter (as CustomFunction.BatchEvaluate reads it).
        /// </summary>
        private const int NoFilterParameterType = 11;

        public FunctionElement()
        {
            SQLSelects = new Dictionary<string, FunctionFetchProperty>(StringComparer.OrdinalIgnoreCase);
            Params = new Dictionary<string, FunctionParamProperty>(StringComparer.OrdinalIgnoreCase);
        }

        public long Id { get; set; }

        public string Name { get; set; }

        public int UseType { get; set; }

        public string Descrption { get; set; }

        public int FunctionType { get; set; }

        public string DataSourceFormId { get; set; }

        public string SQLFrom { get; set; }

        public string SQLWhere { get; set; }

        public string SQLPreConditionVal { get; set; }

        public string DataServiceClass { get; set; }

        /// <summary>
        /// The type DataServiceClass names, or null when it names none that loads.
        /// </summary>
        public Type DataServiceType
        {
            get { return string.IsNullOrWhiteSpace(DataServiceClass) ? null : Type.GetType(DataServiceClass); }
        }

        public bool IsSysPreset { get; set; }

        /// <summary>
        /// The fetched values by ItemDataTypeNumber (a running number for rows without a data type).
        /// </summary>
        public Dictionary<string, FunctionFetchProperty> SQLSelects { get; private set; }

        /// <summary>
        /// The parameters by ParamKey, in Seq order: the arguments of a call follow this order.
        /// </summary>
        public Dictionary<string, FunctionParamProperty> Params { get; private set; }

        /// <summary>
        /// The profit centers of the range of the last call (rows of KDSCalSvcCommonFunction.GetProfitCenterData).
        /// </summary>
        public DynamicObjectCollection ProfitCenterData { get; set; }

        /// <summary>
        /// The detail profit centers of that range.
        /// </summary>
        public IEnumerable<long> ProfitCenterIds { get; set; }

        /// <summary>
        /// The materials of the material groups the arguments name.
        /// </summary>
        public IEnumerable<long> DetailMaterialIds { get; set; }

        /// <summary>
        /// The customers of the customer groups the arguments name.
        /// </summary>
        public IEnumerable<long> DetailCustomerIds { get; set; }

        /// <summary>
        /// The arguments with blank ones filled: from the report property when the parameter's default
        /// rule says so (ReportPropertyRefType 1, ReportPropertyRef naming the property, see
        /// ReportPropertyValue), otherwise from DefValue. The result has at least one entry per parameter.
        /// </summary>
        public string[] SetDefaultValue(Context ctx, string[] args, ReportProperty reportProperty)
        {
            args = args ?? new string[0];
            string[] result = new string[Math.Max(args.Length, Params.Count)];
            Array.Copy(args, result, args.Length);
            int index = 0;
            foreach (FunctionParamProperty param in Params.Values)
            {
                if (string.IsNullOrWhiteSpace(result[index]))
                {
                    string value = param.ReportPropertyRefType == 1 ? ReportPropertyValue(reportProperty, param.ReportPropertyRef) : null;
                    result[index] = string.IsNullOrWhiteSpace(value) ? (param.DefValue ?? string.Empty) : value;
                }
                index++;
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i] ?? string.Empty;
            }
            return result;
        }

        /// <summary>
        /// The report property a default rule refers to: 1 organization number, 2 accounting system
        /// number, 3 year, 4 period, 5 currency number, 6 profit center number, 7 report date
        /// (yyyy-MM-dd), 8 account book number. Year and period come from the formula parameters
        /// when they are set there, as elsewhere in the project.
        /// </summary>
        private static string ReportPropertyValue(ReportProperty property, int reference)
        {
            if (property == null)
            {
                return null;
            }
            FormulaDefaultParams acct = property.AcctParameter ?? new FormulaDefaultParams();
            switch (reference)
            {
                case 1:
                    return property.OrgNumber;
                case 2:
                    return property.AcctSystemNumber;
                case 3:
                    return (acct.Year > 0 ? acct.Year : property.Year).ToString(CultureInfo.InvariantCulture);
                case 4:
                    return (acct.EndPeriod > 0 ? acct.EndPeriod : property.Period).ToString(CultureInfo.InvariantCulture);
                case 5:
                    return string.IsNullOrWhiteSpace(acct.CurrencyNumber) ? property.CurrencyNumber : acct.CurrencyNumber;
                case 6:
                    return property.ProfitCenterNumber;
                case 7:
                    return property.ReportDate == DateTime.MinValue ? null : property.ReportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case 8:
                    return string.IsNullOrWhiteSpace(acct.AcctBookNumber) ? property.DefaultAcctBookNumber : acct.AcctBookNumber;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The arguments by the Number of the parameter they belong to (parameters in Seq order; when
        /// two parameters share a Number the first one's argument is kept).
        /// </summary>
        public Dictionary<string, object> FormatParam(string[] args)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int index = 0;
            foreach (FunctionParamProperty param in Params.Values)
            {
                string number = param.Parameter.Number ?? string.Empty;
                if (!result.ContainsKey(number))
                {
                    result.Add(number, args != null && index < args.Length ? args[index] ?? string.Empty : string.Empty);
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// The form of the object whose ids the parameter's column holds: Rules.CheckObjectKey.
        /// </summary>
        public string GetCheckObjectKey(JSONObject rules)
        {
            return rules == null ? string.Empty : Convert.ToString(rules["CheckObjectKey"]) ?? string.Empty;
        }

        /// <summary>
        /// The key field of that object (Rules.PKFieldName), when the rules name that object.
        /// </summary>
        public string GetCheckObjectPKFieldName(JSONObject rules, string checkObjectKey)
        {
            if (rules == null || string.IsNullOrWhiteSpace(checkObjectKey) || !string.Equals(GetCheckObjectKey(rules), checkObjectKey, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return Convert.ToString(rules["PKFieldName"]) ?? string.Empty;
        }
    }

    /// <summary>
    /// A value the function fetches: FetchType 1 sum, 2 count, 3 max, 4 min, 5 first row.
    /// </summary>
    [Serializable]
    public class FunctionFetchProperty
    {
        public int FetchType { get; set; }

        public string ItemDataTypeNumber { get; set; }

        public string ItemDataTypeName { get; set; }

        public string SelectKey { get; set; }

        public string SelectSQL { get; set; }
    }

    [Serializable]
    public class FunctionParamProperty
    {
        public FunctionParamProperty()
        {
            Parameter = new FunctionParameter();
        }

        public DynamicObject ParamEntry { get; set; }

        public string ParamKey { get; set; }

        public int Seq { get; set; }

        public string ParamDesc { get; set; }

        public string Name { get; set; }

        public string DefValue { get; set; }

        public string CompareOperator { get; set; }

        public int SelectType { get; set; }

        public string ParamFieldKey { get; set; }

        public string ParamFieldSQL { get; set; }

        public JSONObject Rules { get; set; }

        public bool AllowNull { get; set; }

        public string PropertyClass { get; set; }

        public int ReportPropertyRefType { get; set; }

        public int ReportPropertyRef { get; set; }

        public FunctionParameter Parameter { get; set; }
    }

    /// <summary>
    /// The parameter definition a parameter row refers to.
    /// </summary>
    [Serializable]
    public class FunctionParameter
    {
        public long Id { get; set; }

        public int Type { get; set; }

        public string Number { get; set; }

        public string ObjectKey { get; set; }

        public string TableName { get; set; }

        public string PKFieldName { get; set; }

        public string NumberFieldName { get; set; }

        public int ControlParameterId { get; set; }

        public List<EnumItem> EnumItems { get; set; }
    }

    [Serializable]
    public class EnumItem
    {
        public LocaleValue Caption { get; set; }

        public string EnumId { get; set; }

        public int Seq { get; set; }

        public string Value { get; set; }
    }
}

namespace Kingdee.BOS.KDSReportEntity.OuterFunc.CustomFunc
{
    public static class GroupEnum
    {
        public const int System = 1;
    }

    /// <summary>
    /// The forms whose data are price tables.
    /// </summary>
    public static class PriceTable
    {
        /// <summary>
        /// The price tables: the profit center price list, whose table T_BD_ProfitCenterPrice the
        /// project reads (KDSCalSvcCommonFunction.GetDefaultPriceListNumberByProfitCenterId), named
        /// like the other forms after their table. Its rows carry the FEFFECTIVEDATE that price
        /// functions sort and filter on.
        /// </summary>
        private static readonly HashSet<string> _formIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "BD_ProfitCenterPrice" };

        public static bool Contains(string formId)
        {
            return formId != null && _formIds.Contains(formId);
        }
    }

    /// <summary>
    /// A custom function as the function list shows it.
    /// </summary>
    [Serializable]
    public class CustomFuncData
    {
        public long FID { get; set; }

        public string Number { get; set; }

        public string Description { get; set; }

        public string UseType { get; set; }

        public bool IsSysPreset { get; set; }

        public int GroupID { get; set; }

        public string GroupNumber { get; set; }

        public string FunctionInfo { get; set; }

        public string SourceType { get; set; }

        public List<CustomFuncParam> ParameterList { get; set; }
    }

    [Serializable]
    public class CustomFuncParam
    {
        public CustomFuncParam()
        {
            ValidatorList = new List<ParamRulaValidator>();
        }

        public string Number { get; set; }

        public string Name { get; set; }

        public int ParameterType { get; set; }

        public bool IsParamMust { get; set; }

        public List<ParamRulaValidator> ValidatorList { get; private set; }
    }

    [Serializable]
    public class ParamRulaValidator
    {
        public ParamRulaValidator(string description, string validator)
        {
            Description = description;
            Validator = validator;
        }

        public string Description { get; private set; }

        public string Validator { get; private set; }
    }
}
