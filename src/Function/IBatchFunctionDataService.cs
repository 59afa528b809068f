using Kingdee.BOS.Orm.DataEntity;
using System.Data;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 函数数据获取服务接口
    /// 批量服务
    /// </summary>
    public interface IBatchFunctionDataService
    {
        /// <summary>
        /// 获取制定的函数数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="arg"></param>
        /// <returns>该方法不会进行二次过滤</returns>
        DataSet GetBatchFunctionValue(Context ctx, KDSContext kdsContext, object arg);
    }
}
