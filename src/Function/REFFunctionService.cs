/*
 * Computes REF for the KDS function-service path, taking the report from the KDSContext custom
 * parameters instead of thread slots. The first argument is a sheet name or a begin:end range, and
 * the second is evaluated as a formula on each named sheet. A single sheet returns its value, with
 * numeric text as decimal. A range returns the decimal sum, or the space-joined text results if
 * any sheet yields non-numeric text.
 */
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS;
using System;
using System.Linq;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    public class REFFunctionService : KDSFunctionService
    {
        public override object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            // Only the first two entries are checked and read; a blank one gives the text #VALUE?.
            if (args == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(args[0])
                || ObjectUtils.IsNullOrEmptyOrWhiteSpace(args[1]))
            {
                return "#VALUE?";
            }

            object report;
            EKDReport ekdReport = null;
            // The report must be stored under the key "EKDReport" in CustomParams; a missing key
            // or a value of another type returns #VALUE? before any sheet lookup.
            if (kdsContext.CustomParams.TryGetValue("EKDReport", out report))
            {
                ekdReport = report as EKDReport;
            }

            if (ekdReport == null) return "#VALUE?";

            string referSheetName = args[0].ToString();//sheetName 或 beginSheetName:endSheetName
            string takingContent = args[1].ToString();//sheetName为单个页签时为取数区域(如：E26)；beginSheetName:endSheetName为多个页签时为标准取数方式(如：year*period)

            // A colon, ASCII or full-width, after the first character selects the range path:
            // "Jan:Mar" reads sheets Jan through Mar, while ":Mar" is looked up as one sheet name.
            if (referSheetName.IndexOf(":") > 0 || referSheetName.IndexOf("：") > 0)
            {
                string beginSheetName = referSheetName.Split(new char[] { ':', '：' })[0];
                string endSheetName = referSheetName.Split(new char[] { ':', '：' })[1];
                return GetValueFromSheets(ctx, takingContent, beginSheetName, endSheetName, ekdReport);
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
            // A name with no matching sheet yields 0; a name matched by more than one sheet,
            // ignoring case, makes SingleOrDefault throw.
            if (refSheet == null)
            {
                return 0;
            }
            DefaultSheetDataModel refModel = KDSCalSvcCommonFunction.GetDefaultSheetDataModel(ctx, refSheet, ekdReport.FModifyDate);
            //在找到的Sheet页增加一行用于临时计算
            refModel.AddRow(refModel.RowCount);

            // The scratch row appended above is the last row; evaluating at its column 0 leaves
            // the sheet's existing cells untouched.
            int refRow = refModel.RowCount - 1;
            //解析取数公式 
            FarPoint.CalcEngine.Expression refFormula = refModel.ParseFormula(refRow, 0, takingContent);
            //执行计算
            object refValue = refModel.EvaluateExpression(refRow, 0, refFormula);

            if (refValue == null)
            {
                return 0;
            }
            // Numeric text becomes a decimal; anything else, including error text, is returned as
            // evaluated.
            if (refValue.ToString().IsNumeric())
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

            // A missing begin or end sheet returns 0. FIndex values then bound the loop and index
            // Sheets directly, so positions must equal FIndex, and a begin sheet after the end
            // sheet returns 0.
            if (beginSheet == null || endSheet == null)
            {
                return 0;
            }

            //和值，可取多个页签取数进行相加
            decimal result = 0;

            //数据不是数字，则以空格分隔
            string str = "";

            for (int i = beginSheet.FIndex; i <= endSheet.FIndex; i++)//执行计算
            {
                decimal refValue = 0;
                string strValue = "";
                //找到Sheet
                DefaultSheetDataModel refModel = KDSCalSvcCommonFunction.GetDefaultSheetDataModel(ctx, ekdReport.Sheets[i], ekdReport.FModifyDate);
                //在找到的Sheet页增加一行用于临时计算
                refModel.AddRow(refModel.RowCount);

                int refRow = refModel.RowCount - 1;
                //解析取数公式 
                FarPoint.CalcEngine.Expression refFormula = refModel.ParseFormula(refRow, 0, takingContent);
                //执行计算
                object refValueO = refModel.EvaluateExpression(refRow, 0, refFormula);
                // A null result from a sheet counts as zero.
                if (refValueO == null)
                {
                    refValueO = 0;
                }
                if (refValueO.ToString().IsNumeric())
                {
                    refValue = decimal.Parse(refValueO.ToString());
                    result += refValue;
                }
                else
                {
                    strValue = refValueO.ToString();
                    if (str != "")
                    {
                        str += " ";
                    }
                    str += strValue;
                }
            }
            //存在无法解析的数据
            if (str != "")
            {
                // Text from any sheet replaces the numeric total: results 3, "x", 4 and "y" return
                // "x y".
                return str;
            }
            return result;
        }
    }
}
