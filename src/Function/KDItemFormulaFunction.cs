/*
 * Base for item-formula functions: overridable properties for the source data and data-report
 * mode, a default automatic-fetch check that always answers false, and a lazily created Tag
 * dictionary for attaching arbitrary values to the function object.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.MemoryDB;
using System.Data;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    [Serializable]
    public class KDItemFormulaFunction : KDBaseFunctionInfo
    {
        /// <summary>
        /// 是数据报送
        /// </summary>
        public virtual bool IsDateRptItem { get; set; }

        /// <summary>
        /// 外部数据源
        /// </summary>
        public virtual DataTable ItemSourceData { get; set; }

        /// <summary>
        /// 内存表
        /// </summary>
        public virtual MemoryTable ItemMemoryData { get; set; }

        /// <summary>
        /// 是否有默认自动取数的项目
        /// </summary>
        /// <returns></returns>
        public virtual bool IsAutoGetDataHasItemData(object[] args)
        {
            // The base type has no data source to search; ItemFormulaFunction overrides this with
            // a real lookup.
            return false;
        }

        private Dictionary<string, object> _tag;
        public Dictionary<string, object> Tag
        {
            get
            {
                // Created on first read, so Tag is never null and its entries last as long as the
                // object.
                if(_tag ==null)
                {
                    _tag = new Dictionary<string, object>();
                }
                return _tag;
            }
        }
    }
}
