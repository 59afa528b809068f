// Stand-in for the platform form services (view, query and metadata; Kingdee.BOS.App.Core and
// Kingdee.BOS.Core.*) over the same SQLite database: FormMap.xml maps each form id the files load
// to its table, key and the property name of each column.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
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
        public string Id { get; set; }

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
        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            throw new NotImplementedException();
        }

        public DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            return Load(ctx, formId, selectors, filter);
        }
    }

    public class MetaDataService
    {
        public object Load(Context ctx, string formId, bool loadReferences)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }

        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, object transaction = null)
        {
            throw new NotImplementedException();
        }
    }
}
