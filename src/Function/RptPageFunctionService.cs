using System.Linq;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportCommon.Enums;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// RPTPAGE 取页签信息 RPTPAGE(1),sheetIndex>0,取该页签的名称;sheetIndex=0取当前页签名称
    /// </summary>
    public class RptPageFunctionService : KDSFunctionService
    {

        /// <summary>根据函数服务，转化成函数对应的值
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">运行时上下文</param>
        /// <param name="args">函数中的参数列表</param>
        /// </summary>
        public override object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            // Sample reports and a missing ReportProperty return an empty string.
            string result = string.Empty;
            if (ReportProperty != null && !ReportProperty.IsSample)
            {
                int cusSheetIndex;
                int.TryParse(args[0].ToString(), out cusSheetIndex);
                // n from 1 to the sheet count is 1-based and names the sheet whose 0-based
                // SheetIndex is n-1. Find throws if no sheet has that SheetIndex.
                // Non-numeric text parses to 0 and means the current sheet.
                if (cusSheetIndex > 0 && cusSheetIndex <= ReportProperty.SheetPropertyList.Count)
                {
                    result = ReportProperty.SheetPropertyList.Find(s => s.SheetIndex == cusSheetIndex - 1).SheetName;
                }
                else if (cusSheetIndex == 0)
                {
                    // The active sheet comes from the "KDSCalContext" cache slot, which must be
                    // set during calculation or this dereference fails.
                    var calCtx = KdsCalcCacheMananger.GetNamedSlotData("KDSCalContext") as KDSCalContext;
                    result = ReportProperty.SheetPropertyList.Find(s => s.SheetIndex == calCtx.ActivieSheetIndex).SheetName;
                }
            }
            return result;
        }
    }
}
