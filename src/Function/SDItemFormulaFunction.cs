/*
 * Reads one stored amount for the SD item formula from item data held either in a MemoryTable or a
 * DataTable. BuildArgsFilter turns the positional arguments into a filter on year, period, data
 * type, item number and dimension. GetAmountField derives the column to read from the first
 * argument. Each GetItemFormulaValue overload reads that column from the match and returns 0 when
 * nothing matches or the value does not parse as a decimal.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.MemoryDB;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{

    /// <summary>当前页签自定义取数
    /// </summary>
    /// <example> SD({"AcctTypeOne"}, ,Sy,04,{ACCP01}科目,{"OA04AD02","OMAAD03"}辅助项,Sm,04,1维度,Y2007,P3,"1018|1019"取数类型-TN即可 )//科目体系是一个-AcctTypeOne。
    ///  1、第一个参数为{}格式的值，其它固定
    /// </example>
    [Serializable]
    [KDFunctionAttribDes("SDItemFormula")]
    public class SDItemFormulaFunction : ItemFormulaFunction
    {
        protected override decimal GetItemFormulaValue(object[] args, MemoryTable itemMemoryData)
        {
            decimal totalAmount = 0;

            string argsFilter = BuildArgsFilter(args);
            string amountField = GetAmountField(args[0].ToString());//项目属性名称
            // The filter is embedded in a SQL-style query whose IFNULL turns a stored null into 0.
            var amountResult = itemMemoryData.ExecuteScalar(string.Format("select IFNULL({0},0) FAmount from {1} where {2}", amountField, itemMemoryData.TableName, argsFilter));
            // A null scalar, or text that TryParse rejects, leaves the result at 0.
            if (amountResult != null)
            {
                decimal.TryParse(amountResult.ToString(), out totalAmount);
            }
            return totalAmount;
        }

        protected override decimal GetItemFormulaValue(object[] args, DataTable dtItemData)
        {
            decimal totalAmount = 0;

            string argsFilter = BuildArgsFilter(args);
            DataRow[] result = dtItemData.Select(argsFilter);
            // Only the first matching row is read; any further matches are ignored.
            if (result.Count() > 0)
            {
                string amountField = GetAmountField(args[0].ToString());//项目需要取数的字段
                object amountResult = result[0][amountField];
                decimal.TryParse(amountResult.ToString(), out totalAmount);
            }
            return totalAmount;
        }
        /// <summary>
        /// 获取需要取数value的字段
        /// </summary>
        /// <returns></returns>
        private static string GetAmountField(string strFieldName)
        {
            // strFieldName 的取值可能取Single 每行汇总调整  Single和Summary 对于值是一样的所以可以不用区分
            string amountField = string.Empty;
            // Quotes are stripped and "Amount" appended, with "Single" removed first:
            // "\"XSingle\"" gives XAmount and "\"Y\"" gives YAmount.
            if (strFieldName.Contains("Single"))
            {
                amountField = string.Format("{0}Amount", strFieldName.Replace("Single", "").Replace("\"", ""));
            }
            else
            {
                amountField = string.Format("{0}Amount", strFieldName.Replace("\"", ""));
            }
            return amountField;
        }

        protected override string BuildArgsFilter(object[] args)
        {
            StringBuilder sb = new StringBuilder();
            // Year and period are written unquoted exactly as given, so they must already be
            // numbers; text values have double quotes removed and single quotes doubled so they
            // stay inside their literals.
            sb.AppendFormat(" Year = {0} And Period = {1} ", args[1], args[2]);
            // For date report items the data-type number comes from args[0], the same argument
            // that names the amount column; otherwise it comes from args[3].
            sb.AppendFormat(" And ItemDataTypeNumber = '{0}'", (IsDateRptItem ? args[0].ToString().Replace("\"", "") : args[3].ToString().Replace("\"", "")).Replace("'", "''"));
            sb.AppendFormat(" And ItemNumber='{0}'", Convert.ToString(args[4]).Replace("'", "''"));
            // args[4] is matched against ItemNumber and args[5] against RptDimension.
            sb.AppendFormat(" AND RptDimension='{0}'", Convert.ToString(args[5]).Replace("'", "''"));// 维度
            return sb.ToString();
        }

        private void InitArgs(object[] args)
        {
            var yearSlot = System.Threading.Thread.GetNamedDataSlot("Year");
            int currentYear = Convert.ToInt32(System.Threading.Thread.GetData(yearSlot));
            var periodSlot = System.Threading.Thread.GetNamedDataSlot("Period");
            int currentPeriod = Convert.ToInt32(System.Threading.Thread.GetData(periodSlot));

            int year = Convert.ToInt32(args[1]);
            int period = Convert.ToInt32(args[2]);

            if (year == 0)
            {
                year = currentYear;
            }
            else if (year < 0)
            {
                year = year + currentYear;
            }

            if (period == 0)
            {
                period = currentPeriod;
            }
            else if (period < 0)
            {
                period = period + currentPeriod;
            }
            args[1] = year.ToString();
            args[2] = period.ToString();
        }
    }
}
