/*
 * Implements the RptPage report formula function, which takes one argument and returns the name of
 * a sheet in the report stored in the current thread's "EKDReport" data slot. It returns an empty
 * string when there is no report, when the report's FIsSample flag is set, or when the index
 * matches no branch.
 */
using System;
using System.Threading;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.OuterFunc;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 取报表页签名称函数
    /// </summary>
    [Serializable]
    [KDFunctionAttribDes("RptPage")]
    public class RptPageFunctionInfo : KDBaseFunctionInfo
    {
        /// <summary>
        /// Starts true, so the function is treated as needing recalculation with its item unless a
        /// caller sets the property to false.
        /// </summary>
        private bool _NeedRecalculateWithItem = true;

        /// <summary>
        /// 函数名称
        /// </summary>
        public override string Name
        {
            get { return "RptPage"; }
        }

        /// <summary>
        /// 最少参数个数
        /// </summary>
        public override int MinArgs
        {
            get { return 1; }
        }

        /// <summary>
        /// 最多参数个数
        /// </summary>
        public override int MaxArgs
        {
            get { return 1; }
        }

        /// <summary>
        /// 计算函数：参数为页签序号，0表示当前活动工作表
        /// </summary>
        /// <param name="args">函数参数</param>
        /// <returns>页签名称</returns>
        protected override object EvaluateFunction(object[] args)
        {
            string sheetName = string.Empty;
            // The report is read from a named thread data slot, so only a report placed under
            // "EKDReport" on this same thread before evaluation is seen; on any other thread the
            // result is an empty string.
            LocalDataStoreSlot reportSlot = Thread.GetNamedDataSlot("EKDReport");
            EKDReport report = Thread.GetData(reportSlot) as EKDReport;
            if (report != null && !report.FIsSample)
            {
                int pageIndex;
                // The TryParse result is ignored: a non-numeric argument leaves pageIndex at 0 and
                // so falls into the active-sheet branch below.
                int.TryParse(args[0].ToString(), out pageIndex);
                // Index n is 1-based and maps to Sheets[n-1]. Values past the last sheet and
                // negative values give an empty string.
                if (pageIndex > 0 & pageIndex <= report.Sheets.Count)
                {
                    sheetName = report.Sheets[pageIndex - 1].FName;
                }
                else if (pageIndex == 0)
                {
                    // Index 0 takes the active sheet index from the KDSCalContext kept under
                    // "KDSCalContext" in KdsCalcCacheMananger, so that context must be set before
                    // evaluation; the index is used directly, so it is zero-based here.
                    KDSCalContext calContext = KdsCalcCacheMananger.GetNamedSlotData("KDSCalContext") as KDSCalContext;
                    sheetName = report.Sheets[calContext.ActivieSheetIndex].FName;
                }
            }
            return sheetName;
        }

        /// <summary>
        /// 是否随项目重算
        /// </summary>
        public override bool NeedRecalculateWithItem
        {
            get { return _NeedRecalculateWithItem; }
            set { _NeedRecalculateWithItem = value; }
        }
    }
}
