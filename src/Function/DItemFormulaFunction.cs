/*
 * Looks up one amount for a five-argument report function in the in-memory item table held in
 * ItemSourceData. EvaluateFunction returns 0 when that table is null or has no rows. Otherwise
 * InitArgs turns the year and period arguments into absolute values using the thread-local "Year"
 * and "Period" slots, and writes them back into args. BuildArgsFilter then turns the arguments
 * into a DataTable.Select expression, and GetItemFormulaValue reads FAmount from the first
 * matching row. IsAutoGetDataHasItemData resolves the arguments and filters the table the same
 * way, but only reports whether any row matches.
 */
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using System;
using System.Linq;
using System.Text;
using System.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.KDSql;
using System.Threading;
using Kingdee.BOS.KDSReportEntity.Utils;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 指标公式取值
    /// </summary>
    [Serializable, KDFunctionAttribDes("DItemFormula")]
    public class DItemFormulaFunction : KDItemFormulaFunction
    {
        /// <summary>
        /// 是否为发生指标
        /// </summary>
        public override bool IsDateRptItem
        {
            get;
            set;
        }

        /// <summary>
        /// 指标取数来源
        /// </summary>
        public override DataTable ItemSourceData
        {
            get;
            set;
        }

        /// <summary>
        /// DItemFormula
        /// </summary>
        public override string Name
        {
            get { return "DItemFormula"; }
        }

        /// <summary>
        /// 要求最小参数个数
        /// </summary>
        public override int MinArgs
        {
            get { return 5; }
        }

        /// <summary>
        /// 要求最大参数个数
        /// </summary>
        public override int MaxArgs
        {
            get { return 5; }
        }

        /// <summary>
        /// 计算函数,子类通过实现此方法实现
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override object EvaluateFunction(object[] args)
        {
            decimal DItemVal = 0M; //初始化
            // The empty-table check comes before InitArgs, so in that case args[1] and args[2] are
            // returned to the caller unchanged.
            if (this.ItemSourceData == null || this.ItemSourceData.Rows.Count <= 0)
            {
                return DItemVal;
            }
            object value = null;
            // InitArgs must run before the filter is built, because BuildArgsFilter reads args[1]
            // and args[2] as the already resolved year and period.
            InitArgs(args);
            value = GetItemFormulaValue(args, this.ItemSourceData);
            DItemVal = decimal.Parse(value.ToString());
            return DItemVal;
        }

        /// <summary>
        /// 判断取数数据源中是否有数据，
        /// 如果有提取，没有，认为可能需要计算
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public override bool IsAutoGetDataHasItemData(object[] args)
        {
            // A null table gives false; an empty table also gives false, because Select then finds
            // no rows.
            if (this.ItemSourceData == null)
                return false;
            InitArgs(args);
            var row = this.ItemSourceData.Select(BuildArgsFilter(args));
            return row.Count() > 0;
        }

        /// <summary>
        /// 获取取数公式指标取值
        /// </summary>
        /// <returns></returns>
        private decimal GetItemFormulaValue(object[] args, DataTable dtItemData)
        {
            decimal decParseResult = 0.0M;
            //过滤数据
            DataRow[] resultRowArray = dtItemData.Select(BuildArgsFilter(args));
            // Only the first matching row is read. With no match, or when FAmount's text does not
            // parse, TryParse leaves the result at 0.
            if (resultRowArray.Count() > 0)
            {
                object objValue = resultRowArray[0]["FAmount"];
                decimal.TryParse(objValue.ToString(), out decParseResult);
            }
            return decParseResult;
        }

        private void InitArgs(object[] args)
        {
            // The slots are read from the current thread's named data slots, so they must be
            // filled on this thread before evaluation; an empty slot converts to 0.
            LocalDataStoreSlot yearSlot = Thread.GetNamedDataSlot("Year");
            int year = Convert.ToInt32(Thread.GetData(yearSlot));
            LocalDataStoreSlot periodSlot = Thread.GetNamedDataSlot("Period");
            int period = Convert.ToInt32(Thread.GetData(periodSlot));

            int argYear = Convert.ToInt32(args[1]);
            int argPeriod = Convert.ToInt32(args[2]);

            // A value of 0 means the current year, a negative value is an offset from it, and a
            // positive value is kept as is. With a slot year of 2023: 0 gives 2023, -1 gives 2022,
            // and 2020 stays 2020.
            if (argYear == 0)
            {
                argYear = year;
            }
            else if (argYear < 0)
            {
                argYear += year;
            }
            // Periods follow the same rule without carrying into the year. With slot period 3, -1
            // gives 2; with slot period 1, -1 gives 0.
            if (argPeriod == 0)
            {
                argPeriod = period;
            }
            else if (argPeriod < 0)
            {
                argPeriod += period;
            }
            // The resolved values are stored back as strings; BuildArgsFilter parses them again
            // with Convert.ToInt32.
            args[1] = argYear.ToString();
            args[2] = argPeriod.ToString();
        }

        /// <summary>
        /// 构建参数过滤条件
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string BuildArgsFilter(object[] args)
        {
            StringBuilder sbFilter = new StringBuilder();

            // The item number is HTML-decoded and its double quotes are removed before it is
            // placed inside single quotes.
            string itemNumber = CharCheckUtil.HtmlDecode(args[0].ToString()).Replace("\"", "");
            // Year and Period are written as integers, so they are compared as numbers rather than
            // as quoted text.
            sbFilter.AppendFormat("ItemNumber = '{0}' And Year = {1} ", itemNumber, Convert.ToInt32(args[1]));
            sbFilter.AppendFormat(" And Period = {0} ", Convert.ToInt32(args[2]));
            sbFilter.AppendFormat(" And ItemDataTypeNumber = '{0}'", args[3].ToString().Replace("\"", ""));
            // args[4] goes into the RptDimension comparison exactly as given, with no quote
            // stripping.
            sbFilter.AppendFormat(" And RptDimension='{0}'", args[4]);
            return sbFilter.ToString();
        }
    }
}
