/*
 * Turns stored function definitions into FunctionElement objects and keeps them for the life of
 * each factory instance, in a dictionary keyed by function name that ignores case.
 * GetFunctionElement checks that dictionary first. Otherwise it fetches the definition's
 * DynamicObject from FunctionObjectCache.Instance and passes it to BuildFunctionElement, which
 * copies the header fields, the fetch-setting entries and the parameter entries. For each
 * parameter, InitParameterValues fills its lookup metadata. Depending on the parameter type, it
 * then loads selectable items through one of three database queries, using the user's LCID for
 * captions. GetFunctionElements repeats the single-name lookup over a list of names.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Report.OuterFunc;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// 公共函数生成器
    /// </summary>
    public class FunctionElementFactory
    {
        /// <summary>
        /// 缓存公共函数对象
        /// key:公共函数名称
        /// </summary>
        private Dictionary<string, FunctionElement> _functionDict;

        public FunctionElementFactory()
        {
            // Case-insensitive comparison means names such as Sum and SUM resolve to the same
            // cached element.
            this._functionDict = new Dictionary<string, FunctionElement>(StringComparer.OrdinalIgnoreCase);
        }

        public FunctionElement GetFunctionElement(Context ctx, string functionName, bool initParameterValues = false)
        {
            FunctionElement functionElement;
            // A cached element is returned only when initParameterValues is false. Passing true
            // always rebuilds the element from the fetched definition, reloads the parameter item
            // lists and overwrites the cached entry.
            if (!initParameterValues && this._functionDict.TryGetValue(functionName, out functionElement))
            {
                return functionElement;
            }
            //从缓存中查询动态对象
            DynamicObject functionObject = FunctionObjectCache.Instance.GetFunctionObject(ctx, functionName);
            if (functionObject == null)
            {
                // A missing definition yields null and nothing is cached, so the next call for
                // that name fetches again.
                return null;
            }
            functionElement = this.BuildFunctionElement(ctx, functionObject);

            // The rebuild path can run while an entry already exists for this name, and Add on an
            // existing key would throw.
            if (this._functionDict.ContainsKey(functionName))
                this._functionDict[functionName] = functionElement;
            else
                this._functionDict.Add(functionName, functionElement);

            return functionElement;
        }

        public Dictionary<string, FunctionElement> GetFunctionElements(Context ctx, List<String> functionNames, bool initParameterValues = false)
        {
            // This uses the same case-insensitive comparer, so names in functionNames that differ
            // only in case are looked up once. The first spelling becomes the key.
            Dictionary<string, FunctionElement> ret = new Dictionary<string, FunctionElement>(StringComparer.OrdinalIgnoreCase);
            FunctionElement funcDef;
            foreach (var f in functionNames)
            {
                if (ret.ContainsKey(f))
                {
                    continue;
                }

                funcDef = this.GetFunctionElement(ctx, f, initParameterValues);
                // Unknown names are still added, with a null value, so callers must check each
                // entry before use.
                ret.Add(f, funcDef);
            }
            return ret;
        }

        /// <summary>
        /// 动态对象生成getFunctionElement
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private FunctionElement BuildFunctionElement(Context ctx, DynamicObject obj)
        {
            FunctionElement functionElement = new FunctionElement();
            ////序列化函数编号-主键
            functionElement.Id = Convert.ToInt64(obj["Id"]);

            //函数名称
            functionElement.Name = obj["Number"].ToString();

            //使用类型：0查询函数（公式和选项卡定义使用），1参数函数（函数参数定义使用）
            functionElement.UseType = Convert.ToInt32(obj["UseType"]);

            //函数描述
            functionElement.Descrption = obj["Description"] == null ? "" : obj["Description"].ToString();

            //函数来源类型-数据来源：共函数、单据、自定义SQL、报表、业务实体
            functionElement.FunctionType = Convert.ToInt32(obj["SourceType"]);
            functionElement.DataSourceFormId = obj["DataSource_ID"].ToString();


            #region 函数参数及取值

            #region 取值设置,用于给下拉选项值赋值
            // Missing or non-string values become empty strings here and in the fields below, so
            // these properties never hold null.
            functionElement.SQLFrom = obj["SQLFrom"] as string ?? "";
            functionElement.SQLWhere = obj["SQLWhere"] as string ?? "";

            functionElement.SQLPreConditionVal = obj["PreConditionVal"] as string ?? "";

            functionElement.DataServiceClass = obj["DataServiceClass"] as string ?? "";

            functionElement.IsSysPreset = Convert.ToBoolean(obj["IsSysPreset"]);
            // This counter is used only to make up keys for setting rows that have no data type.
            // It advances only for those rows.
            int index = 0;
            #region 选取字段
            foreach (DynamicObject settingObj in obj["SettingEntry"] as DynamicObjectCollection)
            {
                FunctionFetchProperty property = new FunctionFetchProperty();
                property.FetchType = Convert.ToInt32(settingObj["FetchType"]);
                var dataType = settingObj["ItemDataType"] as DynamicObject;
                // Example: rows with data types A, none, B, none get the keys A, 0, B, 1. A data
                // type whose Number is itself 0 or 1 would then share a key with a generated one.
                property.ItemDataTypeNumber = dataType != null ? dataType["Number"].ToString() : (index++).ToString();
                property.ItemDataTypeName = dataType == null ? string.Empty : dataType["Name"] == null ? "" : dataType["Name"].ToString();
                property.SelectKey = settingObj["SettingFieldKey"] as string ?? "";
                property.SelectSQL = settingObj["SettingFieldName"] as string ?? "";

                // On a duplicate key, the first row in collection order is kept and later ones are
                // dropped.
                if (!functionElement.SQLSelects.ContainsKey(property.ItemDataTypeNumber))
                {
                    functionElement.SQLSelects.Add(property.ItemDataTypeNumber, property);
                }
            }
            #endregion
            #endregion

            #region 参数,用于接收页面传递过来的查询参数
            var paramObjs = obj["ParameterEntry"] as DynamicObjectCollection;
            // Sorting by Seq makes parameters be processed and inserted into Params in sequence
            // order. That order decides which parameter wins a ParamKey clash below.
            paramObjs.Sort(s => { return s["Seq"]; }, null);
            FunctionParamProperty param;
            DynamicObject paramObject;
            string selectType;
            foreach (DynamicObject paramObj in paramObjs)
            {
                param = new FunctionParamProperty();
                paramObject = paramObj["ParameterId"] as DynamicObject;
                //参数必须
                if (paramObject == null)
                {
                    // Entries without a linked parameter definition are skipped entirely and never
                    // reach Params.
                    continue;
                }

                param.ParamEntry = paramObj;//参数对应的明细数据
                param.ParamKey = Convert.ToString(paramObj["ParamKey"]);//参数KEY,用于查询parameters中bom[#FilterString] = 'PRDORG_ID = #PRDORG_ID'语句
                param.Seq = Convert.ToInt32(paramObj["Seq"]);
                param.ParamDesc = Convert.ToString(paramObj["ParamDesc"]);
                param.Parameter.Id = Convert.ToInt32(paramObject["Id"]);
                param.Parameter.Type = Convert.ToInt32(paramObject["ParameterType"]);
                param.Parameter.Number = paramObject["Number"] as string ?? "";
                param.Name = paramObject["Name"] == null ? string.Empty : paramObject["Name"].ToString();
                // When the entry's default is null, empty or whitespace, DefValue keeps whatever
                // value FunctionParamProperty starts with.
                if (!paramObj["DefValue"].IsNullOrEmptyOrWhiteSpace())
                {
                    param.DefValue = paramObj["DefValue"].ToString();
                }
                //赋值定义参数对象中的参数值对象集合
                this.InitParameterValues(ctx, functionElement, param, paramObject);

                param.CompareOperator = paramObj["CompareOperator"] as string ?? "";

                selectType = paramObj["SelectType"] as string;
                // SelectType keeps its initial value when the text is blank. Non-numeric text
                // makes Convert.ToInt32 throw.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(selectType))
                {
                    param.SelectType = Convert.ToInt32(selectType);
                }
                param.ParamFieldKey = paramObj["ParamFieldKey"] as string ?? "";
                param.ParamFieldSQL = paramObj["ParamFieldName"] as string ?? "";

                param.Rules = StringUtils.ToJSONObject(paramObj["Rule"] as string ?? "");
                // The flag is inverted, so a parameter marked as required gets AllowNull false. A
                // null IsParamMust converts to false, which makes AllowNull true.
                param.AllowNull = !Convert.ToBoolean(paramObj["IsParamMust"]);

                param.PropertyClass = paramObj["AppreanceClass"] as string ?? "";

                var defValueRule = paramObj["DefValueRule"] as string ?? "";
                // DefValueRule holds a JSON object, and ValueType and Value are each copied only
                // when present. Example: {"ValueType":1,"Value":5} sets ReportPropertyRefType to 1
                // and ReportPropertyRef to 5. A rule with only ValueType leaves ReportPropertyRef
                // untouched.
                if (!string.IsNullOrWhiteSpace(defValueRule))
                {
                    JSONObject defValueJson = StringUtils.ToJSONObject(defValueRule);
                    int type = 0;
                    if (defValueJson.TryGetValue<int>("ValueType", 0, ref type))
                    {
                        param.ReportPropertyRefType = type;
                    }

                    int value = 0;
                    if (defValueJson.TryGetValue<int>("Value", 0, ref value))
                    {
                        param.ReportPropertyRef = value;
                    }
                }

                // When two entries share a ParamKey, the one with the lower Seq is kept.
                // InitParameterValues has already run for the dropped one, possibly including a
                // database query.
                if (!functionElement.Params.ContainsKey(param.ParamKey))
                {
                    functionElement.Params.Add(param.ParamKey, param);
                }
            }
            #endregion
            #endregion

            return functionElement;
        }

        /// <summary>
        /// Copies the parameter definition's lookup metadata onto param.Parameter, then fills
        /// EnumItems for the parameter types that offer a fixed list of choices. The def argument
        /// is not read here.
        /// </summary>
        private void InitParameterValues(Context ctx, FunctionElement def, FunctionParamProperty param, DynamicObject parameter)
        {
            param.Parameter.ObjectKey = Convert.ToString(parameter["ObjectKey"]);
            param.Parameter.TableName = Convert.ToString(parameter["TableName"]);
            param.Parameter.PKFieldName = Convert.ToString(parameter["PkFieldName"]);
            param.Parameter.NumberFieldName = Convert.ToString(parameter["NumberFieldName"]);
            param.Parameter.ControlParameterId = Convert.ToInt32(parameter["ControlParameterId_ID"]);
            // EnumItems starts as an empty list, so it is never null, even after the early return
            // or for types that have no list.
            param.Parameter.EnumItems = new List<EnumItem>();
            if (string.IsNullOrWhiteSpace(param.Parameter.ObjectKey))
            {
                // Without an ObjectKey there is nothing to look up, so the parameter ends with an
                // empty list whatever its type.
                return;
            }
            switch (param.Parameter.Type)
            {
                // Type 8 and any type not listed keep the empty list.
                case 8://指标
                    break;
                case 2://关联资料
                    param.Parameter.EnumItems = this.InitParameterValue4AssistantData(ctx, param.Parameter.ObjectKey);
                    break;
                case 7://核算体系
                    param.Parameter.EnumItems = this.InitParameterValue4ItemClassType(ctx, param.Parameter.ObjectKey);
                    break;
                case 9://枚举项
                    param.Parameter.EnumItems = this.InitParameterValue4Combo(ctx, param.Parameter.ObjectKey);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 关联资料
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="objectKey">关联资料的单据类型编码</param>
        /// <returns></returns>
        private List<EnumItem> InitParameterValue4AssistantData(Context ctx, string objectKey)
        {
            List<EnumItem> ret = new List<EnumItem>();
            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return ret;
            }
            // The left join keeps entries that lack text in the user's language; their caption is
            // then empty.
            var selectSql = @" SELECT b.FDataValue,a.FEntryId,a.FSeq,a.FNumber 
            FROM T_BAS_AssistantDataEntry a
            LEFT JOIN T_BAS_AssistantDataEntry_L b 
            ON a.FEntryId=b.FEntryId and b.FLocaleId=@flocaleid 
            WHERE a.FID=@FID
            ORDER BY a.FSEQ";
            List<SqlParam> sqlParams = new List<SqlParam>()
                    {
                        new SqlParam("@flocaleid",KDDbType.Int32,ctx.UserLocale.LCID),
                        new SqlParam("@FID",KDDbType.String,objectKey)
                    };
            // Column order is caption, entry id, sequence, number. EnumId takes the entry id and
            // Value takes the number, and rows arrive ordered by FSEQ.
            using (var reader = DBUtils.ExecuteReader(ctx, selectSql, sqlParams))
            {
                EnumItem enumItem;
                while (reader.Read())
                {
                    enumItem = new EnumItem();
                    // Caption is the only column read with a null check, because the left join can
                    // leave it null.
                    enumItem.Caption = new LocaleValue(reader.IsDBNull(0) ? "" : reader.GetString(0));
                    enumItem.EnumId = reader.GetString(1);
                    enumItem.Seq = reader.GetInt32(2);
                    enumItem.Value = reader.GetString(3);
                    ret.Add(enumItem);
                }
            }

            return ret;
        }

        /// <summary>
        /// 核算体系
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="objectKey">核算体系数据表名</param>
        /// <returns></returns>
        private List<EnumItem> InitParameterValue4ItemClassType(Context ctx, string objectKey)
        {
            List<EnumItem> ret = new List<EnumItem>();
            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return ret;
            }
            // objectKey is formatted into the SQL as a table name instead of being passed as a
            // parameter. Only letters, digits, underscore, #, dot and square brackets are
            // accepted. A key with any other character, such as a space, returns an empty list
            // without querying.
            if (!Regex.IsMatch(objectKey, @"^[A-Za-z0-9_#.\[\]]+$"))
            {
                return ret;
            }
            // Lists each distinct FFORMID in that table that has a name in the user's locale. Ids
            // without such a name are dropped by the inner join.
            var selectSql = string.Format(@"SELECT a.FId,a.FName 
                    FROM T_Meta_ObjectType_L a
                    INNER JOIN (SELECT DISTINCT FFORMID FROM {0}) b
                    ON a.FID=b.FFORMID
                    WHERE FLocaleId=@flocaleid", objectKey);
            List<SqlParam> sqlParams = new List<SqlParam>()
                    {
                        new SqlParam("@flocaleid",KDDbType.Int32,ctx.UserLocale.LCID)
                    };

            int count = 0;
            EnumItem enumItem;
            using (var reader = DBUtils.ExecuteReader(ctx, selectSql, sqlParams))
            {
                while (reader.Read())
                {
                    enumItem = new EnumItem();
                    enumItem.Caption = new LocaleValue(reader.GetString(1));
                    enumItem.EnumId = reader.GetString(0);
                    // The query has no ORDER BY, so Seq is just the read position: 0, 1, 2 and so
                    // on.
                    enumItem.Seq = count++;
                    // EnumId and Value both hold the FId.
                    enumItem.Value = reader.GetString(0);
                    ret.Add(enumItem);
                }
            }
            return ret;
        }

        /// <summary>
        /// 枚举项
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="objectKey">枚举类型编码</param>
        /// <returns></returns>
        private List<EnumItem> InitParameterValue4Combo(Context ctx, string objectKey)
        {
            List<EnumItem> ret = new List<EnumItem>();
            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return ret;
            }
            // The inner join drops enum items that have no caption in the user's locale. There is
            // no ORDER BY, so list order follows the reader while Seq comes from fseq.
            var selectSql = @"SELECT a.fvalue,b.fcaption,a.fseq 
FROM t_meta_formenumitem a 
INNER JOIN t_meta_formenumitem_l b
ON a.fenumid=b.fenumid and b.flocaleid=@flocaleid
WHERE a.fid=@FID";
            List<SqlParam> sqlParams = new List<SqlParam>()
                    {
                        new SqlParam("@flocaleid",KDDbType.Int32,ctx.UserLocale.LCID),
                        new SqlParam("@FID",KDDbType.String,objectKey)
                    };
            EnumItem enumItem;
            using (var reader = DBUtils.ExecuteReader(ctx, selectSql, sqlParams))
            {
                while (reader.Read())
                {
                    enumItem = new EnumItem();
                    enumItem.Caption = new LocaleValue(reader.GetString(1));
                    enumItem.EnumId = reader.GetString(0);
                    enumItem.Seq = reader.GetInt32(2);
                    // EnumId and Value both hold fvalue, so the stored value also serves as the
                    // item's id.
                    enumItem.Value = reader.GetString(0);
                    ret.Add(enumItem);
                }
            }

            return ret;
        }
    }
}
