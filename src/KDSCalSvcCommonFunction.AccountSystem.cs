/*
 * Loads the mapping between account systems and organisations (account system id, main org id and
 * sub org id from Org_AccountSystem). The result is cached in the remoting CallContext under
 * "Org_AccountSystem", so repeated calls within the same call context reuse one query result.
 */
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.Metadata.EntityElement;
using System.Collections.Generic;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.GL.ServiceArgs;
using Kingdee.BOS.Contracts.GL.Vocher;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts.GL;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.Core.Enums;
using System.Web.Compilation;


namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// KDSCalculateService通用方法类
    /// </summary>
    public partial class KDSCalSvcCommonFunction
    {
        #region 私有静态字段

        private static string FlexNumber_IsWLR = "FlexNumber_IsWLR";

        /// <summary>
        /// This dictionary is static, so every caller of the class shares one instance.
        /// </summary>
        private static Dictionary<string, string> dctCylceLocalIdName = new Dictionary<string, string>();

        #endregion 私有静态字段

        #region 方法

        /// <summary>
        /// 获取当前账簿和存储组织的会计政策
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="prox">过账程序集代理</param>
        /// <returns></returns>
        private static DynamicObjectCollection GetAccountSystem(Context ctx, QueryService prox)
        {
            // When a collection is already cached, it is returned as is and ctx and prox are not
            // used.
            var lstAccountSystem = System.Runtime.Remoting.Messaging.CallContext.GetData("Org_AccountSystem") as DynamicObjectCollection;
            if (lstAccountSystem == null)
            {
                QueryBuilderParemeter sqlParam = new QueryBuilderParemeter();
                sqlParam.FormId = "Org_AccountSystem";
                List<SelectorItemInfo> selects = new List<SelectorItemInfo>();
                selects.Add(new SelectorItemInfo("FAcctSystemID"));
                selects.Add(new SelectorItemInfo("FMainOrgID"));
                selects.Add(new SelectorItemInfo("FSubOrgID"));
                sqlParam.SelectItems = selects;
                // 获取会计政策对象集合
                lstAccountSystem = prox.GetDynamicObjectCollection(ctx, sqlParam, null);
                // The result is stored for later calls; if the query returns null, nothing is
                // effectively cached and the next call queries again.
                System.Runtime.Remoting.Messaging.CallContext.SetData("Org_AccountSystem", lstAccountSystem);
            }
            return lstAccountSystem;
        }
        #endregion 方法
    }
}
