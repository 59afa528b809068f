/*
 * Runs the intra-report reconciliation check: every relation formula stored for the report is
 * parsed and evaluated against each sheet's cells, and a readable log plus a per-formula result
 * record are produced. Verify walks the sheets, and VerifyInSheet handles one sheet's relation
 * rows. Each formula text may carry a suffix after '|' listing row numbers to skip.
 * SpliteExpresstion expands cell ranges into one cell-level comparison per position, and
 * VerifyFormulaInSheet evaluates each piece. The message builder, result object and calculation
 * context are instance state shared by all these steps, so every sheet and formula appends to the
 * same log and result.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS;
using Kingdee.BOS.KDSReportCommon.Exceptions;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using Kingdee.BOS.KDSReportEntity.Verify;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Kingdee.BOS.App.KDSCaculateService.Verification
{
    /// <summary>
    /// Holds one report's check state. ReportEntity, ReportTitle and VerifyRelations must be set
    /// before Verify is called, and the message and result objects are created only once, so a
    /// second Verify call on the same instance keeps appending to them.
    /// </summary>
    internal class KDSVerifyInReport : IKDSVerifyReportRelation
    {
        /// <summary>
        /// Function library handed to every evaluated expression; it is filled lazily from the
        /// context on the first Verify call if no one assigned it.
        /// </summary>
        public KDSFunctionFactory Functions { get; set; }
        /// <summary>
        /// Supplies cell values during evaluation; it is built over CalcContext, so setting the
        /// workbook and active sheet on that context changes which cells it reads.
        /// </summary>
        private ReferenceValuesProvider RefValProvider { get; set; }
        private KDSCalContext CalcContext { get; set; }
        private StringBuilder VerfiyMessage { get; set; }
        private RptVerifyInnerResult VerifyResult { get; set; }

        public KDSVerifyInReport()
        {
            this.CalcContext = new KDSCalContext();
            this.RefValProvider = new ReferenceValuesProvider(CalcContext);
            this.VerfiyMessage = new StringBuilder();
            this.VerifyResult = new RptVerifyInnerResult();
        }

        public string ReportTitle
        {
            get;
            set;
        }

        public EKDReport ReportEntity
        {
            get;
            set;
        }

        public DataTable VerifyRelations
        {
            get;
            set;
        }

        public IRptVerifyResult Verify(Context ctx)
        {
            if (this.Functions == null)
            {
                this.Functions = KDSFunctionFactory.Instance(ctx);
            }

            this.CalcContext.WorkBook = this.ReportEntity.WorkBook;
            // Rounding for evaluated cell values follows the digits configured for the report's
            // currency.
            this.RefValProvider.DecimalPlaces = KDSCalSvcCommonFunction.GetCurrencyDigits(ctx, this.ReportEntity.FCurrencyID);

            // Stores the context and report in the named thread slots "Context" and "EKDReport" on
            // the current thread, so evaluation must run on this same thread.
            LocalDataStoreSlot ctxSlot = Thread.GetNamedDataSlot("Context");
            Thread.SetData(ctxSlot, ctx);
            LocalDataStoreSlot rptSlot = Thread.GetNamedDataSlot("EKDReport");
            Thread.SetData(rptSlot, this.ReportEntity);

            this.VerfiyMessage.AppendLine(ResManager.LoadKDString("表内勾稽关系检查结果", "002407030020659", SubSystemType.KDSREPORT));
            this.VerfiyMessage.AppendLine();

            this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("报表信息：{0}", "002407030020660", SubSystemType.KDSREPORT), this.ReportTitle));
            this.VerfiyMessage.AppendLine();

            // Both flags start true and can only be cleared. Overall success means every sheet
            // passed, while allow-next-step is cleared by a formula that fails to parse or by a
            // failing relation marked as strong control.
            bool v_IsSuccess = true;
            bool v_IsAllowNextStep = true;

            foreach (EKDSheet sheet in ReportEntity.Sheets)
            {
                // The sheet is registered in the result before its formulas are checked, so the
                // formula records added inside VerifyInSheet follow their sheet.
                this.VerifyResult.AddSheet(sheet.FSheetID, sheet.FName);
                var result = VerifyInSheet(sheet);

                bool v_IssheetSuccess = result.Item1;
                bool v_sheetAllowNextStep = result.Item2;

                if (v_IsSuccess)
                {
                    v_IsSuccess = v_IssheetSuccess;
                }

                if (v_IsAllowNextStep)
                {
                    v_IsAllowNextStep = v_sheetAllowNextStep;
                }
            }

            this.VerfiyMessage.AppendLine();
            this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("表内勾稽关系检查结果：{0}", "002407030020661", SubSystemType.KDSREPORT)
                , (v_IsSuccess) ? ResManager.LoadKDString("通过", "002407030020662", SubSystemType.KDSREPORT) : ResManager.LoadKDString("不通过", "002407030020663", SubSystemType.KDSREPORT)));

            this.VerifyResult.Message = this.VerfiyMessage.ToString();
            this.VerifyResult.IsSuccess = v_IsSuccess;
            this.VerifyResult.IsAllowNextStep = v_IsAllowNextStep;
            return this.VerifyResult;
        }

        /// <summary>
        /// Returns (all relations passed, next step allowed) for one sheet. Along the way it writes
        /// a numbered log entry and adds one RptVerifyInnerArgs record for each relation row
        /// matched to this report and sheet.
        /// </summary>
        private Tuple<bool, bool> VerifyInSheet(EKDSheet sheet)
        {
            this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("检查表页：{0}", "002407030020664", SubSystemType.KDSREPORT), sheet.FName));
            // Picks only the relation rows for this report id and sheet id; a sheet with no rows
            // passes with nothing logged beyond its header.
            var sheetRelations = this.VerifyRelations.Select(string.Format("FRptID='{0}' and FSheetID='{1}'", ReportEntity.FRptID, sheet.FSheetID));

            var forNum = 1;
            bool v_IsSuccess = true;
            bool v_IsAllowNextStep = true;
            // Points the shared calculation context at this sheet, so unqualified cell references
            // in every formula below resolve against it.
            CalcContext.ActivieSheetIndex = sheet.FIndex;
            foreach (DataRow row in sheetRelations)
            {
                string v_FORMULA = row["fformula"].ToString();
                string v_FCODE = row["fcode"].ToString();
                string v_FNAME = row["fname"].ToString();
                string v_FMESSAGE = row["fmessage"].ToString();
                string v_FCONTROLSTRENGTH = row["FCONTROLSTRENGTH"].ToString();

                this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("  {0}. 编码：{1} 名称:{2} ", "002407000001496", SubSystemType.KDSREPORT), forNum, v_FCODE, v_FNAME));

                Expression v_Expression = null;
                // Text before the first '|' is the comparison and text after it is the skip list.
                // For example, "A1:A3=B1:B3|2" gives the formula "A1:A3=B1:B3" and the skip list
                // "2". Empty pieces are dropped.
                string[] v_FormulaPair = SpliteFormulaPair(v_FORMULA);
                List<int> v_escapeVars = new List<int>();
                List<string> v_refCells = new List<string>();

                bool v_IsFormulaSuccess = true;
                try
                {
                    if (v_FormulaPair.Length > 1)
                    {
                        v_escapeVars = this.GetEscapeVar(v_FormulaPair[1]);
                    }
                    v_Expression = this.ParseExpression(v_FormulaPair.Length > 0 ? v_FormulaPair[0] : string.Empty);
                }
                catch (ParseException exc)
                {
                    v_IsSuccess = false;
                    v_IsAllowNextStep = false;
                    v_IsFormulaSuccess = false;
                    string invalidMessage = string.Format(ResManager.LoadKDString("    公式{0}不合法：{1}", "002407030020666", SubSystemType.KDSREPORT), v_FORMULA, exc.Message);
                    this.VerfiyMessage.AppendLine(invalidMessage);
                    v_FMESSAGE = invalidMessage;
                }

                if (v_IsFormulaSuccess)
                {
                    // 通过逃逸项，拆分为多条的对勾稽
                    var formulars =this.SpliteExpresstion(v_Expression, v_escapeVars, out v_refCells);

                    var hasVerfiyFailed = false;
                    foreach (var formular in formulars)
                    {
                        var result = this.VerifyFormulaInSheet(formular);
                        if (!result.Item1)
                        {
                            if (!hasVerfiyFailed)
                            {
                                hasVerfiyFailed = true;
                                this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    不满足勾稽关系的要求：{0}, 主要因为不能满足以下条件：", "002407030020667", SubSystemType.KDSREPORT), v_FORMULA));
                            }

                            this.VerfiyMessage.AppendLine();
                            this.VerfiyMessage.AppendLine(result.Item2);
                            v_IsFormulaSuccess = false;
                            v_IsSuccess = false;
                            // Only control strength "1" blocks the next step; any other value
                            // still marks the check as failed but leaves allow-next-step
                            // untouched.
                            if (v_FCONTROLSTRENGTH == "1") //有一条公式报错，即报表审核不通过， 做强控制
                            {
                                v_IsAllowNextStep = false;
                            }

                            continue;
                        }

                        this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    {0}, 检查通过。", "002407030020668", SubSystemType.KDSREPORT), v_FORMULA));
                    }

                    if (!v_IsFormulaSuccess)
                    {
                        if (v_FMESSAGE.Length > 0)
                        {
                            this.VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("   提示信息：{0}", "002407030020669", SubSystemType.KDSREPORT), v_FMESSAGE));
                        }
                    }                    
                }

                this.VerfiyMessage.AppendLine();
                forNum++;

                var verifyArgs = new RptVerifyInnerArgs();
                verifyArgs.SheetId = sheet.FSheetID.ToString();
                verifyArgs.FormulaName = v_FNAME;
                verifyArgs.FormulaCode = v_FCODE;
                verifyArgs.FormulaExpression = v_FORMULA;
                verifyArgs.FailMessage = v_FMESSAGE;
                verifyArgs.IsSuccess = v_IsFormulaSuccess;
                // Lists every cell the relation compared, sorted and comma-joined, so callers can
                // highlight them.
                verifyArgs.RangeList = string.Join(",", v_refCells.OrderBy(p => p).ToArray());
                this.VerifyResult.AddVerifyFormula(verifyArgs);
            }

            return new Tuple<bool, bool>(v_IsSuccess, v_IsAllowNextStep);
        }

        /// <summary>
        /// Evaluates one comparison and returns whether it holds, together with the log text for a
        /// failure. An exception during evaluation counts as a failure and is reported as an
        /// evaluation error rather than as left and right values.
        /// </summary>
        private Tuple<bool, string> VerifyFormulaInSheet(Expression expr)
        {
  
            Exception evalException = null;
            bool isBalance = false;
            StringBuilder messageInfo = new StringBuilder();

            try
            {
                expr.ReferenceValueProvider = this.RefValProvider;
                expr.FunctionsProvider = this.Functions;
                // The whole expression is expected to yield a boolean because ParseExpression
                // required a comparison operator at the root.
                isBalance = Convert.ToBoolean(expr.Evaluate());                
            }
            catch (Exception ex)
            {
                evalException = ex;
            }

            if (evalException != null || !isBalance)
            {
                isBalance = false;
                messageInfo.AppendLine(string.Format("    {0}", expr.ExpressionText));

                if (evalException == null)
                {
                    // Only a false comparison reaches here, so the root node is the relational
                    // operator and both operand results were already computed by Evaluate.
                    var leftAndRightExpression = GetLeftRightExpression(expr.ExpressionText, expr.ParsedTree);
                    BinaryExpression biExpr = expr.ParsedExpression as BinaryExpression;

                    messageInfo.AppendLine(string.Format(ResManager.LoadKDString("    左表达式：{0}={1}", "002407030020670", SubSystemType.KDSREPORT), leftAndRightExpression[0], biExpr.LeftExpression.ExpressionResult));
                    messageInfo.AppendLine(string.Format(ResManager.LoadKDString("    右表达式：{0}={1}", "002407030020671", SubSystemType.KDSREPORT), leftAndRightExpression[1], biExpr.RightExpression.ExpressionResult));
                }
                else
                {
                    messageInfo.AppendLine(string.Format(ResManager.LoadKDString("    该公式审核发生错误：{0}", "002407030020672", SubSystemType.KDSREPORT), expr.ExpressionText));
                }
            }

            return new Tuple<bool, string>(isBalance, messageInfo.ToString());
        }

        /// <summary>
        /// Parses the formula in upper case and accepts it only when the root node is a single
        /// comparison with no further comparison nested below it. Every error, including unexpected
        /// exceptions, is rethrown as ParseException so that the single catch in VerifyInSheet
        /// handles them all.
        /// </summary>
        private Expression ParseExpression(string formula)
        {
            Expression rptExpr = null;
            string parseErrMsg = string.Empty;
            try
            {
                rptExpr = new Expression(formula.ToUpperInvariant());

                if (!CheckRelationOperator(rptExpr.ParsedTree))
                {
                    parseErrMsg = ResManager.LoadKDString("公式未包含有效比较符号(=,==,!=,<>,>,>=,<,<=)！", "002407030020673", SubSystemType.KDSREPORT);
                }
                // 公式存在多个关系运算符报错
                else if (CheckMultRelationOperator(rptExpr.ParsedTree))
                {
                    parseErrMsg = ResManager.LoadKDString("公式存在多个比较符号(=,==,!=,<>,>,>=,<,<=)！", "002407030020674", SubSystemType.KDSREPORT);
                }
            }
            catch (ParseException parseExc)
            {
                parseErrMsg = parseExc.Message;
            }
            catch (Exception exc)
            {
                parseErrMsg = exc.Message;
            }

            if (!string.IsNullOrWhiteSpace(parseErrMsg))
            {
                throw new ParseException(parseErrMsg);
            }

            return rptExpr;
        }

        private string[] SpliteFormulaPair(string expression)
        {
            return expression.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Turns a comma-separated skip list into row numbers. A plain number is kept as is, and
        /// "a:b" adds every number from a to b, so "3:5,8" gives 3, 4, 5, 8. A reversed range such
        /// as "5:3" adds nothing, and a token whose parts the integer check rejects throws
        /// ParseException.
        /// </summary>
        private List<int> GetEscapeVar(string escapeStr)
        {
            var varStrs = escapeStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> vars = new List<int>();

            for (int i = 0; i < varStrs.Length; i++)
            {
                if (Kingdee.BOS.KDSReportCommon.Util.Tools.IsValidAboveZeroInteger(varStrs[i]))
                {
                    vars.Add(Convert.ToInt32(varStrs[i]));
                }
                else
                {
                    // 包含冒号，则为范围
                    var subVars = varStrs[i].Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                    int beginIndex;
                    if (Kingdee.BOS.KDSReportCommon.Util.Tools.IsValidAboveZeroInteger(subVars[0]))
                    {
                        beginIndex = Convert.ToInt32(subVars[0]);
                    }
                    else
                    {
                        throw new ParseException(string.Format(ResManager.LoadKDString("未能识别字符{0}!", "002407030020675", SubSystemType.KDSREPORT), varStrs[i]));
                    }

                    int endIndex;
                    if (subVars.Length > 1)
                    {
                        if (Kingdee.BOS.KDSReportCommon.Util.Tools.IsValidAboveZeroInteger(subVars[subVars.Length - 1]))
                        {
                            endIndex = Convert.ToInt32(subVars[subVars.Length - 1]);
                        }
                        else
                        {
                            throw new ParseException(string.Format(ResManager.LoadKDString("未能识别字符{0}!", "002407030020675", SubSystemType.KDSREPORT), varStrs[i]));
                        }
                    }
                    else
                    {
                        endIndex = beginIndex;
                    }

                    for (int j = beginIndex; j <= endIndex; j++)
                    {
                        vars.Add(j);
                    }
                }
            }

            return vars;
        }

        /// <summary>
        /// True only when the node itself is one of the six comparison kinds; its children are not
        /// inspected.
        /// </summary>
        private bool CheckRelationOperator(ExpressionTree tree)
        {
            bool succeed = false;
            switch (tree.Type)
            {
                case ExpressionTreeNodeType.Equal:                 //=, ==
                case ExpressionTreeNodeType.NotEqual:              //!=, <>
                case ExpressionTreeNodeType.Greater:
                case ExpressionTreeNodeType.GreaterOrEqual:        //>, >=
                case ExpressionTreeNodeType.Lesser:
                case ExpressionTreeNodeType.LesserOrEqual:         //<, <=
                    succeed = true;
                    break;
                default:
                    break;
            }
            return succeed;
        }

        /// <summary>
        /// Depth-first search below the given node, excluding the node itself, that stops at the
        /// first comparison found. Called on the root, it detects a second comparison such as one
        /// nested inside an operand.
        /// </summary>
        private bool CheckMultRelationOperator(ExpressionTree tree)
        {
            bool hasCheck = false;
            foreach (var children in tree.Children)
            {
                hasCheck = CheckRelationOperator(children);

                if (!hasCheck)
                {
                    hasCheck = CheckMultRelationOperator(children);
                }

                if (hasCheck)
                {
                    break;
                }
            }

            return hasCheck;
        }

        /// <summary>
        /// Expands range references into parallel cell comparisons. With ranges sorted by
        /// descending text position, piece k replaces every range with its k-th cell, from right to
        /// left, so an earlier substitution never shifts the offsets of those still to replace.
        /// Pieces whose position in the leftmost range falls on a skipped row are left out. The
        /// loop ends as soon as any range runs out of cells, so the shortest range sets the count.
        /// </summary>
        private List<Expression> SpliteExpresstion(Expression baseExpr, List<int> escapeVar,out List<string> refCells)
        {
            List<Tuple<int, int, string[]>> rangeMaps = new List<Tuple<int, int, string[]>>();
            this.SpliteExpressionRange(baseExpr.ParsedTree, rangeMaps);

            List<Expression> resultExprs = new List<Expression>();
            refCells = new List<string>();
            // With no ranges, the original expression is checked as is, and its references are the
            // cells reported.
            if (rangeMaps.Count <= 0)
            {
                resultExprs.Add(baseExpr);
                refCells = baseExpr.References.ToList();
            }
            else
            {
                var found = false;
                var forCount = 0;
                var cellCalTexts = new List<string>();
                var spliteRanges = rangeMaps.OrderByDescending(p => p.Item1);
                // Skip positions come from the leftmost range only, since Last of the descending
                // order is the smallest start position. For example, "A1:A3=B1:B3|2" gives pieces
                // "A1=B1" and "A3=B3" if the ranges enumerate as A1..A3 and B1..B3.
                int[] escapIndexes = GetEscapeRangeIndex(spliteRanges.Last(), escapeVar);

                do
                {
                    if (!escapIndexes.Any(p => p == forCount))
                    {
                        var cellCalText = baseExpr.ExpressionText;
                        foreach (var item in spliteRanges)
                        {
                            var rangeRefs = item.Item3;
                            if (rangeRefs.Length <= forCount)
                            {
                                found = true;
                                break;
                            }
                            // Positions and lengths were taken from the parse of this same
                            // upper-cased text, which is why the base expression's text is the one
                            // rewritten.
                            cellCalText = string.Format("{0}{1}{2}", cellCalText.Substring(0, item.Item1), rangeRefs[forCount], cellCalText.Substring(item.Item1 + item.Item2));
                        }

                        if (!found)
                        {
                            cellCalTexts.Add(cellCalText);
                            refCells.AddRange(spliteRanges.Select(p => p.Item3[forCount]));
                        }
                    }

                    forCount++;
                }
                while (!found);

                foreach (var text in cellCalTexts)
                {
                    resultExprs.Add(new Expression(text));
                }
                // Single cells outside the ranges are compared in every piece.
                refCells.AddRange(baseExpr.References.Except(rangeMaps.SelectMany(p => p.Item3)));
            }

            return resultExprs;
        }

        /// <summary>
        /// Collects each range reference as its start position, the length of its range text and
        /// its enumerated cell names. It does not descend into range or single-cell nodes, and
        /// other nodes are searched through their children.
        /// </summary>
        private void SpliteExpressionRange(ExpressionTree tree, List<Tuple<int, int, string[]>> rangeMaps)
        {
            switch (tree.Type)
            {
                case ExpressionTreeNodeType.SingleReference:
                    break;
                case ExpressionTreeNodeType.RangeReference:                    
                    
                    List<ReferenceExpression> referenceCell = null;
                    var rangeText = tree.Children[0].Text;
                    referenceCell = ReferenceRangeExpression.EnumerateRange(rangeText);
                    var referenceCellNames = referenceCell.Select(cell => cell.Name).ToArray();
                    rangeMaps.Add(new Tuple<int, int, string[]>(tree.StartPosition, rangeText.Length, referenceCellNames));
                    break;
                default:
                    foreach (var children in tree.Children)
                    {
                        SpliteExpressionRange(children, rangeMaps);
                    }                    
                    break;
            }
        }

        /// <summary>
        /// Returns the positions in the range's cell list whose first run of digits equals a
        /// skipped row number. With cells A1, A2, A3 and skip list [2], it returns [1]. A name
        /// without digits is never skipped.
        /// </summary>
        private int[] GetEscapeRangeIndex(Tuple<int, int, string[]> baseMap, List<int> escapeVar)
        {

            List<int> escapInde = new List<int>();

            var index = 0;
            foreach (string str in baseMap.Item3)
            {
                Match regMat = Regex.Match(str, @"\d+");
                var escapeMatchCell = regMat.Success && escapeVar.Any(p => p == Convert.ToInt32(regMat.Value));
                if (escapeMatchCell)
                {
                    escapInde.Add(index);                   
                }

                index++;
            }

            return escapInde.ToArray();
        }

        /// <summary>
        /// Splits the formula text around the root operator's span. For "A1&gt;=B1", with the
        /// operator at position 2 and text "&gt;=", it gives "A1" and "B1".
        /// </summary>
        private string[] GetLeftRightExpression(string expr, ExpressionTree tree)
        {
            var left = expr.Substring(0, tree.StartPosition);
            var right = expr.Substring(tree.StartPosition + tree.Text.Length);

            return new string[] { left, right };
        }
    }
}
