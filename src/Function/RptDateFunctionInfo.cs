/*
 * Implements the formula function RptDate(format[, type]), which formats a date taken from the
 * ReportProperty stored in the current thread's "ReportProperty" slot. When no such property is
 * stored it returns an empty string, and when reading or formatting the date throws it returns
 * "#VALUE!".
 */
using System;
using Kingdee.BOS.Contracts.Report.FunctionService;
using System.Threading;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 窗体日期函数
    /// </summary>
    [Serializable]
    [KDFunctionAttribDes("RptDate")]
    public class RptDateFunctionInfo : KDBaseFunctionInfo
    {
        public override string Name
        {
            get { return "RptDate"; }
        }

        public override int MinArgs
        {
            get { return 1; }  // 增加一个参数类型
        }

        public override int MaxArgs
        {
            get
            {
                return 2;
            }
        }

        protected override object EvaluateFunction(object[] args)
        {
            string value = "";
            // This is read before the try block, so the first argument must be non-null; MinArgs
            // of 1 guarantees at least one argument.
            string formatStr = args[0].ToString().Trim();

            var slot = Thread.GetNamedDataSlot("ReportProperty");
            ReportProperty reportProperty = Thread.GetData(slot) as ReportProperty;
            if (reportProperty != null)
            {
                if (string.IsNullOrWhiteSpace(formatStr))
                {
                    formatStr = "yyyy-MM-dd";
                }
                else
                {
                    // Normalises upper-case tokens, so "YYYY-mm-DD" becomes "yyyy-MM-dd"; because
                    // every lowercase m becomes M, a format cannot ask for minutes.
                    formatStr = formatStr.Replace('Y', 'y');
                    formatStr = formatStr.Replace('D', 'd');

                    //避免为月份设置了分钟
                    formatStr = formatStr.Replace('m', 'M');
                }

                try
                {
                    string type = "D";
                    // The second argument selects the date: "D" is the report date, "S" the
                    // parameter start date and "E" the end date. The match is case-sensitive.
                    if (args.Length == 2)
                    {
                        type = args[1].ToString();
                    }

                    DateTime dateTime = DateTime.MinValue;

                    switch (type)
                    {
                        case "D":
                            dateTime = reportProperty.ReportDate;
                            break;
                        case "S":
                            dateTime = reportProperty.AcctParameter.StartDate;
                            break;
                        case "E":
                            dateTime = reportProperty.AcctParameter.EndDate;
                            break;
                        // An unrecognised type leaves DateTime.MinValue, so "yyyy-MM-dd" yields
                        // "0001-01-01" rather than an error.
                        default:
                            break;
                    }
                    // Invariant culture keeps month and day names independent of the thread's
                    // culture.
                    value = dateTime.ToString(formatStr, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                catch (Exception)
                {
                    value = "#VALUE!";
                }
            }

            return value;
        }

        /// <summary>
        /// Defaults to true and can be changed through the property below.
        /// </summary>
        private bool _NeedRecalculateWithItem = true;

        /// <summary>
        /// 是否跟行列取值相关(同一个表达式)
        /// </summary>
        public override bool NeedRecalculateWithItem
        { 
            get { return this._NeedRecalculateWithItem; }
            set { this._NeedRecalculateWithItem = value; }
        }
    }
}
