using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Orm.DataEntity;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 函数数据集类
    /// </summary>
    public interface IFunctionDataService
    {
        /// <summary>
        /// 以函数作为参数,获取函数数据集
        /// </summary>
        FunctionElement FunctionElement { get; set; }

        /// <summary>
        /// 报表属性
        /// </summary>
        ReportProperty ReportProperty { get; set; }

        /// <summary>
        /// 获取单值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="args"></param>
        /// <returns>当函数名称与NamedDynamicData中的某一个命名数据集相同时,函数的第一个参数指定要使用的动态数据集</returns>
        object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args);

        /// <summary>
        /// 获取多值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="args"></param>
        /// <returns>当函数名称与NamedDynamicData中的某一个命名数据集相同时,函数的第一个参数指定要使用的动态数据集</returns>
        DataTable GetFunctionData(Context ctx, KDSContext kdsContext, List<string[]> args);
    }
}
