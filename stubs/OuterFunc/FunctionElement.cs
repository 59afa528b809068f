// Stand-in for the platform custom-function definition classes
// (Kingdee.BOS.KDSReportEntity.OuterFunc and .CustomFunc): a function defined by rows of
// CR_CustomFunction, its parameters and fetch settings, and the SQL it runs.
using System;
using System.Collections.Generic;
using System.Text;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.KDSReportEntity.OuterFunc
{
    /// <summary>
    /// The source types of a custom function, as CR_CustomFunction.FSourceType holds them.
    /// </summary>
    public static class FunctionTypeEnum
    {
        public const int Custom = 1;
        public const int DataService = 2;
        public const int CostDetail = 3;
        public const int CostTotal = 4;
        public const int BalanceSheet = 5;
    }

    /// <summary>
    /// One custom function: what FunctionElementFactory reads of its rows, and the SQL it runs.
    /// </summary>
    [Serializable]
    public class FunctionElement
    {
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

        public Dictionary<string, FunctionFetchProperty> SQLSelects { get; private set; }

        public Dictionary<string, FunctionParamProperty> Params { get; private set; }

        public DynamicObjectCollection ProfitCenterData { get; set; }

        public IEnumerable<long> ProfitCenterIds { get; set; }

        public IEnumerable<long> DetailMaterialIds { get; set; }

        public IEnumerable<long> DetailCustomerIds { get; set; }

        /// <summary>
        /// The arguments with blank ones filled from the parameters' defaults and the report property.
        /// </summary>
        public string[] SetDefaultValue(Context ctx, string[] args, ReportProperty reportProperty)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The arguments by the Number of the parameter they belong to.
        /// </summary>
        public Dictionary<string, object> FormatParam(string[] args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Appends the filter of the arguments to the builder and returns it.
        /// </summary>
        public string BuildFilter(StringBuilder sb, string[] args)
        {
            throw new NotImplementedException();
        }

        public string GetCheckObjectKey(JSONObject rules)
        {
            throw new NotImplementedException();
        }

        public string GetCheckObjectPKFieldName(JSONObject rules, string checkObjectKey)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The SQL that gives one value for one set of arguments; the values go in as parameters.
        /// </summary>
        public string BuildSigleFullSQL(Context ctx, string selectKey, string[] args, ReportProperty reportProperty, out List<SqlParam> sqlParams)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The SQL that gives all rows for many sets of arguments, its columns named alias_field.
        /// </summary>
        public string BuildBatchFullSQL(Context ctx, List<string> selectKeys, List<string[]> args, ReportProperty reportProperty, out List<SqlParam> sqlParams, out List<Tuple<int, Dictionary<long, string>>> parameterRowIndex)
        {
            throw new NotImplementedException();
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
        public static bool Contains(string formId)
        {
            throw new NotImplementedException();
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
