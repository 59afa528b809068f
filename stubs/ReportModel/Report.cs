// Stand-in for the platform report model (Kingdee.BOS.KDSReportEntity and neighbours): reports,
// sheets and their properties as plain objects that the caller fills with sheets and cells.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;

namespace Kingdee.BOS.KDSReportEntity.Entity
{
    /// <summary>
    /// A report: its sheets in order, its properties and the saved spread blob.
    /// </summary>
    [Serializable]
    public class EKDReport
    {
        private FormulaDefaultParams _formulaDefaultParams = new FormulaDefaultParams();

        public EKDReport()
        {
            Sheets = new List<EKDSheet>();
            FRptID = Guid.NewGuid();
            FName = string.Empty;
            FDay = DateTime.Today;
            FModifyDate = DateTime.Now;
        }

        public EKDReport(int version)
            : this()
        {
        }

        public List<EKDSheet> Sheets { get; set; }

        public EKDSheet this[int index] { get { return Sheets[index]; } }

        public KDSWorkBook WorkBook { get { return new KDSWorkBook(Sheets); } }

        public Guid FRptID { get; set; }

        public string FName { get; set; }

        public bool FIsSample { get; set; }

        public KDSEnums.enuReportType FRptType { get; set; }

        public KDSEnums.enuCycle FCycleID { get; set; }

        public int FYear { get; set; }

        public int FPeriod { get; set; }

        public DateTime FDay { get; set; }

        public long FOrgId { get; set; }

        public long FAcctSystemId { get; set; }

        public long FAcctPolicyId { get; set; }

        public long FProfitCenterId { get; set; }

        public long FCurrencyID { get; set; }

        public long FCurrUnitID { get; set; }

        public DateTime FModifyDate { get; set; }

        public DateTime FRecalTime { get; set; }

        public byte[] Blob { get; set; }

        /// <summary>
        /// The position in Sheets of the sheet the user has open.
        /// </summary>
        public int FActiveSheetIndex { get; set; }

        /// <summary>
        /// The names of the sheets in the order they are recalculated (key: place in the order);
        /// null when there is none. It is kept in the formula defaults (their RecalSheetOrder).
        /// </summary>
        public Dictionary<int, string> RecalSheetOrder
        {
            get { return _formulaDefaultParams.RecalSheetOrder; }
            set { _formulaDefaultParams.RecalSheetOrder = value; }
        }

        public Dictionary<int, string> GetRecalSheetOrder()
        {
            return RecalSheetOrder;
        }

        public FormulaDefaultParams GetEKDReportFormulaDefaultParams()
        {
            return _formulaDefaultParams;
        }

        public void SetEKDReportFormulaDefaultParams(FormulaDefaultParams formulaDefaultParams, bool isDefault)
        {
            _formulaDefaultParams = formulaDefaultParams ?? new FormulaDefaultParams();
        }

        /// <summary>
        /// The report's properties as the formulas read them; AcctParameter is the report's own
        /// formula defaults object.
        /// </summary>
        public ReportProperty GetReportProperty()
        {
            EKDSheet activeSheet = FActiveSheetIndex >= 0 && FActiveSheetIndex < Sheets.Count ? Sheets[FActiveSheetIndex] : null;
            ReportProperty property = new ReportProperty
            {
                Id = FRptID,
                Name = FName,
                IsSample = FIsSample,
                ReportType = (int)FRptType,
                Cycle = (int)FCycleID,
                Year = FYear,
                Period = FPeriod,
                ReportDate = FDay,
                ActiveSheetId = activeSheet == null ? string.Empty : activeSheet.FSheetID.ToString(),
                AcctSystemId = FAcctSystemId,
                AcctPolicyId = FAcctPolicyId,
                OrgId = FOrgId,
                CurrencyId = FCurrencyID,
                CurrencyUnitId = FCurrUnitID,
                ProfitCenterId = FProfitCenterId,
                AcctParameter = _formulaDefaultParams,
                SheetPropertyList = Sheets.Select(s => new SheetProperty { SheetIndex = s.FIndex, SheetName = s.FName }).ToList()
            };
            CREKDReport crReport = this as CREKDReport;
            if (crReport != null)
            {
                property.CRScopeId = crReport.FScopeId;
                property.CRSocpeTypeId = crReport.FScopeTypeId;
            }
            return property;
        }

