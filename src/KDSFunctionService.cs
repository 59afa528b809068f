/*
 * Serves as the base for report function services: subclasses override the three virtual methods
 * and read ReportProperty, so callers set it before calling them. The defaults return 0, an empty
 * DataSet or an empty DataTable.
 */
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS;

namespace Kingdee.BOS.App.KDSCaculateService
{
	/// <summary>通过扩展函数服务，计算扩展函数公式中的函数值
	/// </summary>
	public class KDSFunctionService : Function.IFunctionDataService, Function.IBatchFunctionDataService
	{
        /// <summary>扩展函数设置
        /// </summary>
        public FunctionElement FunctionElement { get; set; }

        /// <summary>报表参数属性
        /// </summary>
        public ReportProperty ReportProperty { get; set; }

        /// <summary>函数服务，转化成具体函数对应的值
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">运行时上下文</param>
        /// <param name="args">函数中的参数列表</param>
        /// </summary>
        public virtual object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            // Services that do not override this method yield 0 as the function value.
            return 0;
        }

        /// <summary>取批量函数数据
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">运行时上下文</param>
        /// <param name="arg">函数中的参数列表</param>
        /// </summary>
        /// <remarks>注意：ret的第一个表为整张表的数据，其它的为自定义的表数据</remarks>
        public virtual DataSet GetBatchFunctionValue(Context ctx, KDSContext kdsContext, object arg)
        {
            // The default batch result has no tables at all, so the first-table convention in the
            // remarks does not apply to it.
            return new DataSet();
        }

        public virtual DataTable GetFunctionData(Context ctx, KDSContext kdsContext, List<string[]> args)
        {
            return new DataTable();
        }
	}
}
