// Stand-in for the platform verification result classes (Kingdee.BOS.KDSReportEntity.Verify):
// what the relation checks of a report report back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Kingdee.BOS.KDSReportEntity.Verify
{
    public interface IRptVerifyResult
    {
        bool IsSuccess { get; set; }

        bool IsAllowNextStep { get; set; }

        string Message { get; set; }
    }

    /// <summary>
    /// The result of checking the relation formulas inside a report.
    /// </summary>
    [Serializable]
    public class RptVerifyInnerResult : IRptVerifyResult
    {
        public RptVerifyInnerResult()
        {
            Sheets = new Dictionary<Guid, string>();
            VerifyFormulas = new List<RptVerifyInnerArgs>();
        }

        public bool IsSuccess { get; set; }

        public bool IsAllowNextStep { get; set; }

        public string Message { get; set; }

        public Dictionary<Guid, string> Sheets { get; private set; }

        public List<RptVerifyInnerArgs> VerifyFormulas { get; private set; }

        public void AddSheet(Guid sheetId, string sheetName)
        {
            Sheets[sheetId] = sheetName;
        }

        public void AddVerifyFormula(RptVerifyInnerArgs args)
        {
            VerifyFormulas.Add(args);
        }
    }

    [Serializable]
    public class RptVerifyInnerArgs
    {
        public string SheetId { get; set; }

        public string FormulaName { get; set; }

        public string FormulaCode { get; set; }

        public string FormulaExpression { get; set; }

        public string FailMessage { get; set; }

        public bool IsSuccess { get; set; }

        public string RangeList { get; set; }
    }

    /// <summary>
    /// The result of checking the item relation rules of a report.
    /// </summary>
    [Serializable]
    public class RptVerifyItemResult : IRptVerifyResult
    {
        public RptVerifyItemResult()
        {
            VerifyFormulas = new List<RptVerifyItemArgs>();
        }

        public bool IsSuccess { get; set; }

        public bool IsAllowNextStep { get; set; }

        public string Message { get; set; }

        public string AcctSystemName { get; set; }

        public string OrgName { get; set; }

        public string CycleName { get; set; }

        public string CurrencyName { get; set; }

        public int Year { get; set; }

        public int Period { get; set; }

        public List<RptVerifyItemArgs> VerifyFormulas { get; private set; }

        public void AddVerifyFormula(RptVerifyItemArgs args)
        {
            VerifyFormulas.Add(args);
        }
    }

    [Serializable]
    public class RptVerifyItemArgs
    {
        public string FormulaName { get; set; }

        public string FormulaCode { get; set; }

        public string FormulaExpression { get; set; }

        public string FailMessage { get; set; }

        public bool IsSuccess { get; set; }

        public string LeftExpressionInfo { get; set; }

        public string RightExpressionInfo { get; set; }

        public ConcurrentDictionary<string, string> LeftExprDetailInfo { get; set; }

        public ConcurrentDictionary<string, string> RightExprDetailInfo { get; set; }
    }
}