        /// <summary>
        /// Whether a cell formula of the report (or of its active sheet only) calls REF.
        /// </summary>
        public bool IsExistsREF(bool onlyActiveSheet)
        {
            Regex refCall = new Regex(@"(?<![A-Za-z0-9_.])REF\s*\(", RegexOptions.IgnoreCase);
            IEnumerable<EKDSheet> sheets = onlyActiveSheet ? Sheets.Skip(FActiveSheetIndex).Take(1) : Sheets;
            foreach (EKDSheet sheet in sheets)
            {
                DefaultSheetDataModel model = sheet.GetDefaultDataModel().DataModel;
                for (int row = 0; row < model.NonEmptyRowCount; row++)
                {
                    for (int column = 0; column < model.NonEmptyColumnCount; column++)
                    {
                        if (refCall.IsMatch(model.GetFormula(row, column)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A new spread whose sheets hold copies of the report's cells (values, formulas, tags,
        /// styles), in sheet order, named after the sheets and with their frozen counts.
        /// </summary>
        public FpSpread TurnToSpread()
        {
            FpSpread spread = new FpSpread();
            foreach (EKDSheet sheet in Sheets)
            {
                spread.Sheets.Add(new SheetView(sheet.GetDefaultDataModel().DataModel.Copy())
                {
                    SheetName = sheet.FName,
                    FrozenRowCount = sheet.FrozenRowCount,
                    FrozenColumnCount = sheet.FrozenColumnCount
                });
            }
            return spread;
        }
    }

    /// <summary>
    /// A report of the consolidation system, which adds the scope and scope type.
    /// </summary>
    [Serializable]
    public class CREKDReport : EKDReport
    {
        public CREKDReport(int version)
            : base(version)
        {
        }

        public long FScopeId { get; set; }

        public long FScopeTypeId { get; set; }

        /// <summary>
        /// Resets the formula defaults to those of a new report.
        /// </summary>
        public void SetEKDReportFormulaDefaultParams(bool isDefault)
        {
            SetEKDReportFormulaDefaultParams(new FormulaDefaultParams(), isDefault);
        }
    }

    [Serializable]
    public class EKDSheet
    {
        private KDDefaultSheetDataModel _dataModel;

        public EKDSheet()
        {
            FSheetID = Guid.NewGuid();
            SheetRecalulateResult = new EKDSheetRecalulateResult();
            _dataModel = new KDDefaultSheetDataModel(new DefaultSheetDataModel());
        }

        public Guid FSheetID { get; set; }

        public string FName { get; set; }

        public int FIndex { get; set; }

        public bool FIsLocked { get; set; }

        public KDSEnums.enuCycle FCycleID { get; set; }

        public object SheetTag { get; set; }

        public int FrozenRowCount { get; set; }

        public int FrozenColumnCount { get; set; }

        public EKDSheetRecalulateResult SheetRecalulateResult { get; set; }

        /// <summary>
        /// A workbook of this sheet alone.
        /// </summary>
        public KDSWorkBook WorkBook { get { return new KDSWorkBook(new List<EKDSheet> { this }); } }

        public KDDefaultSheetDataModel GetDefaultDataModel()
        {
            return _dataModel;
        }

        public void SetDefaultDataModel(KDDefaultSheetDataModel dataModel)
        {
            _dataModel = dataModel;
        }
    }

    [Serializable]
    public class EKDSheetRecalulateResult
    {
        public EKDSheetRecalulateResult()
        {
            Scucess = true;
        }

        public bool Scucess { get; set; }

        public string ResultMessage { get; set; }
    }

    /// <summary>
    /// The cells of a sheet as the report keeps them.
    /// </summary>
    [Serializable]
    public class KDDefaultSheetDataModel
    {
        public KDDefaultSheetDataModel(DefaultSheetDataModel dataModel)
        {
            DataModel = dataModel;
        }

        public DefaultSheetDataModel DataModel { get; private set; }

        public bool RecalculateAll()
        {
            DataModel.RecalculateAll();
            return true;
        }
    }

    /// <summary>
    /// The sheets of a report, as the workbook of the report designer sees them.
    /// </summary>
    public class KDSWorkBook
    {
        private readonly List<EKDSheet> _sheets;

        public KDSWorkBook(List<EKDSheet> sheets)
        {
            _sheets = sheets;
        }

        public KDSheet GetSheet(int index)
        {
            return new KDSheet(_sheets[index]);
        }
    }

    public class KDSheet
    {
        private readonly EKDSheet _sheet;

        public KDSheet(EKDSheet sheet)
        {
            _sheet = sheet;
        }

        public string Name { get { return _sheet.FName; } }

        public KDSEnums.enuCycle FCycleID { get { return _sheet.FCycleID; } }

        public object SheetTag { get { return _sheet.SheetTag; } }

        public int FrozenRowCount { get { return _sheet.FrozenRowCount; } set { _sheet.FrozenRowCount = value; } }

        public int FrozenColumnCount { get { return _sheet.FrozenColumnCount; } set { _sheet.FrozenColumnCount = value; } }

        public DefaultSheetDataModel DataModel { get { return _sheet.GetDefaultDataModel().DataModel; } }

        /// <summary>
        /// The index of the last row with a value, formula or tag; -1 for an empty sheet.
        /// </summary>
        public int GetMaxRowIndex()
        {
            return DataModel.NonEmptyRowCount - 1;
        }

        public int GetMaxColIndex()
        {
            return DataModel.NonEmptyColumnCount - 1;
        }

        /// <summary>
        /// The cells of a block (the non-empty ones, or all with includeEmpty), row by row or
        /// column by column; each is a KDCell whose Var is the cell's value.
        /// </summary>
        public ICellsIterator GetCellsIterator(CellBlock block, bool byColumn, bool includeEmpty)
        {
            DefaultSheetDataModel model = DataModel;
            List<KDCell> cells = new List<KDCell>();
            int outerEnd = byColumn ? block.Col2 : block.Row2, innerEnd = byColumn ? block.Row2 : block.Col2;
            for (int outer = byColumn ? block.Col : block.Row; outer <= outerEnd; outer++)
            {
                for (int inner = byColumn ? block.Row : block.Col; inner <= innerEnd; inner++)
                {
                    int row = byColumn ? inner : outer, column = byColumn ? outer : inner;
                    if (includeEmpty || !model.IsEmptyCell(row, column))
                    {
                        cells.Add(new KDCell { Row = row, Col = column, Var = model.GetValue(row, column) });
                    }
                }
            }
            return new CellsIterator(cells);
        }
    }

    internal class CellsIterator : ICellsIterator
    {
        private readonly List<KDCell> _cells;
        private int _index = -1;

        public CellsIterator(List<KDCell> cells)
        {
            _cells = cells;
        }

        public object Current { get { return _index >= 0 && _index < _cells.Count ? _cells[_index] : null; } }

        public bool MoveNext()
        {
            _index++;
            return _index < _cells.Count;
        }
    }

    public class KDCell
    {
        public int Row { get; set; }

        public int Col { get; set; }

        public object Var { get; set; }
    }

    public class CellBlock
    {
        public int Row { get; private set; }

        public int Col { get; private set; }

        public int Row2 { get; private set; }

        public int Col2 { get; private set; }

        public static CellBlock GetNewCellBlock(int row, int col, int row2, int col2)
        {
            return new CellBlock { Row = row, Col = col, Row2 = row2, Col2 = col2 };
        }
    }

    public interface ICellsIterator
    {
        object Current { get; }

        bool MoveNext();
    }

    /// <summary>
    /// What the formulas of a report read of it: ids, their numbers, year, period and dates.
    /// </summary>
    [Serializable]
    public class ReportProperty
    {
        public ReportProperty()
        {
            AcctParameter = new FormulaDefaultParams();
            SheetPropertyList = new List<SheetProperty>();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsSample { get; set; }

        public int ReportType { get; set; }

        public int Cycle { get; set; }

        public int Year { get; set; }

        public int Period { get; set; }

        public DateTime ReportDate { get; set; }

        public string ActiveSheetId { get; set; }

        public long AcctSystemId { get; set; }

        public string AcctSystemNumber { get; set; }

        public long AcctPolicyId { get; set; }

        public string AcctPolicyNumber { get; set; }

        public long OrgId { get; set; }

        public string OrgNumber { get; set; }

        public long CRScopeId { get; set; }

        public string CRScopeNumber { get; set; }

        public long CRSocpeTypeId { get; set; }

        public string CRSocpeTypeNumber { get; set; }

        public long CurrencyId { get; set; }

        public string CurrencyNumber { get; set; }

        public long CurrencyUnitId { get; set; }

        public string CurrencyUnitNumber { get; set; }

        public long ProfitCenterId { get; set; }

        public string ProfitCenterNumber { get; set; }

        public string DefaultAcctBookNumber { get; set; }

        public FormulaDefaultParams AcctParameter { get; set; }

        public List<SheetProperty> SheetPropertyList { get; set; }
    }

    [Serializable]
    public class SheetProperty
    {
        public int SheetIndex { get; set; }

        public string SheetName { get; set; }
    }

    /// <summary>
    /// What one calculation shares: the workbook, the active sheet and the batch-fetched values
    /// (function name, then argument key, to value).
    /// </summary>
    public class KDSCalContext
    {
        public KDSWorkBook WorkBook { get; set; }

        public int ActivieSheetIndex { get; set; }

        public Dictionary<string, object> CacheData { get; set; }
    }
}

namespace Kingdee.BOS.KDSReportEntity.BusinessClass
{
    /// <summary>
    /// The default arguments of the report's data formulas.
    /// </summary>
    [Serializable]
    public class FormulaDefaultParams
    {
        public FormulaDefaultParams()
        {
            FlexItemParamList = new List<FlexItemParam>();
        }

        public long AcctSystemId { get; set; }

        public long OrgId { get; set; }

        public string AcctBookNumber { get; set; }

        public string CurrencyNumber { get; set; }

        public int Year { get; set; }

        public int StartPeriod { get; set; }

        public int EndPeriod { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public bool IncludeUnPostVch { get; set; }

        public bool ExcludeAdjustVch { get; set; }

        public List<FlexItemParam> FlexItemParamList { get; set; }

        /// <summary>
        /// Sheet names by their place in the recalculation.
        /// </summary>
        public Dictionary<int, string> RecalSheetOrder { get; set; }
    }

    [Serializable]
    public class FlexItemParam
    {
        public string FlexItemName { get; set; }

        public string FlexItemNumberFrom { get; set; }

        public string FlexItemNumberTo { get; set; }
    }

    /// <summary>
    /// The template report a formula refers to, written as "number|type|system|org|scope type|
    /// scope|profit center"; ToString gives that text back.
    /// </summary>
    public class RefRptSampleInfo
    {
        public RefRptSampleInfo(string text)
        {
            string[] parts = (text ?? string.Empty).Split('|');
            RptNumber = Part(parts, 0);
            RptType = Part(parts, 1);
            AcctSystemNumber = Part(parts, 2);
            OrgNumber = Part(parts, 3);
            ScopeTypeNumber = Part(parts, 4);
            ScopeNumber = Part(parts, 5);
            ProfitCenterNumber = Part(parts, 6);
        }

        private static string Part(string[] parts, int index)
        {
            return parts.Length > index ? parts[index].Trim() : string.Empty;
        }

        public string RptNumber { get; set; }

        public string RptType { get; set; }

        public string AcctSystemNumber { get; set; }

        public string OrgNumber { get; set; }

        public string ScopeTypeNumber { get; set; }

        public string ScopeNumber { get; set; }

        public string ProfitCenterNumber { get; set; }

        public override string ToString()
        {
            return string.Join("|", RptNumber, RptType, AcctSystemNumber, OrgNumber, ScopeTypeNumber, ScopeNumber, ProfitCenterNumber);
        }
    }
}

namespace Kingdee.BOS.KDSReportEntity
{
    public static class GlobalData
    {
    }
}

namespace Kingdee.BOS.KDSReportCommon.Enums
{
    public class KDSEnums
    {
        public enum enuCycle
        {
            UnKnown = 0, DAY = 1, GLPERIOD = 2, MONTH = 3, QUARTER = 4, HYEAR = 5, YEAR = 6, DateReport = 7,
            Day = DAY, Month = MONTH, Quarter = QUARTER, Semester = HYEAR, Year = YEAR
        }

        public enum enuReportType
        {
            Template = 0, NORMAL = 1, CNT = 2, CST = 3, ANL = 4, INT_TABLE = 5, INT_TABLE_DETAIL = 6, HIGHTBALANCE = 7, LOWBALANCE = 8,
            EnumWorkPaper = 9, EnumSummaryReport = 10, EnumConsolidatedReportTable = 11
        }
    }

    public enum NetWorthType
    {
        Positive = 0, Negative = 1, Absolute = 2
    }

    public enum RPTTYPE
    {
        NORMAL = 0, EQMTFLOW = 1
    }

    /// <summary>
    /// The key types of a flex dimension's base data, as t_meta_lookupclass.FPKFIELDTYPE holds them.
    /// </summary>
    public enum ENUMCODEFLEXFILED
    {
        INT = 0, SEQ = 1, VARCHAR = 2
    }
}

namespace Kingdee.BOS.KDSReportCommon.BusinessClass
{
    [Serializable]
    public class WokingPaperSampleFillInfo
    {
        public bool HasFillAdjust { get; set; }
    }

    [Serializable]
    public class SummarySampleFillInfo
    {
        public bool HasFillAdjust { get; set; }
    }
}
