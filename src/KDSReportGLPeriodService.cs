/*
 * Holds a context and report and lazily resolves the GL period that formulas for that report use,
 * asking CommonHelper only on first access.
 */
using Kingdee.BOS.App.KDSCaculateService.Recalculate;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.GL.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using Kingdee.BOS.App.KDSCaculateService.Function;
using System.ComponentModel.Design;
using Kingdee.BOS.KDSReportEntity.OuterFunc.RunFunction;
using Kingdee.BOS.KDSReportCommon.BusinessClass;
using Kingdee.BOS.Core.Metadata;
using System.Security;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.App.KDSCaculateService.Verification;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// 取数公式期间查询服务
    /// </summary>
    [Serializable]
    public class KDSReportGLPeriodService
    {
        private Context _ctx = null;
        private EKDReport _ekdReport = null;

        /// <summary>
        /// Null until ReportGLPeriod is first read.
        /// </summary>
        private Tuple<int, int> _currGLPeriod = null;

        /// <summary>
        /// 取数公式使用的期间
        /// </summary>
        public Tuple<int, int> ReportGLPeriod
        {
            get 
            {
                // The period is computed once and then reused, so changes to the report after the
                // first read do not update it.
                if (_currGLPeriod == null)
                {
                    _currGLPeriod = CommonHelper.GetReportGLPeriodByCycle(this._ctx, this._ekdReport);
                }
                return _currGLPeriod;
            }
        }

        /// <summary>
        /// 构造函数 
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ekdReport"></param>
        public KDSReportGLPeriodService(Context ctx, EKDReport ekdReport)
        {
            // The context and report are fixed at construction and used only when the period is
            // first resolved.
            this._ctx = ctx;
            this._ekdReport = ekdReport;
        }
    }
}
