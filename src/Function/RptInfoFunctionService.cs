/*
 * Returns one piece of report header information for RPTINFO, chosen by the first argument. Each
 * branch accepts either the localized name loaded by resource key, which must match exactly and
 * with case, or a short code compared ignoring case. The value comes from ReportProperty, its
 * accounting parameters, the context, or a CommonHelper lookup. The result stays a single space
 * when ReportProperty is null or the code is unknown. It also stays a space when a sample report
 * asks for currency, year, period or a date.
 */
using System;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Resource;
using Kingdee.BOS;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// RPTINFO 取报表参数信息；如：RPTINFO("RN"),RPTINFO("C")
    /// 
    /// RN-报表名称
    /// C-币别
    /// RC-周期
    /// RY-会计年度
    /// RP-期间
    /// O-核算组织
    /// SD-开始日期
    /// ED-结束日期
    /// CR-创建人
    /// CS-范围(当前合并范围)
    /// PC-利润中心
    /// AB-账簿
    /// FI-核算维度
    /// ON-编制单位名称
    /// </summary>
    public class RptInfoFunctionService : KDSFunctionService
    {
        /// <summary>根据函数服务，转化成函数对应的值
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">运行时上下文</param>
        /// <param name="args">函数中的参数列表</param>
        /// </summary>
        public override object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            string cellValue = " ";//默认空格

            // Null or empty args give an empty infoType, which matches no branch and leaves the
            // single space.
            string infoType = args != null && args.Length > 0 ? args[0].ToString() : ""; //信息类型

            if (ReportProperty != null)
            {
                bool isSample = ReportProperty.IsSample;

                //报表取数参数
                FormulaDefaultParams formulaDefaultParams = ReportProperty.AcctParameter;

                // Codes are compared with Equals, not by prefix, so "C", "CR" and "CS" never
                // overlap, while "rn" still matches RN.
                if (infoType == ResManager.LoadKDString("名称", "002407030020650", SubSystemType.FIN)
                    || infoType.Equals("RN", StringComparison.OrdinalIgnoreCase)
                    ) //名称
                {
                    cellValue = ReportProperty.Name;
                }
                else if (infoType == ResManager.LoadKDString("币别", "002407030020651", SubSystemType.FIN)
                    || infoType.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    // Sample reports skip the currency lookup and keep the blank.
                    if (!isSample)
                    {
                        long currencyId = CommonHelper.GetCurrencyId(ctx, formulaDefaultParams.CurrencyNumber);
                        // A currency id of 0 resolved from the parameter's currency number falls
                        // back to ReportProperty.CurrencyId before the name lookup.
                        if (currencyId == 0)
                        {
                            currencyId = ReportProperty.CurrencyId;
                        }
                        cellValue = CommonHelper.GetCurrencyName(ctx, currencyId);
                    }
                }
                else if (infoType == ResManager.LoadKDString("周期", "002407030020652", SubSystemType.FIN)
                    || infoType.Equals("RC", StringComparison.OrdinalIgnoreCase)
                    ) //周期
                {
                    // Cycle is cast to KDSEnums.enuCycle so CommonHelper can return its display
                    // name.
                    cellValue = CommonHelper.GetRptCycleName((KDSEnums.enuCycle)ReportProperty.Cycle);
                }
                else if (infoType == ResManager.LoadKDString("年度", "002407030020653", SubSystemType.FIN)
                    || infoType.Equals("RY", StringComparison.OrdinalIgnoreCase)
                    ) //年度
                {
                    if (!isSample)
                    {
                        // A parameter year of 1900 or less, such as an unset 0, falls back to
                        // ReportProperty.Year.
                        cellValue = formulaDefaultParams.Year <= 1900 ? ReportProperty.Year.ToString() : formulaDefaultParams.Year.ToString();
                    }
                }
                else if (infoType == ResManager.LoadKDString("期间", "002407030020654", SubSystemType.FIN)
                    || infoType.Equals("RP", StringComparison.OrdinalIgnoreCase)
                    ) //期间
                {
                    if (!isSample)
                    {
                        // A StartPeriod of 0 falls back to ReportProperty.Period; any non-zero
                        // value, even a negative one, is used as is.
                        cellValue = formulaDefaultParams.StartPeriod != 0 ? formulaDefaultParams.StartPeriod.ToString() : ReportProperty.Period.ToString();
                    }
                }
                else if (infoType == ResManager.LoadKDString("核算组织", "002407030020655", SubSystemType.FIN)
                    || infoType.Equals("O", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    // The organization comes from the report's OrgId, whereas ON further down uses
                    // the context's current organization.
                    cellValue = CommonHelper.GetRptOrgeName(ctx, ReportProperty.OrgId);
                }
                else if (infoType == ResManager.LoadKDString("开始日期", "002410000003988", SubSystemType.FIN)
                    || infoType.Equals("SD", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    if (!isSample)
                    {
                        // A parameter start date in year 1900 or earlier, such as
                        // DateTime.MinValue, is replaced by the report date, and both are
                        // formatted yyyy-MM-dd.
                        cellValue = formulaDefaultParams.StartDate.Year > 1900 ? formulaDefaultParams.StartDate.ToString("yyyy-MM-dd") : ReportProperty.ReportDate.ToString("yyyy-MM-dd");
                    }
                }
                else if (infoType == ResManager.LoadKDString("结束日期", "002410000003989", SubSystemType.FIN)
                    || infoType.Equals("ED", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    if (!isSample)
                    {
                        // An end date in year 1900 or earlier also falls back to ReportDate, the
                        // same date SD falls back to.
                        cellValue = formulaDefaultParams.EndDate.Year > 1900 ? formulaDefaultParams.EndDate.ToString("yyyy-MM-dd") : ReportProperty.ReportDate.ToString("yyyy-MM-dd");
                    }
                }
                else if (infoType == ResManager.LoadKDString("创建人", "002410000003990", SubSystemType.FIN)
                    || infoType.Equals("CR", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    // The numeric report id is turned into a string by concatenation before the
                    // creator lookup.
                    cellValue = CommonHelper.GetCreatorByRptId(ctx, "" + ReportProperty.Id);
                }
                else if (infoType == ResManager.LoadKDString("当前合并范围", "002410000003987", SubSystemType.FIN)
                    || infoType.Equals("CS", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    cellValue = CommonHelper.GetScopeNameById(ctx, ReportProperty.CRScopeId);
                }
                else if (infoType == ResManager.LoadKDString("编制单位名称", "002410000006337", SubSystemType.FIN)
                    || infoType.Equals("ON", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    cellValue = ctx.CurrentOrganizationInfo.Name;
                }
                else if (infoType == ResManager.LoadKDString("当前利润中心", "002410030033752", SubSystemType.FIN) || infoType.Equals("PC", StringComparison.OrdinalIgnoreCase))
                {
                    cellValue = CommonHelper.GetProfitCenterNameByID(ctx, ReportProperty.ProfitCenterId);
                }
                else if (infoType == ResManager.LoadKDString("账簿", "002410030033753", SubSystemType.FIN) || infoType.Equals("AB", StringComparison.OrdinalIgnoreCase))
                {
                    // The book name is looked up by the number held in the formula parameters, not
                    // by anything in ReportProperty.
                    cellValue = CommonHelper.GetAcctBookNameByNumber(ctx, formulaDefaultParams.AcctBookNumber);
                }
                else if (infoType == ResManager.LoadKDString("核算维度", "002415030020782", SubSystemType.FIN) || infoType.Equals("FI", StringComparison.OrdinalIgnoreCase))
                {
                    cellValue = CommonHelper.GetFlexItemInfo(ctx, formulaDefaultParams.FlexItemParamList);
                }
            }

            return cellValue;
        }
    }
}
