/*
 * Defines the abstract base for custom function plug-ins and two serializable argument classes
 * based on FunctionArg. A plug-in must supply MinArgs, MaxArgs and GetFunctionValue.
 * GetFunctionData, SetDefaultValue and Validate are virtual: by default they return an empty
 * DataTable or do nothing. Context, KDSContext, FunctionElement and ReportProperty are plain
 * settable properties for the host to fill before it calls the plug-in. HSFunctionArg keeps its
 * values in auto-properties. KDSFunctionArg keeps the accounting system, organisation, policy and
 * profit-centre numbers in backing fields, and KDSItemFunctionArg extends it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{

    #region 工具函数基础类

    /// <summary>
    /// 用户自定义函数扩展插件接口
    /// </summary>
    public abstract class AbstractCustomServicePlugIn : IFunctionDataService
    {
        /// <summary>
        /// 要求最小参数个数
        /// </summary>
        public abstract int MinArgs
        {
            // The base class only declares these limits; it never checks argument counts against
            // them itself.
            get;
        }

        /// <summary>
        /// 要求最大参数个数
        /// </summary>
        public abstract int MaxArgs
        {
            // A subclass may return the same value as MinArgs to require an exact number of
            // arguments.
            get;
        }

        /// <summary>
        /// 获取函数值，场景：单次取数，单次计算
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public abstract object GetFunctionValue(Context ctx, KDSContext kdsContext, params string[] args);

        /// <summary>
        /// 上下文
        /// </summary>
        public Context Context
        {
            // Filled in by the host; the base class never reads this property, so GetFunctionValue
            // gets its context through its own parameter.
            get;
            set;
        }

        /// <summary>
        /// 当前运行时上下文
        /// </summary>
        public KDSContext KDSContext
        {
            get;
            set;
        }

        /// <summary>
        /// 当前函数实体，包含函数属性
        /// </summary>
        public FunctionElement FunctionElement
        {
            get;
            set;
        }

        /// <summary>
        /// 报表属性实体，包含财务报表数据
        /// </summary>
        public ReportProperty ReportProperty
        {
            get;
            set;
        }

        /// <summary>
        /// 获取数据 场景：批量取数，单次计算
        /// </summary>
        /// <param name="ctx">当前用户上下文</param>
        /// <param name="kdsContext">当前运行时上下文</param>
        /// <param name="args">所有函数的参数集合</param>
        /// <returns>返回所有函数取出的数据集</returns>
        public virtual DataTable GetFunctionData(Context ctx, KDSContext kdsContext, List<string[]> args)
        {
            // The default returns a table with no columns and no rows rather than null, so callers
            // can read it without a null check.
            return new DataTable();
        }

        /// <summary>
        /// 设置函数默认值
        /// </summary>
        /// <param name="args"></param>
        public virtual void SetDefaultValue(string[] args)
        {
        }

        /// <summary>
        /// 参数校验
        /// </summary>
        /// <param name="args"></param>
        public virtual void Validate(string[] args)
        {
        }
    }

    #endregion

    #region 取数函数的函数参数类

    /// <summary>
    /// 财务中心专用函数参数类
    /// </summary>
    [Serializable]
    public class HSFunctionArg : FunctionArg
    {
        /// <summary>
        /// Forwards to FunctionArg unchanged, so every property stays null or 0 until it is
        /// assigned.
        /// </summary>
        public HSFunctionArg(Context ctx, object[] args, EKDReport ekdReport)
            : base(ctx, args, ekdReport)
        {
        }

        public HSFunctionArg(Context ctx, object[] args, ReportProperty reportProperty)
            : base(ctx, args, reportProperty)
        {
        }

        /// <summary>
        /// 指定核算体系
        /// </summary>
        public string AcctSystemNumber { get; set; }
        /// <summary>
        /// 指定核算组织
        /// </summary>
        public string OrgNumber { get; set; }
        /// <summary>
        /// 取值会计政策
        /// </summary>
        public string AcctPolicyNumber { get; set; }
        /// <summary>
        /// 物料编码
        /// </summary>
        public string MaterialNumber { get; set; }
        /// <summary>
        /// 年份
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// 开始期间
        /// </summary>
        public int StartPeriod { get; set; }
    }

    /// <summary>
    /// KDS函数参数类
    /// </summary>
    [Serializable]
    public class KDSFunctionArg : FunctionArg
    {
        /// <summary>
        /// Like HSFunctionArg, this only forwards to FunctionArg; KDSItemFunctionArg's constructors
        /// pass through here.
        /// </summary>
        public KDSFunctionArg(Context ctx, object[] args, EKDReport ekdReport)
            : base(ctx, args, ekdReport)
        {
        }

        public KDSFunctionArg(Context ctx, object[] args, ReportProperty reportProperty)
            : base(ctx, args, reportProperty)
        {
        }

        #region 核算维度参数
        /// <summary>
        /// 指定核算体系
        /// </summary>
        private string _acctSysNumber;

        /// <summary>
        /// Stored and returned unchanged; there is no trimming or check against existing systems.
        /// </summary>
        public string AcctSystemNumber
        {
            get
            {
                return _acctSysNumber;
            }
            set
            {
                _acctSysNumber = value;
            }
        }

        /// <summary>
        /// 指定核算组织
        /// </summary>
        private string _orgNumber;

        /// <summary>
        /// The organisation number is plain text and is null until it is set.
        /// </summary>
        public string OrgNumber
        {
            get
            {
                return _orgNumber;
            }
            set
            {
                _orgNumber = value;
            }
        }

        /// <summary>
        /// 取值会计政策
        /// </summary>
        private string _acctPolicyNumber;

        /// <summary>
        /// The accounting policy number is independent of AcctSystemNumber; nothing checks whether
        /// the two fit together.
        /// </summary>
        public string AcctPolicyNumber
        {
            get
            {
                return _acctPolicyNumber;
            }
            set
            {
                _acctPolicyNumber = value;
            }
        }

        #endregion
        #region 管理维度参数
        /// <summary>
        /// 指定利润中心
        /// </summary>
        private string _profitCenterNumber;

        /// <summary>
        /// This is the only management-dimension value here; it is null until it is set and is not
        /// validated.
        /// </summary>
        public string ProfitCenterNumber
        {
            get
            {
                return _profitCenterNumber;
            }
            set
            {
                _profitCenterNumber = value;
            }
        }

        #endregion

    }

    #endregion
}
