/*
 * Formats one of the report's dates as text for RPTDATE. The first argument is a date format, and
 * the optional second picks the report date (D), the accounting start date (S) or the end date
 * (E). Without a ReportProperty the result is an empty string.
 */
using System;
using System.Globalization;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// RPTDATE 取报表参数日期；如：RPTDATE("yyyy年MM月dd日")、RPTDATE("yyyyMMd")等
    /// </summary>
    public class RptDateFunctionService : KDSFunctionService
    {
        /// <summary>根据函数服务，转化成函数对应的值
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">运行时上下文</param>
        /// <param name="args">函数中的参数列表</param>
        /// </summary>
        public override object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            string cellValue = "";
            string dateFormat = args[0].ToString().Trim();
            if (ReportProperty != null)
            {
                if (string.IsNullOrWhiteSpace(dateFormat))
                {
                    dateFormat = "yyyy-MM-dd";
                }
                else
                {
                    // Y and D are lowered and m raised, so "YYYY-mm-DD" becomes "yyyy-MM-dd";
                    // minutes cannot be requested, because every m turns into a month.
                    dateFormat = dateFormat.Replace("Y", "y");
                    dateFormat = dateFormat.Replace("D", "d");
                    dateFormat = dateFormat.Replace("m", "M");
                }

                try
                {
                    string dateType = "D";//D-报表日期，S-开始日期，E-结束日期
                    if (args.Length == 2) { dateType = args[1].ToString(); }//D-报表日期，S-开始日期，E-结束日期

                    DateTime date = DateTime.MinValue;
                    // The match is case-sensitive; any value other than D, S or E leaves
                    // DateTime.MinValue, which formats as year 0001.
                    switch (dateType)
                    {
                        case "D":
                            date = ReportProperty.ReportDate;
                            break;
                        case "S":
                            date = ReportProperty.AcctParameter.StartDate;
                            break;
                        case "E":
                            date = ReportProperty.AcctParameter.EndDate;
                            break;
                    }
                    // Invariant culture keeps month and day names independent of the server
                    // language; a format or property access that throws lands in the catch and
                    // yields #VALUE!.
                    cellValue = date.ToString(dateFormat, DateTimeFormatInfo.InvariantInfo);
                }
                catch (Exception)
                {
                    cellValue = "#VALUE!";
                }
            }
            return cellValue;
        }
    }
}
