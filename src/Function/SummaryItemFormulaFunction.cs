/*
 * Overrides BuildArgsFilter to select item rows by item number (HTML-decoded, quotes stripped),
 * integer year and period, and data type. The data type is taken from args[4] for date report
 * items and from args[3] otherwise. Only the Summary dimension is included.
 */
using System;
using System.Text;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 通过项目配置的函数取数
    /// </summary>
    public class SummaryItemFormulaFunction : ItemFormulaFunction
    {

        /// <summary>
        /// 组织出用于删选数据的字符串条件
        /// </summary>
        protected override string BuildArgsFilter(object[] args)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ItemNumber = '{0}' And Year = {1} ", CharCheckUtil.HtmlDecode(args[0].ToString()).Replace("\"","").Replace("'", "''"), Convert.ToInt32(args[1]));
            sb.AppendFormat(" And Period = {0} ", Convert.ToInt32(args[2]));
            sb.AppendFormat(" And ItemDataTypeNumber = '{0}'", (IsDateRptItem? args[4].ToString().Replace("\"", ""): args[3].ToString().Replace("\"", "")).Replace("'", "''"));
            sb.Append(" AND RptDimension='Summary'");
            return sb.ToString();
        }
    }
}
