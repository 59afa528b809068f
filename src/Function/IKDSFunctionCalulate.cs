using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 函数计算统一接口
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IKDSFunctionCalulate<T> where T : FunctionArg
    {
        /// <summary>
        /// 将函数参数列表数组转换为约定的函数参数类
        /// </summary>
        T CreateFunctionArg(Context ctx, object[] args, EKDReport ekdReport);

        /// <summary>
        /// 将单个函数参数调整为合并后的参数
        /// </summary>
        void AdjustFunctionArgs(T mergeArgs, T fromArg);

        /// <summary>
        /// 将函数参数与数据字典合并
        /// </summary>
        /// <returns></returns>
        decimal CaculFuncValue(Dictionary<string, List<object>> dic, T funcArg);

        /// <summary>
        /// 将函数参数与数据集合并，用于本地计算的函数
        /// </summary>
        /// <returns></returns>
        decimal CaculFuncValue(DataSet dataset, T funcArg);
    }
}
