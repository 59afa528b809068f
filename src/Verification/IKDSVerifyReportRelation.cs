using Kingdee.BOS.KDSReportEntity.Verify;

namespace Kingdee.BOS.App.KDSCaculateService.Verification
{
    /// <summary>
    /// 勾稽关系检查
    /// </summary>
    public interface IKDSVerifyReportRelation
    {
        /// <summary>
        /// 报表的勾稽关系检查
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        IRptVerifyResult Verify(Context ctx);
    }
}
