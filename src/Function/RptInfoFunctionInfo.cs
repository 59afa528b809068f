/*
 * Implements RptInfo(item), which returns one descriptive attribute of the report being calculated
 * as text. The attribute can be the name, currency, cycle, year, a period, the organisation, a
 * date, the creator, the consolidation scope, the profit center, the account book or the flex
 * items. The report, its ReportProperty and the Context are read from the current thread's named
 * slots "EKDReport", "ReportProperty" and "Context", so they must be stored there before
 * evaluation. Each item is recognised either by its localized name or by a short code, and the
 * first matching branch wins. Values in the property's AcctParameter take precedence, with the
 * report's own fields as fallback.
 */
using System;
using Kingdee.BOS.Contracts.Report.FunctionService;
using System.Threading;
using System.Security;
using Kingdee.BOS.Core.Algorithm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Util;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Workflow.Pro;
using Kingdee.BOS.Core.Metadata.EntityElement;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 窗体相关信息
    /// </summary>
    [Serializable]
    [KDFunctionAttribDes("RptInfo")]
    public class RptInfoFunctionInfo : KDBaseFunctionInfo
    {
        public override string Name
        {
            get { return "RptInfo"; }
        }

        public override int MinArgs
        {
            get { return 1; }  // 增加一个参数类型
        }

        public override int MaxArgs
        {
            get
            {
                return 1;
            }
        }

        private bool _NeedRecalculateWithItem = true;

        /// <summary>
        /// 是否跟行列取值相关(同一个表达式)
        /// </summary>
        public override bool NeedRecalculateWithItem
        {
            get { return _NeedRecalculateWithItem; }
            set { _NeedRecalculateWithItem = value; }
        }

        protected override object EvaluateFunction(object[] args)
        {
            // A single space is returned when the report or property is missing, when no item
            // matches, and for the currency of a sample report.
            string value = " ";
            // Null or empty arguments give "", which matches no branch below.
            string type = (args != null && args.Length > 0 ? args[0].ToString() : "");
            var ctxSlot = Thread.GetNamedDataSlot("Context");
            var ctx = Thread.GetData(ctxSlot) as Context;

            var reportSlot = Thread.GetNamedDataSlot("EKDReport");
            var ekdReport = Thread.GetData(reportSlot) as EKDReport;
            var propertySlot = Thread.GetNamedDataSlot("ReportProperty");
            var reportProperty = Thread.GetData(propertySlot) as ReportProperty;
            if (ekdReport != null && reportProperty != null)
            {
                bool isSample = reportProperty.IsSample;
                FormulaDefaultParams formulaDefaultParams = reportProperty.AcctParameter;
                // The localized name must match exactly, while the code such as "RN" is compared
                // ignoring case.
                if (type == ResManager.LoadKDString("名称", "002407030020650", SubSystemType.BOS) || type.Equals("RN", StringComparison.OrdinalIgnoreCase))
                {
                    value = ekdReport.FName;
                }
                else if (type == ResManager.LoadKDString("币别", "002407030020651", SubSystemType.BOS) || type.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    // Sample reports skip the currency lookup and keep the default value.
                    if (!isSample)
                    {
                        long currencyid = CommonHelper.GetCurrencyId(ctx, formulaDefaultParams.CurrencyNumber);
                        // An id of 0 means the parameter's currency number did not resolve, so the
                        // report's own currency is used.
                        if (currencyid == 0)
                        {
                            currencyid = ekdReport.FCurrencyID;
                        }
                        value = CommonHelper.GetCurrencyName(ctx, currencyid);
                    }
                }
                else if (type == ResManager.LoadKDString("周期", "002407030020652", SubSystemType.BOS) || type.Equals("RC", StringComparison.OrdinalIgnoreCase))
                {
                    value = CommonHelper.GetRptCycleName(ekdReport.FCycleID);
                }
                else if (type == ResManager.LoadKDString("年度", "002407030020653", SubSystemType.BOS) || type.Equals("RY", StringComparison.OrdinalIgnoreCase))
                {
                    // A year of 1900 or earlier counts as unset; for example 0 falls back to the
                    // report year.
                    value = formulaDefaultParams.Year > 1900 ? formulaDefaultParams.Year.ToString() : ekdReport.FYear.ToString();
                }
                else if (type == ResManager.LoadKDString("期间", "002407030020654", SubSystemType.BOS) || type.Equals("RP", StringComparison.OrdinalIgnoreCase))
                {
                    // Any nonzero StartPeriod, including a negative one, is returned unchanged
                    // here; 0 falls back to the report period.
                    value = formulaDefaultParams.StartPeriod != 0 ? formulaDefaultParams.StartPeriod.ToString() : ekdReport.FPeriod.ToString();
                }
                else if (type == ResManager.LoadKDString("开始期间", "002415030039492", SubSystemType.BOS) || type.Equals("SP", StringComparison.OrdinalIgnoreCase))
                {
                    int startPeriod = formulaDefaultParams.StartPeriod;
                    if (startPeriod > 0)
                    {
                        value = startPeriod.ToString();
                    }
                    else if (startPeriod == 0)
                    {
                        value = ekdReport.FPeriod.ToString();
                    }
                    else
                    {
                        // A negative value is an offset from the report period: -1 with period 5
                        // gives "4".
                        value = (startPeriod + ekdReport.FPeriod).ToString();
                    }
                }
                else if (type == ResManager.LoadKDString("结束期间", "002415030039493", SubSystemType.BOS) || type.Equals("EP", StringComparison.OrdinalIgnoreCase))
                {
                    int endPeriod = formulaDefaultParams.EndPeriod;
                    if (endPeriod > 0)
                    {
                        value = endPeriod.ToString();
                    }
                    else if (endPeriod == 0)
                    {
                        value = ekdReport.FPeriod.ToString();
                    }
                    else
                    {
                        // A negative end period is an offset like the start period above: -2 with
                        // report period 6 gives "4".
                        value = (endPeriod + ekdReport.FPeriod).ToString();
                    }
                }
                else if (type == ResManager.LoadKDString("核算组织", "002407030020655", SubSystemType.BOS) || type.Equals("O", StringComparison.OrdinalIgnoreCase))
                {
                    value = CommonHelper.GetRptOrgeName(ctx, ekdReport.FOrgId);
                }
                else if (type == ResManager.LoadKDString("开始日期", "002410000003988", SubSystemType.BOS) || type.Equals("SD", StringComparison.OrdinalIgnoreCase))
                {
                    // A start date with a year of 1900 or earlier counts as unset, and the
                    // report's FDay is used instead; the end date below follows the same rule.
                    value = (formulaDefaultParams.StartDate.Year > 1900) ? formulaDefaultParams.StartDate.ToString("yyyy-MM-dd") : ekdReport.FDay.ToString("yyyy-MM-dd");
                }
                else if (type == ResManager.LoadKDString("结束日期", "002410000003989", SubSystemType.BOS) || type.Equals("ED", StringComparison.OrdinalIgnoreCase))
                {
                    value = (formulaDefaultParams.EndDate.Year > 1900) ? formulaDefaultParams.EndDate.ToString("yyyy-MM-dd") : ekdReport.FDay.ToString("yyyy-MM-dd");
                }
                else if (type == ResManager.LoadKDString("创建人", "002410000003990", SubSystemType.BOS) || type.Equals("CR", StringComparison.OrdinalIgnoreCase))
                {
                    value = CommonHelper.GetCreatorByRptId(ctx, ekdReport.FRptID.ToString());
                }
                else if (type == ResManager.LoadKDString("当前合并范围", "002410000003987", SubSystemType.BOS) || type.Equals("CS", StringComparison.OrdinalIgnoreCase))
                {
                    // The scope comes from the report's own property, not from the ReportProperty
                    // read from the thread slot.
                    value = CommonHelper.GetScopeNameById(ctx, ekdReport.GetReportProperty().CRScopeId);
                }
                else if (type == ResManager.LoadKDString("编制单位名称", "002410000006337", SubSystemType.BOS) || type.Equals("ON", StringComparison.OrdinalIgnoreCase))
                {
                    // Uses the organisation of the current context, not the report's FOrgId, so
                    // ctx must be present for this item.
                    value = ctx.CurrentOrganizationInfo.Name;
                }
                else if (type == ResManager.LoadKDString("当前利润中心", "002410030033752", SubSystemType.BOS) || type.Equals("PC", StringComparison.OrdinalIgnoreCase))
                {//当前利润中心
                    value = CommonHelper.GetProfitCenterNameByID(ctx, ekdReport.FProfitCenterId);
                }
                else if (type == ResManager.LoadKDString("账簿", "002410030033753", SubSystemType.BOS) || type.Equals("AB", StringComparison.OrdinalIgnoreCase))//账簿
                {
                    // An empty book number is filled in first. The parameter's account system and
                    // org are used when both are positive; otherwise the report's are used.
                    if (string.IsNullOrEmpty(formulaDefaultParams.AcctBookNumber))
                    {
                        if (formulaDefaultParams.AcctSystemId > 0 && formulaDefaultParams.OrgId > 0)
                        {
                            formulaDefaultParams.AcctBookNumber = CommonHelper.GetDefaultAcctBookNumber(ctx, formulaDefaultParams.AcctSystemId, formulaDefaultParams.OrgId);
                        }
                        else
                        {
                            formulaDefaultParams.AcctBookNumber = CommonHelper.GetDefaultAcctBookNumber(ctx, ekdReport.FAcctSystemId, ekdReport.FOrgId);
                        }
                    }
                    value = CommonHelper.GetAcctBookNameByNumbers(ctx, formulaDefaultParams.AcctBookNumber);
                }
                else if (type == ResManager.LoadKDString("核算维度", "002415030020782", SubSystemType.BOS) || type.Equals("FI", StringComparison.OrdinalIgnoreCase))
                {//核算维度
                    // The flex item parameters are passed through as they are.
                    value = CommonHelper.GetFlexItemInfo(ctx, formulaDefaultParams.FlexItemParamList);
                }
            }
            return value;
        }
    }
}
