using System;
using System.Collections.Generic;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.App.KDSCaculateService.Recalculate
{
    /// <summary>
    /// 报表公式重算服务
    /// </summary>
    public class RecalReportFormulaService : BaseRecalFormulaService
    {
        public EKDSheet RecalculateSheetFormula(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            throw new NotImplementedException();
        }

        public EKDSheet CalculateSingleSheetFormula(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            throw new NotImplementedException();
        }

        public void RecalculateSheetDataModelFormula(Context ctx, KDSCalContext caContext, ReportProperty rptProperty, EKDReport report, EKDSheet ekdSheet, DefaultSheetDataModel model)
        {
            throw new NotImplementedException();
        }
    }
}
