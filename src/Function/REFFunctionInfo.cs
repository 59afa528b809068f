/*
 * Evaluates the two-argument REF function, which reads a value from other sheets of the same
 * report. EvaluateFunction validates the arguments and takes the report and context from thread
 * named data slots. It then sends a single sheet name to GetValueFromSheet or a begin:end range to
 * GetValueFromSheets. Both helpers append a scratch row to the target sheet's data model and
 * evaluate the second argument there as a formula. Numeric results come back as decimal; a range
 * sums them unless any sheet yields text.
 */
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS;
using System;
using System.Linq;
using System.Threading;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// REF 其他报表取数函数（可支持多个sheet页累加取数）
    /// </summary>
    [Serializable]
    [KDFunctionAttribDes("REF")]
    public class REFFunctionInfo : KDBaseFunctionInfo
    {
        /// <summary>
        /// Backs NeedRecalculateWithItem; it starts as true and changes only through the property
        /// setter.
        /// </summary>
        private bool _NeedRecalculateWithItem = true;

        public override string Name
        {
            get
            {
                return "REF";
            }
        }

        public override int MinArgs
        {
            get
            {
                return 2;
            }
        }

        public override int MaxArgs
        {
            get
            {
                return 2;
            }
        }

        public override bool NeedRecalculateWithItem
        {
            get { return _NeedRecalculateWithItem; }
            set { _NeedRecalculateWithItem = value; }
        }

        protected override object EvaluateFunction(object[] args)
        {
            // Exactly two non-blank arguments are required; any other shape returns the text
            // #VALUE? instead of throwing.
            if(args == null || args.Length != MaxArgs || ObjectUtils.IsNullOrEmptyOrWhiteSpace(args[0])
              || ObjectUtils.IsNullOrEmptyOrWhiteSpace(args[1]))
            {
                return "#VALUE?";
            }

            // The report and context come from slots of the current thread, so they must be stored
            // there on this same thread before evaluation; GetData gives null for a slot that was
            // never set.
            LocalDataStoreSlot reportSlot = Thread.GetNamedDataSlot("EKDReport");
            EKDReport ekdReport = Thread.GetData(reportSlot) as EKDReport;

            var ctxSlot = Thread.GetNamedDataSlot("Context");
            var ctx = Thread.GetData(ctxSlot) as Context;

            string referSheetName = args[0].ToString();//sheetName 或 beginSheetName:endSheetName
            string takingContent = args[1].ToString();//sheetName为单个页签时为取数区域(如：E26)；beginSheetName:endSheetName为多个页签时为标准取数方式(如：year*period)

            // A colon, ASCII or full-width, after the first character selects the range form; a
            // colon at position 0 is not matched, so the whole text is looked up as one sheet
            // name. Only the first two split parts are used, so "A:B:C" reads sheets A through B.
            if(referSheetName.IndexOf(":") > 0 || referSheetName.IndexOf("：")>0)
            {
                string beginSheetName = referSheetName.Split(new char[] { ':', '：' })[0];
                string endSheetName = referSheetName.Split(new char[] { ':', '：' })[1];
                return GetValueFromSheets(ctx,takingContent,beginSheetName,endSheetName,ekdReport);
            }
            else
            {
                return GetValueFromSheet(ctx, takingContent, referSheetName, ekdReport);
            }
        }

        /// <summary>
        /// 单个页签取单个取数公式的值
        /// </summary>
        private static object GetValueFromSheet(Context ctx, string takingContent, string sheetName, EKDReport ekdReport)
        {
            //找到Sheet
            EKDSheet refSheet = ekdReport.Sheets.SingleOrDefault(s => s.FName.EqualsIgnoreCase(sheetName));
            // An unknown sheet name yields 0; SingleOrDefault throws if two sheets share the name
            // ignoring case.
            if(refSheet == null)
            {
                return 0;
            }
            DefaultSheetDataModel refModel = KDSCalSvcCommonFunction.GetDefaultSheetDataModel(ctx, refSheet,ekdReport.FModifyDate);
            //在找到的Sheet页增加一行用于临时计算
            refModel.AddRow(refModel.RowCount);

            // The formula is parsed and evaluated at column 0 of the newly appended last row, so
            // existing cells are not overwritten while references such as E26 are read from this
            // sheet.
            int refRow = refModel.RowCount - 1;
            //解析取数公式 
            FarPoint.CalcEngine.Expression refFormula = refModel.ParseFormula(refRow, 0, takingContent);
            //执行计算
            object refValue = refModel.EvaluateExpression(refRow, 0, refFormula);

            if(refValue == null)
            {
                return 0;
            }
            // Numeric text is converted to decimal, e.g. "12.50" becomes 12.50m; any other value,
            // such as error text, is passed through unchanged.
            if(refValue.ToString().IsNumeric())
            {
                return decimal.Parse(refValue.ToString());
            }
            else
            {
                return refValue;
            }
        }

        /// <summary>
        /// 多页签取单个取数公式的和值
        /// </summary>
        private static object GetValueFromSheets(Context ctx, string takingContent, string beginSheetName, string endSheetName, EKDReport ekdReport)
        {
            //找到开始Sheet
            EKDSheet beginSheet = ekdReport.Sheets.SingleOrDefault(s => s.FName.EqualsIgnoreCase(beginSheetName));

            //找到最后Sheet
            EKDSheet endSheet = ekdReport.Sheets.SingleOrDefault(s => s.FName.EqualsIgnoreCase(endSheetName));

            // If either end of the range is not found by name, the result is 0.
            if (beginSheet == null || endSheet == null)
            {
                return 0;
            }

            //和值，可取多个页签取数进行相加
            decimal result = 0;

            //数据不是数字，则以空格分隔
            string str = "";

            // FIndex bounds the loop and is also used as the position in ekdReport.Sheets, so
            // sheet order must match FIndex; if the begin sheet comes after the end sheet, the
            // loop never runs and 0 is returned.
            for(int i = beginSheet.FIndex; i <= endSheet.FIndex; i++)//执行计算
            {
                decimal refValue = 0;
                string strValue = "";
                //找到Sheet
                DefaultSheetDataModel refModel = KDSCalSvcCommonFunction.GetDefaultSheetDataModel(ctx, ekdReport.Sheets[i],ekdReport.FModifyDate);
                //在找到的Sheet页增加一行用于临时计算
                refModel.AddRow(refModel.RowCount);

                int refRow = refModel.RowCount - 1;
                //解析取数公式 
                FarPoint.CalcEngine.Expression refFormula = refModel.ParseFormula(refRow, 0, takingContent);
                //执行计算
                object refValueO = refModel.EvaluateExpression(refRow, 0, refFormula);
                // A null result counts as 0 toward the sum.
                if(refValueO == null)
                {
                    refValueO = 0;
                }
                if(refValueO.ToString().IsNumeric())
                {
                    refValue = decimal.Parse(refValueO.ToString());
                    result += refValue;
                }
                else
                {
                    strValue = refValueO.ToString();
                    // Successive text results are separated by one space, e.g. "a b".
                    if(str != "")
                    {
                        str += " ";
                    }
                    str += strValue;
                }
            }
            //存在无法解析的数据
            if(str != "")
            {
                // Any text result replaces the sum: sheets yielding 10, "N/A" and 5 return "N/A",
                // not 15.
                return str;
            }
            // An all-numeric range returns the decimal total.
            return result;
        }
    }
}
