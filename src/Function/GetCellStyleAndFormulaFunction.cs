/*
 * Implements the GetCellStyleAndFormula report function, which takes a sheet name and a cell
 * reference and returns that cell's styling as a JSON string. Evaluate reads the current report
 * and its properties from the calculation cache. It falls back to the active sheet when the sheet
 * name is blank, then converts the report to a spread to find the cell. PackageObj builds the
 * JSON, and any failed check returns "#VALUE!".
 */
using FarPoint.Win.Spread;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Util;
using System;
using System.Linq;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    [Serializable]
    [KDFunctionAttribDes("GetCellStyleAndFormula")]
    public class GetCellStyleAndFormulaFunction : KDBaseFunctionInfo
    {
        public override string Name { get { return "GetCellStyleAndFormula"; } }

        public override int MinArgs { get { return 2; } }
        public override int MaxArgs { get { return 2; } }

        public override object Evaluate(object[] args)
        {
            //默认结果
            string res = "#VALUE!";

            //取当前报表对象
            var report = KdsCalcCacheMananger.GetNamedSlotData("EKDReport") as EKDReport;


            var reportProperty = KdsCalcCacheMananger.GetNamedSlotData("ReportProperty") as ReportProperty;

            // Exactly two arguments are required, and a missing report from the cache also yields
            // the default result.
            if (report == null || args == null || args.Length != MinArgs) { return res; }

            string sheetName = args[0].ToString();
            string cell = args[1].ToString();

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(cell)) { return res; }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sheetName))
            {
                // Single requires exactly one sheet whose FSheetID, as text, equals ActiveSheetId.
                sheetName = report.Sheets.Single(s => s.FSheetID.ToString() == reportProperty.ActiveSheetId).FName;
            }

            // The spread is built anew on each call and disposed in the finally block, even if the
            // lookup throws.
            FpSpread fp = report.TurnToSpread();
            try
            {
                SheetViewCollection sheetview = fp.Sheets;
                // The loop does not stop at a match, so if several sheet names match ignoring
                // case, the last one's cell wins.
                for (int i = 0; i < sheetview.Count; i++)
                {
                    //取指定的sheet页，默认取当前激活页
                    if (StringUtils.EqualsIgnoreCase(sheetview[i].SheetName, sheetName))
                    {
                        Cell singleCell = sheetview[i].Cells[cell];
                        if (singleCell != null)
                        {
                            res = PackageObj(singleCell).ToString();
                        }
                    }
                }
            }
            finally
            {
                if (fp != null)
                    fp.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Colours and font are serialized to JSON text, while border, sizes, formatter and cell
        /// type are stored as the objects themselves.
        /// </summary>
        private static JSONObject PackageObj(Cell cell)
        {
            JSONObject cellObj = new JSONObject();
            cellObj["BackColor"] = JsonUtil.Serialize(cell.BackColor);
            cellObj["Border"] = cell.Border;
            cellObj["ColumnWidth"] = cell.Column.Width;
            cellObj["RowHeight"] = cell.Row.Height;
            cellObj["Font"] = JsonUtil.Serialize(cell.Font);
            cellObj["ForeColor"] = JsonUtil.Serialize(cell.ForeColor);
            cellObj["Format"] = cell.Formatter;
            cellObj["FormatType"] = cell.CellType;
            return cellObj;
        }
    }
}
