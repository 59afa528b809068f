/*
 * Defines the argument objects passed to report functions. FunctionArg collects error messages and
 * offers virtual hooks for validation, array conversion, key building and dimension reset, all of
 * which return empty values or do nothing here. None of the constructors shown read the context,
 * argument array, report or report property they receive. CRFunctionArg adds a scope type with
 * start and end codes, and CRItemFunctionArg adds organization and item code ranges, cycle,
 * currency, data type, year, period range and flags, all plain values set through property
 * setters.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using System.Linq;
using System.Collections;
using System.Collections.Concurrent;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    [Serializable]
    public class FunctionArg
    {
        /// <summary>
        /// 返回函数执行错误提示
        /// 目前只以逗号分隔
        /// </summary>
        public string ErrorMsg
        {
            get
            {
                // No errors gives an empty string rather than a lone '#', so callers can test the
                // result for empty.
                if (ErrorMsgList.Count <= 0)
                {
                    return string.Empty;
                }

                // Messages are joined with a full-width comma and prefixed with '#': errors A and
                // B give "#A，B".
                return $"#{string.Join("，", ErrorMsgList)}";
            }
        }

        /// <summary>
        /// 返回函数执行错误提示
        /// </summary>
        public IList<string> ErrorMsgList { get; } = new List<string>();

        /// <summary>
        /// 是否存在错误
        /// </summary>
        public bool HaveError
        {
            get
            {
                // True as soon as any message is in ErrorMsgList, so this flag and a non-empty
                // ErrorMsg always agree.
                return this.ErrorMsgList.Count() > 0;
            }
        }

        /// <summary>
        /// Both constructors have empty bodies; their parameters only fix the signatures that
        /// subclasses chain to.
        /// </summary>
        public FunctionArg(Context ctx, object[] args, EKDReport ekdReport)
        {
        }

        public FunctionArg(Context ctx, object[] args, ReportProperty reportProperty)
        {
        }
     

        /// <summary>
        /// The default returns an empty string, meaning no validation message.
        /// </summary>
        public virtual string Validate()
        {
            return string.Empty;
        }


        /// <summary>
        /// The default conversion yields a zero-length array rather than null.
        /// </summary>
        public virtual string[] ToArray()
        {
            return new string[] { };
        }

        /// <summary>
        /// 获取唯一的参数组合成的键
        /// </summary>
        /// <returns></returns>
        public virtual string GetUniqueFuncArgKey()
        {
            // The default key is empty, so unless a subclass overrides it every argument object
            // produces the same key.
            return string.Empty;
        }

        /// <summary>
        /// 获取合并口径与外部口径相同的参数组合成的键
        /// </summary>
        /// <returns></returns>
        public virtual string GetCommonFuncArgKey()
        {
            return string.Empty;
        }

        /// <summary>
        /// 对特定的报表函数参数传递报表维度维护的值
        /// </summary>
        public virtual void ResetTFuncArg()
        {
        }
    }

    [Serializable]
    public class CRFunctionArg : FunctionArg
    {
        /// <summary>
        /// Passes its arguments straight to the base constructor and sets nothing itself.
        /// </summary>
        public CRFunctionArg(Context ctx, object[] args, EKDReport ekdReport)
            : base(ctx, args, ekdReport)
        {
        }

        public CRFunctionArg(Context ctx, object[] args, ReportProperty reportProperty)
            : base(ctx, args, reportProperty)
        {
        }

        /// <summary>
        /// The three scope codes stay null until their setters are called.
        /// </summary>
        private string _scopeTypeNumber;
        private string _startScopeNumber;
        private string _endScopeNumber;


        /// <summary>
        /// 范围类别编码
        /// </summary>
        public string ScopeTypeNumber
        {
            get
            {
                return _scopeTypeNumber;
            }
            set
            {
                _scopeTypeNumber = value;
            }
        }

        /// <summary>
        /// 范围类别编码编码-开始编码
        /// </summary>
        public string StartScopeNumber
        {
            get
            {
                return _startScopeNumber;
            }
            set
            {
                _startScopeNumber = value;
            }
        }

        /// <summary>
        /// 范围类别编码编码-结束编码
        /// </summary>
        public string EndScopeNumber
        {
            get
            {
                return _endScopeNumber;
            }
            set
            {
                _endScopeNumber = value;
            }
        }

    }

    /// <summary>
    /// 取项目数据的参数
    /// </summary>
    [Serializable]
    public class CRItemFunctionArg : CRFunctionArg
    {
        /// <summary>
        /// Like its bases, only chains to the parent constructor.
        /// </summary>
        public CRItemFunctionArg(Context ctx, object[] args, EKDReport ekdReport)
            : base(ctx, args, ekdReport)
        {
        }

        public CRItemFunctionArg(Context ctx, object[] args, ReportProperty reportProperty)
            : base(ctx, args, reportProperty)
        {
        }

        /// <summary>
        /// Code-range, cycle, currency and data-type fields start as null strings and the cycle id
        /// as 0.
        /// </summary>
        private string _startOrgNumber;
        private string _endOrgNumber;
        private string _strStartItemNumber;
        private string _strEndItemNumber;
        private int _iCycleId;

        private string _cycleName;

        private string _currUnitNumber;

        private string _currencyNumber;

        private string _rptItemDataTypeNumber;

        /// <summary>
        /// 年份
        /// </summary>
        private int _year;

        /// <summary>
        /// Start and end period default to 0, and nothing here keeps the start at or below the end.
        /// </summary>
        private int _startPeriod;
        private int _endPeriod;

        /// <summary>
        /// Unlike the other string fields, Adjust and AuditReport start as empty strings, so their
        /// getters return empty rather than null until something else is assigned.
        /// </summary>
        private string _adjust = string.Empty;
        private string _auditReport = string.Empty;

        /// <summary>
        /// Defaults to false.
        /// </summary>
        private bool _received;

        /// <summary>
        /// 组织编码
        /// </summary>
        public string OrgNumber { get; set; }

        /// <summary>
        /// 集团机构编码-开始编码
        /// </summary>
        public string StartOrgNumber
        {
            get
            {
                return _startOrgNumber;
            }
            // Setters in this class store the value as given, with no trimming, format or range
            // check.
            set
            {
                _startOrgNumber = value;
            }
        }

        /// <summary>
        /// 集团机构编码-结束编码
        /// </summary>
        public string EndOrgNumber
        {
            get
            {
                return _endOrgNumber;
            }
            set
            {
                _endOrgNumber = value;
            }
        }

        /// <summary>
        /// 财务指标编码-开始编码
        /// </summary>
        public string StartItemNumber
        {
            get
            {
                return _strStartItemNumber;
            }
            set
            {
                _strStartItemNumber = value;
            }
        }

        /// <summary>
        /// 财务指标编码-结束编码
        /// </summary>
        public string EndItemNumber
        {
            get
            {
                return _strEndItemNumber;
            }
            set
            {
                _strEndItemNumber = value;
            }
        }
        /// <summary>
        /// 周期编码
        /// </summary>
        public int CycleId
        {
            // An integer identifier kept independently of CycleName; nothing here keeps the two
            // consistent.
            get
            {
                return _iCycleId;
            }
            set
            {
                _iCycleId = value;
            }
        }

        /// <summary>
        /// 周期名称
        /// </summary>
        public string CycleName
        {
            get
            {
                return _cycleName;
            }
            set
            {
                _cycleName = value;
            }
        }

        /// <summary>
        /// 原币金额是否调整
        /// </summary>
        public string Adjust
        {
            // Held as a string rather than a bool, so callers decide what counts as adjusted.
            get
            {
                return _adjust;
            }
            set
            {
                _adjust = value;
            }
        }


        /// <summary>
        /// 货币
        /// </summary>
        public string CurrUnitNumber
        {
            get
            {
                return _currUnitNumber;
            }
            set
            {
                _currUnitNumber = value;
            }
        }

        /// <summary>
        /// 币种
        /// </summary>
        public string CurrencyNumber
        {
            get
            {
                return _currencyNumber;
            }
            set
            {
                _currencyNumber = value;
            }
        }

        /// <summary>
        /// 指标数据类型
        /// </summary>
        public string ItemDataTypeNumber
        {
            get
            {
                return _rptItemDataTypeNumber;
            }
            set
            {
                _rptItemDataTypeNumber = value;
            }
        }

        /// <summary>
        /// 年份
        /// </summary>
        public int Year
        {
            // Holds whatever year the caller sets; unlike ItemFormulaFunction.InitArgs, nothing
            // here resolves 0 or negative years against the current year.
            get
            {
                return _year;
            }
            set
            {
                _year = value;
            }
        }

        /// <summary>
        /// 开始会计期间
        /// </summary>
        public int StartPeriod
        {
            get
            {
                return _startPeriod;
            }
            set
            {
                _startPeriod = value;
            }
        }

        /// <summary>
        /// 结束会计期间
        /// </summary>
        public int EndPeriod
        {
            get
            {
                return _endPeriod;
            }
            set
            {
                _endPeriod = value;
            }
        }

        /// <summary>
        /// 审计报表-0是未审计，1是已审计
        /// </summary>
        public string AuditReport
        {
            // Any string is accepted; the 0 and 1 meanings are not enforced, and the empty default
            // is neither.
            get
            {
                return _auditReport;
            }
            set
            {
                _auditReport = value;
            }
        }

        /// <summary>
        /// 是否是本位币
        /// </summary>
        public bool Received
        {
            // A plain flag with no link to CurrencyNumber or CurrUnitNumber in this class.
            get
            {
                return _received;
            }
            set
            {
                _received = value;
            }
        }
    }
}
