/*
 * Evaluates the ItemFormula report function. It first resolves relative year and period arguments
 * against values held in the calling thread's named data slots. It then builds one filter string
 * from the arguments and looks up a single FAmount, either in an in-memory table by SQL or in a
 * DataTable by Select. When ItemMemoryData is set it is used ahead of ItemSourceData. The same
 * filter also answers whether any matching row is flagged for automatic fetching, and the
 * consolidated subclass changes only the filter.
 */
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using System;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.MemoryDB;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.Util;
using System.Threading;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 项目取数函数
    /// </summary>
    [Serializable]
    [KDFunctionAttribDes("ItemFormula")]
    public class ItemFormulaFunction : KDItemFormulaFunction
    {
        /// <summary>
        /// 是数据报送
        /// </summary>
        public override bool IsDateRptItem { get; set; }

        /// <summary>
        /// 指标公式源表，用于公式计算中的项目取数
        /// </summary>
        public override DataTable ItemSourceData { get; set; }

        /// <summary>
        /// 内存表
        /// </summary>
        public override MemoryTable ItemMemoryData { get; set; }


        public override string Name { get { return "ItemFormula"; } }

        /// <summary>
        /// The data-type argument moves from index 3 to index 4 when IsDateRptItem is true, so one
        /// more argument is required; BuildArgsFilter reads the matching index.
        /// </summary>
        public override int MinArgs { get { return IsDateRptItem ? 5 : 4; } }

        public override int MaxArgs { get { return 7; } }

        protected override object EvaluateFunction(object[] args)
        {
            decimal itemValue = 0;

            // Returns 0 without touching args only when there is no usable DataTable (null or zero
            // rows) and no memory table; an empty DataTable alongside a memory table still goes
            // down the memory path.
            if (ItemSourceData == null || ItemSourceData.Rows.Count <= 0)
            {
                if (this.ItemMemoryData == null)
                {
                    return itemValue;
                }
            }

            Object obj = null;
            // InitArgs rewrites args[1] and args[2] in place before the filter is built, so
            // afterwards the caller's array holds the resolved year and period as strings.
            InitArgs(args);

            // The memory table takes priority; the DataTable is searched only when ItemMemoryData
            // is null, which by the check above means ItemSourceData has rows.
            if (this.ItemMemoryData != null)
            {
                obj = GetItemFormulaValue(args, this.ItemMemoryData);
            }
            else
            {
                obj = GetItemFormulaValue(args, ItemSourceData);

            }

            itemValue = decimal.Parse(obj.ToString());
            return itemValue;
        }

        /// <summary>
        /// 用于自动取值数据过滤自动取数的项目，减少内存数量
        /// </summary>
        /// <returns></returns>
        public override bool IsAutoGetDataHasItemData(object[] args)
        {
            // Only the DataTable is searched, so a function fed solely by ItemMemoryData reports
            // false here.
            if (ItemSourceData == null)
                return false;

            InitArgs(args);
            // Adds AutoGetData = '1' to the normal lookup filter, so the result is true when at
            // least one row with the same item, year, period and data type is flagged.
            string filter = $"{BuildArgsFilter(args)} And AutoGetData = '1' ";
            var rows = ItemSourceData.Select(filter);
            return rows.Count() > 0;
        }



        protected virtual decimal GetItemFormulaValue(object[] args, DataTable dtItemData)
        {
            decimal itemValue = 0;
            string filter = BuildArgsFilter(args);
            // Select may return several rows and only the first one's FAmount is used; a DBNull or
            // unparseable amount leaves itemValue at 0 because TryParse sets it to 0 on failure.
            var rows = dtItemData.Select(filter);
            if (rows.Count() > 0)
            {
                Object obj = rows[0]["FAmount"];
                decimal.TryParse(obj.ToString(), out itemValue);
            }
            return itemValue;
        }

        protected virtual decimal GetItemFormulaValue(object[] args, MemoryTable itemMemoryData)
        {
            decimal itemValue = 0;
            string whereFilter = BuildArgsFilter(args);
            // The filter string is reused as a SQL WHERE clause against the table's own name; no
            // matching row gives null and so 0, and IFNULL turns a null FAmount in a matching row
            // into 0.
            var acctValue = itemMemoryData.ExecuteScalar($"select IFNULL(FAmount,0) FAmount from {itemMemoryData.TableName} where {whereFilter}");

            if (acctValue != null)
            {
                decimal.TryParse(acctValue.ToString(), out itemValue);

            }
            return itemValue;
        }

        protected virtual void InitArgs(object[] args)
        {

            // Current year and period come from thread-local named data slots, so they must be set
            // on the executing thread; an empty slot converts to 0.
            var yearSlot = Thread.GetNamedDataSlot("Year");
            int iYear = Convert.ToInt32(Thread.GetData(yearSlot));

            var periodSlot = Thread.GetNamedDataSlot("Period");
            int iPeriod = Convert.ToInt32(Thread.GetData(periodSlot));

            int year = Convert.ToInt32(args[1]);
            int preiod = Convert.ToInt32(args[2]);
            // 0 means the current year and a negative value is an offset from it, so with current
            // year Y, -1 gives Y-1; positive values are taken as absolute.
            if (year == 0)
            {
                year = iYear;
            }
            else if (year < 0)
            {
                year = year + iYear;
            }

            // Same rule for the period: with current period 6, argument 0 gives 6 and -2 gives 4;
            // the offset does not roll into the previous year, so -6 gives 0 and -7 gives -1.
            if (preiod == 0)
            {
                preiod = iPeriod;
            }
            else if (preiod < 0)
            {
                preiod = preiod + iPeriod;
            }

            // Stored back as strings; BuildArgsFilter converts them with Convert.ToInt32 again.
            args[1] = year.ToString();
            args[2] = preiod.ToString();

        }

        /// <summary>
        /// 构造过滤表达式
        /// </summary>
        /// <returns></returns>
        protected virtual string BuildArgsFilter(object[] args)
        {
            StringBuilder strBuilder = new StringBuilder();
            // The item number is HTML-decoded, has double quotes removed and single quotes
            // doubled, the escape understood by both DataTable.Select and SQL; A'B becomes A''B
            // inside the quotes.
            strBuilder.AppendFormat("ItemNumber = '{0}' And Year = {1} ", CharCheckUtil.HtmlDecode(args[0].ToString()).Replace("\"", "").Replace("'", "''"), Convert.ToInt32(args[1]));
            strBuilder.AppendFormat(" And Period = {0} ", Convert.ToInt32(args[2]));
            // Takes the data-type code from args[4] for data-report items and from args[3]
            // otherwise, with the same quote handling.
            strBuilder.AppendFormat(" And ItemDataTypeNumber = '{0}'", (this.IsDateRptItem ? args[4].ToString().Replace("\"", "") : args[3].ToString().Replace("\"", "")).Replace("'", "''"));
            // Limits matches to rows with no report dimension, stored either as empty or as a
            // single space.
            strBuilder.Append(" AND (RptDimension='' OR RptDimension=' ')");
            return strBuilder.ToString();
        }
    }

    /// <summary>
    /// 项目取数函数-合并报表
    /// </summary>
    public class ConsolidatedItemFormulaFunction : ItemFormulaFunction
    {
        /// <summary>
        /// Same filter as the base version without the RptDimension condition, so in consolidated
        /// reports rows carrying any report dimension also match.
        /// </summary>
        protected override string BuildArgsFilter(object[] args)
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendFormat("ItemNumber = '{0}' And Year = {1} ", CharCheckUtil.HtmlDecode(args[0].ToString()).Replace("\"", "").Replace("'", "''"), Convert.ToInt32(args[1]));
            strBuilder.AppendFormat(" And Period = {0} ", Convert.ToInt32(args[2]));
            strBuilder.AppendFormat(" And ItemDataTypeNumber = '{0}'", (this.IsDateRptItem ? args[4].ToString().Replace("\"", "") : args[3].ToString().Replace("\"", "")).Replace("'", "''"));
            return strBuilder.ToString();
        }
    }
}
