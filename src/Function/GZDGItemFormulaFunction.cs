/*
 * Works out an item's formula value either from a MemoryTable, by running a query on it, or from a
 * DataTable, using Select. Both overloads take the name of the amount column from one argument:
 * args[5] when IsDateRptItem is true, otherwise args[4]. The last argument is read as a boolean.
 * When it is true, only that amount column is returned; when it is false, AdjustAmount is added to
 * it. BuildArgsFilter supplies the condition on item number, year, period and data type for both
 * overloads, and it shifts the data-type argument by one position in the same way.
 */
using System;
using System.Linq;
using System.Text;
using Kingdee.BOS.Util;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Core.KDSql;
using Kingdee.BOS.MemoryDB;
using System.Data;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 管政端公式指标取值
    ///     只需要考虑账套数据
    /// </summary>
    [HotUpdate, Serializable, KDFunctionAttribDes("GZDGItemFormula")]
    public class GZDGItemFormulaFunction : ItemFormulaFunction
    {
        /// <summary>
        /// 获取公式指标的值
        /// </summary>
        /// <param name="args"></param>
        /// <param name="itemMemoryData"></param>
        /// <returns></returns>
        protected override decimal GetItemFormulaValue(object[] args, MemoryTable itemMemoryData)
        {
            decimal decRetValue = 0.0M;
            // Convert.ToBoolean accepts "True" or "False" text in any case. Other text throws
            // here, before the try block is entered.
            bool bAccount = Convert.ToBoolean(args.Last());//是否查询账套
            string itemValue = "";
            //serializeData  发生数 AmountDate
            string strFilterValue = IsDateRptItem ? args[5].ToString() : args[4].ToString();
            // The column name is built from the selector. For example, "\"SingleEnd\"" gives
            // "EndAmount". The Summary branch and the final branch both just strip double quotes,
            // so "SummaryX" gives "SummaryXAmount".
            if (strFilterValue.Contains("Single"))
            {
                itemValue = string.Format("{0}Amount", strFilterValue.Replace("Single", "").Replace("\"", ""));
            }
            else if (strFilterValue.Contains("Summary"))
            {
                itemValue = string.Format("{0}Amount", strFilterValue.Replace("\"", ""));
            }
            else
            {
                itemValue = string.Format("{0}Amount", strFilterValue.Replace("\"", ""));
            }
            string filter = BuildArgsFilter(args);

            // Any exception raised inside this block, including a failed query, is swallowed and
            // the method returns 0.
            try
            {
                if (bAccount)
                {
                    // IFNULL turns a null amount into 0, and the result is aliased back to the
                    // same column name, so the scalar is that column's value.
                    object objSum = itemMemoryData.ExecuteScalar(string.Format("select IFNULL({0},0) {0} from {1} where {2}", itemValue,
                       itemMemoryData.TableName, filter));
                    decimal.TryParse(objSum.ToString(), out decRetValue);
                }
                else
                {
                    // Without the account flag, the amount and AdjustAmount from the first
                    // returned row are added together. For example, 100 and -5 give 95.
                    DataTable dtItemData = itemMemoryData.ExecuteQuery(string.Format("select IFNULL({0},0) {0},IFNULL(AdjustAmount,0) AdjustAmount from {1} where {2}", itemValue,
                       itemMemoryData.TableName, filter));
                    if (dtItemData != null && dtItemData.Rows.Count > 0)
                    {
                        object objValue = dtItemData.Rows[0][itemValue];
                        decimal decTemp = 0.0M;
                        decimal.TryParse(objValue.ToString(), out decTemp);
                        object objValueAdj = dtItemData.Rows[0]["AdjustAmount"];
                        decimal decAdjTemp = 0.0M;
                        decimal.TryParse(objValueAdj.ToString(), out decAdjTemp);
                        decRetValue = decTemp + decAdjTemp;
                    }
                }

            }
            catch (Exception)
            {
            }
            return decRetValue;
        }

        /// <summary>
        /// 获取公式指标的值
        /// </summary>
        /// <param name="args"></param>
        /// <param name="dtItemData"></param>
        /// <returns></returns>
        protected override decimal GetItemFormulaValue(object[] args, DataTable dtItemData)
        {
            decimal decRetValue = 0.0M;
            //过滤数据
            DataRow[] resultRowArray = dtItemData.Select(BuildArgsFilter(args));
            string itemValue = "";
            bool bAccount = Convert.ToBoolean(args.Last());//是否查询账套或调整数
            if (resultRowArray.Count() > 0)
            {
                //serializeData  发生数 AmountDate
                string strFilterValue = IsDateRptItem ? args[5].ToString() : args[4].ToString();
                if (strFilterValue.Contains("Single"))
                {
                    itemValue = string.Format("{0}Amount", strFilterValue.Replace("Single", "").Replace("\"", ""));
                }
                else if (strFilterValue.Contains("Summary"))
                {
                    itemValue = string.Format("{0}Amount", strFilterValue.Replace("\"", ""));
                }
                else
                {
                    itemValue = string.Format("{0}Amount", strFilterValue.Replace("\"", ""));
                }
                if (bAccount)//返回账套取数
                {
                    // If the derived column does not exist, the method returns 0 instead of
                    // letting the indexer throw.
                    if (resultRowArray[0].Table.Columns.Contains(itemValue))
                    {
                        object objValue = resultRowArray[0][itemValue];
                        decimal.TryParse(objValue.ToString(), out decRetValue);
                    }
                }
                else//返回账套+调整数
                {
                    // Both columns must exist; if AdjustAmount is missing, the result is 0 even
                    // when the amount column is present.
                    if (resultRowArray[0].Table.Columns.Contains(itemValue) && resultRowArray[0].Table.Columns.Contains("AdjustAmount"))
                    {
                        object objValue = resultRowArray[0][itemValue];
                        decimal decTemp = 0.0M;
                        decimal.TryParse(objValue.ToString(), out decTemp);
                        object objValueAdj = resultRowArray[0]["AdjustAmount"];
                        decimal decAdjTemp = 0.0M;
                        decimal.TryParse(objValueAdj.ToString(), out decAdjTemp);
                        decRetValue = decTemp + decAdjTemp;
                    }
                }

            }
            return decRetValue;
        }

        /// <summary>
        /// 构建参数过滤条件
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override string BuildArgsFilter(object[] args)
        {
            StringBuilder sbFilter = new StringBuilder();
            //取出双引号
            string itemNumber = CharCheckUtil.HtmlDecode(args[0].ToString()).Replace("\"", "").Replace("'", "''");
            sbFilter.AppendFormat("ItemNumber = '{0}' ", itemNumber);
            // Year and Period are inserted exactly as given, unquoted, so they must already be
            // numeric text.
            sbFilter.AppendFormat(" And Year = {0} And Period = {1} ", args[1], args[2]);
            // The data type comes from args[4] for date items and from args[3] otherwise, and gets
            // the same quote handling as the item number.
            sbFilter.AppendFormat(" And ItemDataTypeNumber = '{0}'", (IsDateRptItem ? args[4].ToString().Replace("\"", "") : args[3].ToString().Replace("\"", "")).Replace("'", "''"));
            return sbFilter.ToString();
        }
    }
}
