// Stand-in for the platform form services (view, query and metadata; Kingdee.BOS.App.Core and
// Kingdee.BOS.Core.*) over the same SQLite database: FormMap.xml maps each form id the files load
// to its table, key and the property name of each column.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>
    /// A field to select: a field key, "Ref.FNumber" for a field of a referenced form, or "X AS Y".
    /// </summary>
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return (keys ?? string.Empty).Split(',').Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => new SelectorItemInfo(p.Trim())).ToList();
        }

        public static List<SelectorItemInfo> CreateItems(params string[] keys)
        {
            return keys.SelectMany(p => CreateItems(p)).ToList();
        }
    }

    /// <summary>
    /// A filter on the head entity of a form, written with field keys.
    /// </summary>
    public class OQLFilter
    {
        public string FilterString { get; private set; }

        public static OQLFilter CreateHeadEntityFilter(string filter)
        {
            return new OQLFilter { FilterString = filter };
        }
    }

    public enum EnumPkFieldType
    {
        Int = 0, Long = 1, String = 2
    }

    public class FormMetadata
    {
        public FormMetadata(BusinessInfo businessInfo)
        {
            BusinessInfo = businessInfo;
        }

        public BusinessInfo BusinessInfo { get; private set; }
    }

    public class BusinessInfo
    {
        private readonly Form _form;

        public BusinessInfo(Form form)
        {
            _form = form;
        }

        public Form GetForm()
        {
            return _form;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string PkFieldName { get; set; }

        public EnumPkFieldType PkFieldType { get; set; }

        public string NumberFieldKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public QueryBuilderParemeter()
        {
            SelectItems = new List<SelectorItemInfo>();
        }

        public string FormId { get; set; }

        public List<SelectorItemInfo> SelectItems { get; set; }

        public string FilterClauseWihtKey { get; set; }

        public string OrderByClauseWihtKey { get; set; }
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// Business objects of a form, their properties named as the form map names them.
    /// </summary>
    public class ViewService : IViewService
    {
        /// <summary>
        /// The head rows that pass the filter (written with field keys), ordered by key. Null
        /// selectors load every field and the entries; otherwise only the selected head fields
        /// and the key ("Id") are loaded. A reference gives the nested object of the referenced
        /// form (its head fields) and "&lt;Prop&gt;_Id" with the raw id.
        /// </summary>
        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            FormEntity form = FormMap.Get(formId);
            List<FormField> fields = form.Fields;
            if (selectors != null)
            {
                fields = new List<FormField> { form.Pk };
                foreach (SelectorItemInfo selector in selectors)
                {
                    FormField field = form.Field(selector.Key.Split('.')[0], false);
                    if (field == null)
                    {
                        throw new KDException("", string.Format("Form {0} has no field {1}.", form.Id, selector.Key));
                    }
                    if (field.Entity == form && !fields.Contains(field))
                    {
                        fields.Add(field);
                    }
                }
            }

            FormSql sql = new FormSql(ctx, form);
            List<string> columns = fields.Select(p => sql.ColumnOf(p, "t0")).ToList();
            string where = sql.Translate(filter == null ? null : filter.FilterString);
            ReferenceCache references = new ReferenceCache(ctx);
            List<DynamicObject> objects = new List<DynamicObject>();
            foreach (object[] row in sql.Read(ctx, columns, where, "t0." + form.Pk.Column, true))
            {
                objects.Add(FormValues.ToObject(ctx, fields, row, 0, references));
            }
            if (selectors == null)
            {
                LoadEntries(ctx, form, objects, references);
            }
            return objects.ToArray();
        }

        public DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            return Load(ctx, formId, selectors, filter);
        }

        /// <summary>
        /// Fills each parent object's entry collections (and theirs, for nested entries).
        /// </summary>
        private static void LoadEntries(Context ctx, FormEntity parent, List<DynamicObject> parents, ReferenceCache references)
        {
            if (parents.Count == 0)
            {
                return;
            }
            Dictionary<string, DynamicObject> byId = new Dictionary<string, DynamicObject>();
            foreach (DynamicObject obj in parents)
            {
                byId[FormValues.KeyText(obj[parent.Pk.Property])] = obj;
            }
            foreach (FormEntity entry in parent.Entries)
            {
                foreach (DynamicObject obj in parents)
                {
                    obj[entry.Id] = new DynamicObjectCollection();
                }

                FormSql sql = new FormSql(ctx, entry);
                List<string> columns = new List<string> { "t0." + entry.ParentColumn, "t0." + entry.Pk.Column };
                columns.AddRange(entry.Fields.Select(p => sql.ColumnOf(p, "t0")));
                List<string> names = new List<string>();
                foreach (DynamicObject obj in parents)
                {
                    names.Add(sql.AddParameter(parent.Pk.Type, obj[parent.Pk.Property]));
                }
                string where = string.Format("t0.{0} IN ({1})", entry.ParentColumn, string.Join(",", names));
                string orderBy = string.Format("t0.{0},t0.{1}", entry.ParentColumn, entry.Pk.Column);

                List<DynamicObject> rows = new List<DynamicObject>();
                List<FormField> fields = new List<FormField> { entry.Pk };
                fields.AddRange(entry.Fields);
                foreach (object[] row in sql.Read(ctx, columns, where, orderBy, false))
                {
                    DynamicObject obj = FormValues.ToObject(ctx, fields, row, 1, references);
                    DynamicObject owner = byId[FormValues.KeyText(FormValues.ToValue(ctx, parent.Pk.Type, row[0], true))];
                    ((DynamicObjectCollection)owner[entry.Id]).Add(obj);
                    rows.Add(obj);
                }
                LoadEntries(ctx, entry, rows, references);
            }
        }
    }

    /// <summary>
    /// The metadata of a form: its key field, key type and number field.
    /// </summary>
    public class MetaDataService
    {
        public object Load(Context ctx, string formId, bool loadReferences)
        {
            FormEntity form = FormMap.Get(formId);
            Form head = new Form
            {
                PkFieldName = form.Pk.Key,
                PkFieldType = form.Pk.Type == "string" ? EnumPkFieldType.String : form.Pk.Type == "int" ? EnumPkFieldType.Int : EnumPkFieldType.Long,
                NumberFieldKey = form.NumberKey
            };
            return new FormMetadata(new BusinessInfo(head));
        }
    }

    /// <summary>
    /// A field of a form or entry, as FormMap.xml gives it.
    /// </summary>
    internal class FormField
    {
        public string Key { get; set; }

        public string Property { get; set; }

        public string Column { get; set; }

        /// <summary>
        /// string, long, int, decimal, bool, date or locale.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The referenced form id for a reference field ("" when that form is not mapped), else null.
        /// </summary>
        public string RefFormId { get; set; }

        public FormEntity Entity { get; set; }

        public FormEntity RefForm
        {
            get { return string.IsNullOrEmpty(RefFormId) ? null : FormMap.Get(RefFormId); }
        }

        public bool InLocaleTable
        {
            get { return Type == "locale" && Entity.LocaleTable != null; }
        }
    }

    /// <summary>
    /// A form head or one of its entries: its table, key and fields.
    /// </summary>
    internal class FormEntity
    {
        public FormEntity()
        {
            Fields = new List<FormField>();
            Entries = new List<FormEntity>();
        }

        /// <summary>
        /// The form id, or the property name of an entry collection.
        /// </summary>
        public string Id { get; set; }

        public string Table { get; set; }

        public string LocaleTable { get; set; }

        public FormField Pk { get; set; }

        public string NumberKey { get; set; }

        public string ParentColumn { get; set; }

        public FormEntity Parent { get; set; }

        public List<FormField> Fields { get; private set; }

        public List<FormEntity> Entries { get; private set; }

        /// <summary>
        /// A field of this entity or its entries by field key (any case), or also by property
        /// name; null when there is none.
        /// </summary>
        public FormField Field(string name, bool byProperty)
        {
            foreach (FormField field in Fields)
            {
                if (string.Equals(field.Key, name, StringComparison.OrdinalIgnoreCase)
                    || (byProperty && string.Equals(field.Property, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return field;
                }
            }
            foreach (FormEntity entry in Entries)
            {
                FormField field = entry.Field(name, byProperty);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The forms of FormMap.xml, by form id (any case).
    /// </summary>
    internal static class FormMap
    {
        private static readonly Dictionary<string, FormEntity> _forms = Read();

        public static FormEntity Get(string formId)
        {
            FormEntity form;
            if (formId == null || !_forms.TryGetValue(formId, out form))
            {
                throw new KDException("", string.Format("Form {0} is not in the form map.", formId));
            }
            return form;
        }

        private static Dictionary<string, FormEntity> Read()
        {
            Dictionary<string, FormEntity> forms = new Dictionary<string, FormEntity>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = typeof(FormMap).Assembly.GetManifestResourceStream("FormMap.xml"))
            {
                foreach (XElement element in XDocument.Load(stream).Root.Elements("form"))
                {
                    FormEntity form = ReadEntity(element, null);
                    forms.Add(form.Id, form);
                }
            }
            return forms;
        }

        private static FormEntity ReadEntity(XElement element, FormEntity parent)
        {
            FormEntity entity = new FormEntity
            {
                Id = (string)element.Attribute("id") ?? (string)element.Attribute("key"),
                Table = (string)element.Attribute("table"),
                LocaleTable = (string)element.Attribute("localeTable"),
                NumberKey = (string)element.Attribute("number"),
                ParentColumn = (string)element.Attribute("parent"),
                Parent = parent
            };
            foreach (XElement field in element.Elements("field"))
            {
                string refFormId = (string)field.Attribute("ref");
                entity.Fields.Add(new FormField
                {
                    Key = (string)field.Attribute("key"),
                    Property = (string)field.Attribute("prop"),
                    Column = (string)field.Attribute("column"),
                    Type = (string)field.Attribute("type") ?? (refFormId == null ? "string" : "long"),
                    RefFormId = refFormId,
                    Entity = entity
                });
            }
            if (parent == null)
            {
                entity.Pk = entity.Fields.First(p => p.Key == (string)element.Attribute("pk"));
            }
            else
            {
                entity.Pk = new FormField { Property = "Id", Column = (string)element.Attribute("pk"), Type = (string)element.Attribute("pkType") ?? "long", Entity = entity };
            }
            foreach (XElement entry in element.Elements("entry"))
            {
                entity.Entries.Add(ReadEntity(entry, entity));
            }
            return entity;
        }
    }

    /// <summary>
    /// One SELECT over a form head (or an entry) as t0: the entries, locale tables and referenced
    /// forms it needs are LEFT JOINed on first use.
    /// </summary>
    internal class FormSql
    {
        private static readonly Regex Token = new Regex(@"'(?:[^']|'')*'|[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?");

        private readonly FormEntity _root;
        private readonly Dictionary<object, string> _aliases = new Dictionary<object, string>();
        private readonly List<string> _joins = new List<string>();
        private readonly List<SqlParam> _parameters = new List<SqlParam>();
        private readonly int _localeId;

        public FormSql(Context ctx, FormEntity root)
        {
            _root = root;
            _localeId = ctx.UserLocale.LCID;
            _aliases[root] = "t0";
        }

        /// <summary>
        /// The expression of a field key ("FNumber", or "FRef.FNumber" for a field of the
        /// referenced form, whose part after the dot may also be a property name); null when the
        /// form has no such field.
        /// </summary>
        public FormField Resolve(string key, out string expression)
        {
            expression = null;
            string[] parts = key.Split('.');
            FormField field = _root.Field(parts[0], false);
            if (field == null || parts.Length > 2)
            {
                return null;
            }
            string alias = AliasOf(field.Entity);
            if (parts.Length == 1)
            {
                expression = ColumnOf(field, alias);
                return field;
            }
            FormEntity refForm = field.RefForm;
            FormField sub = refForm == null ? null : refForm.Fields.FirstOrDefault(p => string.Equals(p.Key, parts[1], StringComparison.OrdinalIgnoreCase))
                ?? refForm.Fields.FirstOrDefault(p => string.Equals(p.Property, parts[1], StringComparison.OrdinalIgnoreCase));
            if (sub == null)
            {
                return null;
            }
            string refAlias = Join("R." + alias + "." + field.Column, refForm.Table, "{0}." + refForm.Pk.Column + "=" + alias + "." + field.Column);
            expression = ColumnOf(sub, refAlias);
            return sub;
        }

        /// <summary>
        /// Filter or order text with each field key replaced by its column; quoted text and other
        /// words are kept.
        /// </summary>
        public string Translate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            return Token.Replace(text, m =>
            {
                string expression;
                return m.Value[0] != '\'' && Resolve(m.Value, out expression) != null ? expression : m.Value;
            });
        }

        /// <summary>
        /// The alias of the head or an entry of the root, joining the entry (and its parents).
        /// </summary>
        public string AliasOf(FormEntity entity)
        {
            if (entity == _root)
            {
                return "t0";
            }
            string parent = AliasOf(entity.Parent);
            return Join(entity, entity.Table, "{0}." + entity.ParentColumn + "=" + parent + "." + entity.Parent.Pk.Column);
        }

        /// <summary>
        /// The column of a field on the row of the alias, in the locale table when it lives there.
        /// </summary>
        public string ColumnOf(FormField field, string alias)
        {
            if (!field.InLocaleTable)
            {
                return alias + "." + field.Column;
            }
            if (_parameters.All(p => p.Name != "@lcid"))
            {
                _parameters.Add(new SqlParam("@lcid", KDDbType.Int32, _localeId));
            }
            string pk = field.Entity.Pk.Column;
            string locale = Join("L." + alias, field.Entity.LocaleTable, "{0}." + pk + "=" + alias + "." + pk + " AND {0}.FLOCALEID=@lcid");
            return locale + "." + field.Column;
        }

        /// <summary>
        /// Adds a parameter for a value of the given field type and returns its name.
        /// </summary>
        public string AddParameter(string type, object value)
        {
            string name = "@p" + _parameters.Count;
            _parameters.Add(new SqlParam(name, type == "string" ? KDDbType.String : KDDbType.Int64, value));
            return name;
        }

        /// <summary>
        /// Runs the SELECT and returns its rows.
        /// </summary>
        public List<object[]> Read(Context ctx, List<string> columns, string where, string orderBy, bool distinct)
        {
            StringBuilder sql = new StringBuilder("SELECT ");
            sql.Append(distinct ? "DISTINCT " : "").Append(string.Join(",", columns));
            sql.Append(" FROM ").Append(_root.Table).Append(" t0");
            foreach (string join in _joins)
            {
                sql.Append(' ').Append(join);
            }
            if (where != null)
            {
                sql.Append(" WHERE ").Append(where);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                sql.Append(" ORDER BY ").Append(orderBy);
            }

            List<object[]> rows = new List<object[]>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql.ToString(), _parameters))
            {
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values);
                }
            }
            return rows;
        }

        private string Join(object key, string table, string on)
        {
            string alias;
            if (!_aliases.TryGetValue(key, out alias))
            {
                alias = "t" + _aliases.Count;
                _aliases[key] = alias;
                _joins.Add(string.Format("LEFT JOIN {0} {1} ON {2}", table, alias, string.Format(on, alias)));
            }
            return alias;
        }
    }

    /// <summary>
    /// The head objects of referenced forms, loaded once per id within one load.
    /// </summary>
    internal class ReferenceCache
    {
        private readonly Context _ctx;
        private readonly Dictionary<string, DynamicObject> _objects = new Dictionary<string, DynamicObject>();

        public ReferenceCache(Context ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// The object of the form with the id, without nested references or entries; null when
        /// there is no such row.
        /// </summary>
        public DynamicObject Get(FormEntity form, object id)
        {
            string key = form.Id + "|" + FormValues.KeyText(id);
            DynamicObject obj;
            if (!_objects.TryGetValue(key, out obj))
            {
                FormSql sql = new FormSql(_ctx, form);
                List<string> columns = form.Fields.Select(p => sql.ColumnOf(p, "t0")).ToList();
                string where = "t0." + form.Pk.Column + "=" + sql.AddParameter(form.Pk.Type, id);
                obj = sql.Read(_ctx, columns, where, null, false).Select(row => FormValues.ToObject(_ctx, form.Fields, row, 0, null)).FirstOrDefault();
                _objects[key] = obj;
            }
            return obj;
        }
    }

    /// <summary>
    /// Database values as the form map types them.
    /// </summary>
    internal static class FormValues
    {
        /// <summary>
        /// An object with the fields' properties from row[offset...]. References get their nested
        /// object from the cache, or only the raw id when the cache is null.
        /// </summary>
        public static DynamicObject ToObject(Context ctx, List<FormField> fields, object[] row, int offset, ReferenceCache references)
        {
            DynamicObject obj = new DynamicObject();
            for (int i = 0; i < fields.Count; i++)
            {
                FormField field = fields[i];
                object value = ToValue(ctx, field.Type, row[offset + i], true);
                if (field.RefFormId == null)
                {
                    obj[field.Property] = value;
                    continue;
                }
                obj[field.Property + "_Id"] = value;
                FormEntity refForm = field.RefForm;
                obj[field.Property] = refForm == null || references == null || value == null ? null : references.Get(refForm, value);
            }
            return obj;
        }

        /// <summary>
        /// A value of the type: null (view) or DBNull (table) for NULL, and a LocaleValue for a
        /// locale field on a view object.
        /// </summary>
        public static object ToValue(Context ctx, string type, object raw, bool view)
        {
            if (raw == null || raw is DBNull)
            {
                return view ? null : (object)DBNull.Value;
            }
            switch (type)
            {
                case "long":
                    return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                case "int":
                    return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                case "decimal":
                    return Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                case "bool":
                    string text = raw as string;
                    return text == null ? Convert.ToBoolean(raw, CultureInfo.InvariantCulture) : text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "date":
                    return Convert.ToDateTime(raw, CultureInfo.InvariantCulture);
                case "locale":
                    string name = Convert.ToString(raw, CultureInfo.InvariantCulture);
                    return view ? new LocaleValue(name, ctx.UserLocale.LCID) : (object)name;
                default:
                    return Convert.ToString(raw, CultureInfo.InvariantCulture);
            }
        }

        public static Type ClrType(string type)
        {
            switch (type)
            {
                case "long":
                    return typeof(long);
                case "int":
                    return typeof(int);
                case "decimal":
                    return typeof(decimal);
                case "bool":
                    return typeof(bool);
                case "date":
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }

        public static string KeyText(object id)
        {
            return Convert.ToString(id, CultureInfo.InvariantCulture);
        }
    }
}

namespace Kingdee.BOS.App.Core.Query
{
    /// <summary>
    /// Rows of a form, with columns named by select key or alias.
    /// </summary>
    public class QueryService
    {
        public DataTable GetDataTable(Context ctx, QueryBuilderParemeter parameter)
        {
            List<string> names;
            List<FormField> fields;
            List<object[]> rows = Query(ctx, parameter, out names, out fields);
            DataTable table = new DataTable(parameter.FormId);
            for (int i = 0; i < names.Count; i++)
            {
                table.Columns.Add(names[i], FormValues.ClrType(fields[i].Type));
            }
            foreach (object[] row in rows)
            {
                table.Rows.Add(row.Select((p, i) => FormValues.ToValue(ctx, fields[i].Type, p, false)).ToArray());
            }
            return table;
        }

        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, object transaction = null)
        {
            List<string> names;
            List<FormField> fields;
            DynamicObjectCollection result = new DynamicObjectCollection();
            foreach (object[] row in Query(ctx, parameter, out names, out fields))
            {
                DynamicObject obj = new DynamicObject();
                for (int i = 0; i < names.Count; i++)
                {
                    obj[names[i]] = FormValues.ToValue(ctx, fields[i].Type, row[i], false);
                }
                result.Add(obj);
            }
            return result;
        }

        /// <summary>
        /// Runs the query: one column per select item ("Key", "Ref.Key" or "Key AS Name"), the
        /// filter and order written with field keys. Entries whose fields are named are joined,
        /// giving one row per entry row.
        /// </summary>
        private static List<object[]> Query(Context ctx, QueryBuilderParemeter parameter, out List<string> names, out List<FormField> fields)
        {
            FormEntity form = FormMap.Get(parameter.FormId);
            FormSql sql = new FormSql(ctx, form);
            names = new List<string>();
            fields = new List<FormField>();
            List<string> columns = new List<string>();
            foreach (SelectorItemInfo item in parameter.SelectItems)
            {
                string key = item.Key;
                string name = key;
                Match alias = Regex.Match(key, @"^(.+?)\s+as\s+(\S+)$", RegexOptions.IgnoreCase);
                if (alias.Success)
                {
                    key = alias.Groups[1].Value.Trim();
                    name = alias.Groups[2].Value;
                }
                string expression;
                FormField field = sql.Resolve(key, out expression);
                if (field == null)
                {
                    throw new KDException("", string.Format("Form {0} has no field {1}.", form.Id, key));
                }
                names.Add(name);
                fields.Add(field);
                columns.Add(expression);
            }
            string where = sql.Translate(parameter.FilterClauseWihtKey);
            string orderBy = sql.Translate(parameter.OrderByClauseWihtKey);
            return sql.Read(ctx, columns, where, orderBy, false);
        }
    }
}
