/*
 * Reads an item amount for the SF item formula from a MemoryTable or a DataTable, always
 * restricted to the Summary dimension. The last argument decides whether the selected amount
 * column is returned alone (true) or added to the AdjustAmount column (false). For date report
 * items, the data-type and field-name arguments sit one place further right. Any exception raised
 * inside the try blocks is swallowed and returns 0.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.MemoryDB;
using Kingdee.BOS.Util;
using Kingdee.BOS;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{

    /// <summary>会计月度自定义取数
    /// </summary>
    /// <example> SF("AcctTypeOne",Sy,04,{ACCP01}科目,{"OA04AD02","OMAAD03"}辅助项,Sm,04,1维度,Y2007,P3,"1018|1019"取数类型-TN即可 ,true)//科目体系是一个-AcctTypeOne。
    /// </example>
    [Serializable]
    [KDFunctionAttribDes("SFItemFormula")]
    public class SFItemFormulaFunction : ItemFormulaFunction
    {
        protected override decimal GetItemFormulaValue(object[] args, MemoryTable itemMemoryData)
        {
            decimal totalAmount = 0;
            string argsFilter = BuildArgsFilter(args);
            // Convert.ToBoolean accepts "true" or "false" in any case; other text throws here,
            // outside the try, as can the Convert.ToInt32 calls in BuildArgsFilter.
            bool isSummary = Convert.ToBoolean(args.Last());
            // With IsDateRptItem, the field name is args[5] and the data type args[4]; otherwise
            // they are args[4] and args[3].
            string strFieldName = IsDateRptItem ? args[5].ToString() : args[4].ToString();
            string amountField = GetAmountField(strFieldName);//项目需要取数的字段
            try
            {
                if (isSummary)
                {
                    var amountResult = itemMemoryData.ExecuteScalar(string.Format("select IFNULL({0},0) FAmount from {1} where {2}", amountField, itemMemoryData.TableName, argsFilter));
                    // If the query yields null, ToString throws and the catch leaves the result at
                    // 0.
                    decimal.TryParse(amountResult.ToString(), out totalAmount);
                }
                else
                {
                    //先取发生额
                    var amountResult = itemMemoryData.ExecuteScalar(string.Format("select IFNULL({0},0) FAmount from {1} where {2}", amountField, itemMemoryData.TableName, argsFilter));
                    decimal AmountPresent = new decimal(0);
                    decimal.TryParse(amountResult.ToString(), out AmountPresent);
                    //调整数金额
                    var adjustAmountResult = itemMemoryData.ExecuteScalar(string.Format("select IFNULL({0},0) FAmount from {1} where {2}", "AdjustAmount", itemMemoryData.TableName, argsFilter));
                    decimal AdjustAmountPresent = new decimal(0);
                    decimal.TryParse(adjustAmountResult.ToString(), out AdjustAmountPresent);
                    // Example: 100 in the amount column and -20 in AdjustAmount give 80.
                    totalAmount = AmountPresent + AdjustAmountPresent;
                }
            }
            catch (Exception)
            {
            }

            return totalAmount;
        }

        protected override decimal GetItemFormulaValue(object[] args, DataTable dtItemData)
        {
            decimal totalAmount = 0;

            string argsFilter = BuildArgsFilter(args);
            DataRow[] result = dtItemData.Select(argsFilter);
            bool isSummary = Convert.ToBoolean(args.Last());
            // With no matching row the result is 0 and no column is read; only the first match is
            // used.
            if (result.Count() > 0)
            {
                string strFieldName = IsDateRptItem ? args[5].ToString() : args[4].ToString();
                string amountField = GetAmountField(strFieldName);//项目需要取数的字段
                try
                {
                    if (isSummary)
                    {
                        var amountResult = result[0][amountField];
                        decimal.TryParse(amountResult.ToString(), out totalAmount);
                    }
                    else
                    {
                        var amountResult = result[0][amountField];
                        decimal AmountPresent = new decimal(0);
                        decimal.TryParse(amountResult.ToString(), out AmountPresent);

                        // A DataTable without an AdjustAmount column throws here, and the catch
                        // returns 0.
                        var adjustAmountResult = result[0]["AdjustAmount"];
                        decimal AdjustAmountPresent = new decimal(0);
                        decimal.TryParse(adjustAmountResult.ToString(), out AdjustAmountPresent);

                        totalAmount = AmountPresent + AdjustAmountPresent;
                    }
                }
                catch (Exception)
                {
                }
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
            // Only "Single" is stripped, so the Summary and default branches build the same name:
            // "\"XSingle\"" gives XAmount, while "\"XSummary\"" gives XSummaryAmount.
            if (strFieldName.Contains("Single"))
            {
                amountField = string.Format("{0}Amount", strFieldName.Replace("Single", "").Replace("\"", ""));
            }
            else if (strFieldName.Contains("Summary"))
            {
                amountField = string.Format("{0}Amount", strFieldName.Replace("\"", ""));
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
            string itemNum = CharCheckUtil.HtmlDecode(args[0].ToString()).Replace("\"", "");

            // Year and period go through Convert.ToInt32, so non-integer text throws instead of
            // reaching the filter.
            sb.AppendFormat("ItemNumber = '{0}' And Year = {1} ", itemNum.Replace("'", "''"), Convert.ToInt32(args[1]));
            sb.AppendFormat(" And Period = {0} ", Convert.ToInt32(args[2]));
            sb.AppendFormat(" And ItemDataTypeNumber = '{0}'", (IsDateRptItem ? args[4].ToString().Replace("\"", "") : args[3].ToString().Replace("\"", "")).Replace("'", "''"));
            // Only rows of the Summary dimension are considered, whatever the arguments contain.
            sb.Append(" And RptDimension='Summary'");

            return sb.ToString();
        }
    }
}
