/*
 * Checks a report's relations between item values and writes a readable verdict for each one.
 * Verify registers an ITEM function over RelationItemData, then hands each row of VerifyRelations
 * to VerifyItemRelation, which joins the left expression, operator and right expression, evaluates
 * the result, and retries a failed comparison with rounding and the row's error range. A relation
 * whose item references find no data row passes without being reported. For a failed relation, the
 * ITEM calls on each side are collected and located by report, sheet and cell. All text goes into
 * one StringBuilder and all outcomes into one result object, both created in the constructor, so a
 * second Verify on the same instance keeps appending to them.
 */
using Kingdee.BOS.App.KDSCaculateService.Recalculate;
using Kingdee.BOS.KDSReportCommon.Exceptions;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Verify;
using Kingdee.BOS.Orm.DataModel;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.KDSReportEntity.ReportFormula;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;

namespace Kingdee.BOS.App.KDSCaculateService.Verification
{
    /// <summary>
    /// 报表的勾稽关系检查
    /// </summary>
    public class KDSVerifyReportItem : IKDSVerifyReportRelation
    {
        /// <summary>
        /// Replaced on every Verify call by a new factory instance, so a value set by the caller
        /// beforehand is not used.
        /// </summary>
        public KDSFunctionFactory Functions { get; set; }
        private ReferenceValuesProvider RefValProvider { get; set; }
        private KDSCalContext CalcContext { get; set; }
        /// <summary>
        /// Collects the whole message across all relations; VerifyResult.Message is taken from it
        /// only at the end of Verify.
        /// </summary>
        private StringBuilder VerfiyMessage { get; set; }
        private RptVerifyItemResult VerifyResult { get; set; }

        /// <summary>
        /// Key under which the item function is registered, and the upper-cased name that
        /// GetItemExpressions matches when it collects item calls.
        /// </summary>
        private const string ITEM = "ITEM";

        /// <summary>
        /// The message builder and the result object are created only here, not per Verify call.
        /// </summary>
        public KDSVerifyReportItem()
        {
            CalcContext = new KDSCalContext();
            RefValProvider = new ReferenceValuesProvider(CalcContext);
            VerfiyMessage = new StringBuilder();
            VerifyResult = new RptVerifyItemResult();
        }

        /// <summary>
        /// 报表标题
        /// </summary>
        public string ReportTitle { get; set; }
        /// <summary>
        /// 账簿名称
        /// </summary>
        public string AcctSystemName { get; set; }
        /// <summary>
        /// 核算组织
        /// </summary>
        public string OrgName { get; set; }
        /// <summary>
        /// 年
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// 期间
        /// </summary>
        public int Period { get; set; }
        /// <summary>
        /// 周期
        /// </summary>
        public string CycleName { get; set; }
        /// <summary>
        /// 币别
        /// </summary>
        public string CurrencyName { get; set; }
        /// <summary>
        /// 当前报表
        /// </summary>
        public EKDReport ReportEntity { get; set; }
        /// <summary>
        /// 报表项目葛霞关系
        /// </summary>
        public DataTable VerifyRelations { get; set; }

        /// <summary>
        /// 报表对应的项目值数据集
        /// </summary>
        public DataTable RelationItemData { get; set; }

        /// <summary>
        /// 保留原始小数点位数
        /// </summary>
        public int DecimalPlaces { get; set; }

        /// <summary>
        /// 检查报表勾稽关系的接口，子类只需要实现该接口即可进行报表的勾稽检查
        /// </summary>
        /// <param name="ctx"></param>
        public IRptVerifyResult Verify(Context ctx)
        {
            this.Functions = KDSFunctionFactory.GetNewInstance(ctx);
            VerifyResult.AcctSystemName = this.AcctSystemName;
            VerifyResult.OrgName = this.OrgName;
            VerifyResult.Year = this.Year;
            VerifyResult.Period = this.Period;
            VerifyResult.CurrencyName = this.CurrencyName;
            VerifyResult.CycleName = this.CycleName;
            VerfiyMessage.AppendLine(ResManager.LoadKDString("报表项目勾稽关系检查结果", "002407030020676", SubSystemType.KDS));
            VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("报表信息：{0}", "002407030020660", SubSystemType.KDS), this.ReportTitle));
            VerfiyMessage.AppendLine("");
            // Year and Period are put in the current thread's named data slots, so code running on
            // this thread during evaluation can read them; they remain there after Verify returns.
            var yearSlot = Thread.GetNamedDataSlot("Year");
            Thread.SetData(yearSlot, this.Year);
            var periodSlot = Thread.GetNamedDataSlot("Period");
            Thread.SetData(periodSlot, this.Period);
            bool result = true;  //最终的验证结果
            bool allowNextStep = true;  //是否检查通过
            // With no item data rows, no relation is checked and the run reports passed with the
            // next step allowed. Otherwise RelationItemData needs the columns ItemNumber, Year,
            // Period, ItemDataTypeNumber, RptID, SheetID, RptTitle, SheetName, Row and Column,
            // which later lookups read.
            if (RelationItemData.Rows.Count > 0)
            {
                // The ITEM function reads its values from ItemSourceData, so an existing
                // registration is pointed at this report's data instead of being added a second
                // time.
                if (!Functions.Functions.ContainsKey(ITEM))
                {
                    var itemFunc = new ItemFormulaFunction
                    {
                        ItemSourceData = RelationItemData,
                    };
                    Functions.AddFunctionInfo(ITEM, itemFunc);
                }
                else
                {
                    ((ItemFormulaFunction)this.Functions.GetFunction(ITEM)).ItemSourceData = RelationItemData;
                }
                // Used only to number relations in the message (index + 1); it advances for
                // skipped relations too, so the printed numbers can have gaps.
                int i = 0;
                foreach (DataRow dr in VerifyRelations.Rows)
                {
                    // Item1 is whether the relation passed, Item2 is whether it still allows the
                    // next step.
                    var relationResult = VerifyItemRelation(i, dr);
                    var relationPassed = relationResult.Item1;
                    var relationAllowNextStep = relationResult.Item2;
                    // Both flags latch: once a relation sets one to false it stays false, yet
                    // every remaining relation is still checked and reported.
                    if (result)
                    {
                        result = relationPassed;
                    }
                    if (allowNextStep)
                    {
                        allowNextStep = relationAllowNextStep;
                    }
                    i++;
                }
            }
            VerfiyMessage.AppendLine("");
            VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("报表项目勾稽关系检查结果：{0}", "002407030020677", SubSystemType.KDS),
                result ? ResManager.LoadKDString("通过", "002407030020662", SubSystemType.KDS) : ResManager.LoadKDString("不通过", "002407030020663", SubSystemType.KDS)));
            VerifyResult.Message = VerfiyMessage.ToString();
            VerifyResult.IsSuccess = result;
            VerifyResult.IsAllowNextStep = allowNextStep;
            return VerifyResult;
        }

        /// <summary>
        /// 验证项目勾稽关系
        /// </summary>
        /// <param name="index"></param>
        /// <param name="dr"></param>
        private Tuple<bool, bool> VerifyItemRelation(int index, DataRow dr)
        {
            bool result = true;    //公式检查是否通过
            bool allowNextStep = true;    //检查公式是否发生严重错误
            // VerifyRelations rows must supply FName, FNumber, FLExpress, FRExpress,
            // FRelationOperator, FErrorRange, FPromptMsg and FCONTROLSTRENGTH.
            var relationFormula = string.Format("{0}", dr["FName"]);   //公式名称
            var relationFormulaCode = string.Format("{0}", dr["FNumber"]);   //公式编码
            var leftexpress = string.Format("{0}", dr["FLExpress"]);   //左表达式
            var rightexpress = string.Format("{0}", dr["FRExpress"]);   //右表达式
            var relationopertor = dr["FRelationOperator"].ToString();   //关系运算符
            // This conversion sits outside both try blocks, so a DBNull or non-numeric error range
            // throws out of Verify.
            var errorRange = Convert.ToDecimal(dr["FErrorRange"]);  //误差范围
            // The parts are joined without spaces, e.g. "A", ">=", "B" gives "A>=B", so the
            // operator must be text the expression parser reads as a relation.
            var relationexpress = string.Format("{0}{1}{2}", leftexpress, relationopertor, rightexpress);   //关系表达式
            var promptMsg = string.Format("{0}", dr["FPromptMsg"]);   //不通过时的提示信息
            var controlstrength = string.Format("{0}", dr["FCONTROLSTRENGTH"]);  //控制强度
            // These stay empty unless the relation fails on its values; they are still passed to
            // the result entry.
            ConcurrentDictionary<string, string> leftdetail = new ConcurrentDictionary<string, string>();
            ConcurrentDictionary<string, string> rightdetail = new ConcurrentDictionary<string, string>();
            string leftInfo = "";
            string rightInfo = "";
            Expression fexpress = null;
            try
            {
                fexpress = new Expression(relationexpress);
                // Returning here adds no line to the message and no entry to VerifyResult, so
                // relations without data leave no trace in the output.
                if (!IsRelationHaveValue(fexpress.ParsedTree))
                {
                    //只要有一项不存在没有计算（没有输入数据），则认为符合勾稽关系
                    return new Tuple<bool, bool>(true, true);
                }
                VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("  {0}.报表项目勾稽关系检查  编码：{1} 名称：{2}", "002407030020678", SubSystemType.KDS), index + 1, relationFormulaCode, relationFormula));
            }
            catch (ParseException ex)
            {
                // The header is written here as well because the parse failed before the normal
                // header line was reached.
                VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("  {0}.报表项目勾稽关系检查  编码：{1} 名称：{2}", "002407030020678", SubSystemType.KDS), index + 1, relationFormulaCode, relationFormula));
                VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    公式{0}不合法：{1}", "002407030020666", SubSystemType.KDS), relationexpress, ex.Message));
                // A formula that cannot be parsed fails and blocks the next step, and no result
                // entry is added for it.
                return new Tuple<bool, bool>(false, false);

            }
            Exception evalException = null;
            try
            {
                // The provider must be set before Evaluate, so that ITEM calls resolve to the
                // function registered in Verify.
                fexpress.FunctionsProvider = this.Functions;
                // An exception from Evaluate or from the boolean conversion is kept in
                // evalException rather than thrown, and is handled below.
                result = Convert.ToBoolean(fexpress.Evaluate());
            }
            catch (Exception ex)
            {
                evalException = ex;
            }
            // Evaluate may report false only because of tiny differences, so the two sides are
            // compared again with rounding and the tolerance before the rule is judged failed.
            // Sides found equal pass only a comparison that admits equality (=, >=, <=).
            if (evalException != null || !result)    //不通过
            {
                if (evalException == null)
                {
                    //只有左右表达式计算结果不一样时才会产生不通过
                    var relationExp = (fexpress.ParsedExpression as BinaryExpression);
                    //左右表达式
                    var leftValue = Convert.ToDecimal(relationExp.LeftExpression.ExpressionResult);
                    var rightValue = Convert.ToDecimal(relationExp.RightExpression.ExpressionResult);
                    // DecimalPlaces of zero or less skips rounding. With 2 places, 100.004 and
                    // 99.996 both become 100.00, so the difference is 0.
                    if (DecimalPlaces > 0)
                    {
                        leftValue = MathUtil.Round(leftValue, DecimalPlaces, RoundMode.MidpointRounding);
                        rightValue = MathUtil.Round(rightValue, DecimalPlaces, RoundMode.MidpointRounding);
                    }
                    var difference = Math.Abs(leftValue - rightValue);
                    // Only the root node's type decides whether equality counts as meeting the
                    // relation.
                    var admitsEqual = fexpress.ParsedTree.Type == ExpressionTreeNodeType.Equal || fexpress.ParsedTree.Type == ExpressionTreeNodeType.GreaterOrEqual || fexpress.ParsedTree.Type == ExpressionTreeNodeType.LesserOrEqual;
                    if (difference == 0 && admitsEqual)
                    {
                        result = true;
                    }
                    else if (difference != 0 && errorRange > 0 && difference <= errorRange)
                    {
                        result = true;
                    }
                    else
                    {
                        // Reached both when the difference exceeds the range and when the sides
                        // are equal but the operator excludes equality.
                        VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    不满足勾稽关系的要求：{0}", "002407030020679", SubSystemType.KDS), relationexpress));
                        VerfiyMessage.AppendLine(" ");
                        // When rounding applied, the shown value is the rounded one, not the raw
                        // evaluation result.
                        leftInfo = string.Format(ResManager.LoadKDString("    左表达式：{0}={1}", "002407030020670", SubSystemType.KDS), leftexpress, leftValue.TrimDecimalZero());   //左表达式
                        VerfiyMessage.AppendLine(leftInfo);
                        // Collects the ITEM calls on this side, looks each one up in the item
                        // data, and keeps per-call details for both the message and the result
                        // entry.
                        var leftItems = GetItemDetailInfo(GetItemExpressions(relationExp.LeftExpression));
                        leftdetail = GetExpressionDetailMessage(leftItems);
                        VerfiyMessage.AppendLine(GetItemDetailMessage(leftItems));

                        rightInfo = string.Format(ResManager.LoadKDString("    右表达式：{0}={1}", "002407030020671", SubSystemType.KDS), rightexpress, rightValue.TrimDecimalZero());   //右表达式
                        VerfiyMessage.AppendLine(rightInfo);
                        var rightItems = GetItemDetailInfo(GetItemExpressions(relationExp.RightExpression));
                        rightdetail = GetExpressionDetailMessage(rightItems);
                        VerfiyMessage.AppendLine(GetItemDetailMessage(rightItems));
                        // Prints the absolute difference of the possibly rounded sides next to the
                        // configured range.
                        VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    绝对误差为：左表达式-右表达式 = {0} > 误差范围 {1}", "002407030026368", SubSystemType.KDS),
                            difference.TrimDecimalZero(), errorRange));
                        VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    错误提示：{0}", "002407030020681", SubSystemType.KDS), promptMsg));
                        result = false;
                        // Only the text "1" blocks the next step; any other strength records the
                        // failure but still allows it.
                        if (controlstrength == "1")    //严重错误
                        {
                            allowNextStep = false;
                        }
                    }
                }
                else    //表达式计算错误
                {
                    // No side values or item details exist after an evaluation error, so both
                    // sides are shown with the error text instead.
                    leftInfo = string.Format(ResManager.LoadKDString("    左表达式：{0}={1}", "002407030020670", SubSystemType.KDS), leftexpress, ResManager.LoadKDString("计算错误", "002407030020682", SubSystemType.KDS));   //左表达式
                    rightInfo = string.Format(ResManager.LoadKDString("    右表达式：{0}={1}", "002407030020671", SubSystemType.KDS), rightexpress, ResManager.LoadKDString("计算错误", "002407030020682", SubSystemType.KDS));   //右表达式

                    VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    计算错误：{0}", "002407030020683", SubSystemType.KDS), evalException.Message));
                    result = false;
                    // An evaluation error always blocks the next step, whatever the control
                    // strength.
                    allowNextStep = false;
                }
            }
            //最终检查通过
            if (result)
            {
                // Printed for a direct pass and for a pass gained by rounding or by the tolerance.
                VerfiyMessage.AppendLine(string.Format(ResManager.LoadKDString("    检查通过", "002407030020684", SubSystemType.KDS), new object[0]));
            }
            VerfiyMessage.AppendLine("");
            // One entry is added for each relation that parsed and found data, whether it passed
            // or failed.
            var argF = new RptVerifyItemArgs
            {
                FormulaCode = relationFormulaCode,
                FormulaName = relationFormula,
                FormulaExpression = relationexpress,
                FailMessage = promptMsg,
                IsSuccess = result,
                LeftExpressionInfo = leftInfo,
                RightExpressionInfo = rightInfo,
                LeftExprDetailInfo = leftdetail,
                RightExprDetailInfo = rightdetail,
            };

            VerifyResult.AddVerifyFormula(argF);
            return new Tuple<bool, bool>(result, allowNextStep);
        }

        /// <summary>
        /// 计算关系表达式中实际参与关系运算的项目值是否存在值
        /// 这么处理的原因是关系中的项目值不一定是必输项，比如明细表项目
        /// 在输入数据时可能并没有输入数据，则统计表账户本项金额等与明细表项目值的合计等只能认为符合勾稽关系、
        /// </summary>
        /// <param name="parsedtree"></param>
        /// <returns></returns>
        private bool IsRelationHaveValue(ExpressionTree parsedtree)
        {
            // Only the children of the given node are examined, walking depth first and stopping
            // at the first item reference without data.
            bool result = true;
            foreach (var ef in parsedtree.Children)
            {
                // Nodes of type 10 are read as item references with four children: item number,
                // year, period and data type, in that order.
                if (ef.Type == 10)
                {
                    var itemNumber = ef.Children[0].Text.Trim('\"');
                    // Year and period are read from the literal text of the node, so they must be
                    // integer literals here.
                    var year = Convert.ToInt32(ef.Children[1].Text);
                    var period = Convert.ToInt32(ef.Children[2].Text);
                    var itemDataType = ef.Children[3].Text.Trim('\"');
                    var dr = GetItemDataRow(itemNumber, year, period, itemDataType);
                    if (dr.Length <= 0)
                    {
                        result = false;
                    }
                }
                else
                {
                    // Any other node is searched recursively, so item references nested inside
                    // operators or functions are also checked.
                    result = this.IsRelationHaveValue(ef);
                }
                if (!result)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取项目对应的数据行
        /// </summary>
        /// <param name="itemNumber"></param>
        /// <param name="year"></param>
        /// <param name="period"></param>
        /// <param name="itemDataTypeNumber"></param>
        /// <returns></returns>
        private DataRow[] GetItemDataRow(string itemNumber, int year, int period, string itemDataTypeNumber)
        {
            // Values of zero or less are offsets from the report's own year and period. With
            // Period 5, an argument of 0 gives 5, -1 gives 4 and 3 stays 3; there is no wrap into
            // another year.
            year = year > 0 ? year : year + this.Year;
            period = period > 0 ? period : period + this.Period;
            StringBuilder sb = new StringBuilder();
            // Builds a DataTable.Select filter; the string values are quoted and escaped, while
            // year and period are plain integers.
            sb.AppendLine(string.Format("ItemNumber = '{0}' And Year = {1} ", EscapeFilterValue(itemNumber), year));
            sb.AppendLine(string.Format("And Period = {0} And ItemDataTypeNumber = '{1}'", period, EscapeFilterValue(itemDataTypeNumber)));
            return this.RelationItemData.Select(sb.ToString());
        }

        /// <summary>
        /// 转义筛选条件中的字符串值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeFilterValue(string value)
        {
            // DataTable filter strings escape a single quote by doubling it; null is returned
            // unchanged and formats as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Locates one ITEM call in the item data and describes where its value sits: report title,
        /// sheet name and cell.
        /// </summary>
        private ItemDetailInfo GetItemFormulaAddress(FunctionExpression itemFunc)
        {
            StringBuilder sb = new StringBuilder();
            // Uses the arguments' evaluated results rather than their source text, so Evaluate
            // must have run on the expression first.
            var itemNumber = ((itemFunc.Expressions[0].ExpressionResult).ToString()).Trim('\"');
            var year = Convert.ToInt32(itemFunc.Expressions[1].ExpressionResult);
            var period = Convert.ToInt32(itemFunc.Expressions[2].ExpressionResult);
            var valueType = ((itemFunc.Expressions[3].ExpressionResult).ToString()).Trim('\"');
            var itemRows = this.GetItemDataRow(itemNumber, year, period, valueType);
            string reportId = string.Empty;
            string sheetID = string.Empty;
            // Only the first matching row is used; with no match the ids and the address text stay
            // empty.
            if (itemRows.Length > 0)
            {
                var item = itemRows[0];
                reportId = item["RptID"].ToString();
                sheetID = item["SheetID"].ToString();
                var reportName = item["RptTitle"].ToString();
                sb.AppendFormat(ResManager.LoadKDString("    所在位置：{0}", "002407030020685", SubSystemType.KDS), reportName);
                sb.AppendFormat(ResManager.LoadKDString("    表页名称：{0}", "002407030020686", SubSystemType.KDS), item["SheetName"]);
                var row = Convert.ToInt32(item["Row"]);
                var col = Convert.ToInt32(item["Column"]);
                // The column number goes through Tools.ConvertFrom26, and the stored row is
                // shifted by one to form the cell name.
                sb.AppendFormat(ResManager.LoadKDString("    单元格名称：{0}{1}", "002407030020687", SubSystemType.KDS), Tools.ConvertFrom26(col), (row + 1));
            }
            var itemDetail = new ItemDetailInfo
            {
                ReportId = reportId,
                SheetId = sheetID,
                CellAddrInfo = sb.ToString(),
            };
            return itemDetail;
        }

        /// <summary>
        /// For each ITEM call, rebuilds its call text with its value and joins it with the cell
        /// location into a detail message.
        /// </summary>
        private List<ItemDetailInfo> GetItemDetailInfo(List<FunctionExpression> itemFuncs)
        {
            List<ItemDetailInfo> items = new List<ItemDetailInfo>();
            foreach (var item in itemFuncs)
            {
                List<string> argslist = new List<string>();
                foreach (var arg in item.Expressions)
                {
                    // Each argument is cast to a value expression, so item arguments are expected
                    // to be literals; string arguments get their quotes back.
                    var argValue = (ValueExpression)arg;
                    if (argValue.ExpressionType == ValueExpressionType.String)
                    {
                        argslist.Add(string.Format("\"{0}\"", argValue.Text));
                    }
                    else
                    {
                        argslist.Add(argValue.Text);
                    }
                }
                // A non-numeric result counts as 0 here.
                var resvalue = StringUtils.IsNumeric(item.ExpressionResult.ToString()) ? Convert.ToDecimal(item.ExpressionResult.ToString()) : 0;
                // A non-zero numeric value is shown through TrimDecimalZero; a zero or non-numeric
                // value is shown as the raw result.
                string itemExpress = string.Format("    {0}({1})={2}", item.Name, string.Join(",", argslist), resvalue != 0 ? resvalue.TrimDecimalZero() : item.ExpressionResult);
                var itemDetailInfo = this.GetItemFormulaAddress(item);
                itemDetailInfo.ItemExpression = itemExpress;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(itemExpress);
                sb.Append(itemDetailInfo.CellAddrInfo);
                sb.AppendLine("");
                itemDetailInfo.DetailMessage = sb.ToString();
                items.Add(itemDetailInfo);
            }
            return items;
        }

        /// <summary>
        /// Builds the per-side detail map keyed by call text, with values formatted as
        /// "reportId|sheetId|detail".
        /// </summary>
        private ConcurrentDictionary<string, string> GetExpressionDetailMessage(List<ItemDetailInfo> itemDetails)
        {
            ConcurrentDictionary<string, string> resuct = new ConcurrentDictionary<string, string>();
            foreach (var item in itemDetails)
            {
                // When the same item call appears twice on one side, only its first detail is
                // kept.
                if (!resuct.ContainsKey(item.ItemExpression))
                {
                    resuct.TryAdd(item.ItemExpression, string.Format("{0}|{1}|{2}", item.ReportId, item.SheetId, item.DetailMessage));
                }
            }
            return resuct;
        }

        /// <summary>
        /// Joins the detail messages of one side into message text, indenting each by four spaces.
        /// </summary>
        private string GetItemDetailMessage(List<ItemDetailInfo> itemDetails)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in itemDetails)
            {
                sb.AppendLine(string.Format("    {0}", item.DetailMessage));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取表达式中的项目公式
        /// </summary>
        /// <param name="expr"></param>
        /// <returns></returns>
        private List<FunctionExpression> GetItemExpressions(BaseExpression expr)
        {
            // Returns the ITEM calls in left-to-right order.
            List<FunctionExpression> itemexpressions = new List<FunctionExpression>();
            var expressionType = expr.GetType();
            // Types are compared exactly, so only binary expressions are searched further; ITEM
            // calls inside other functions' arguments or other expression types are not collected.
            if (expressionType == typeof(BinaryExpression))   //二元表达式
            {
                var tvalue = expr as BinaryExpression;
                var left = GetItemExpressions(tvalue.LeftExpression);
                var right = GetItemExpressions(tvalue.RightExpression);
                itemexpressions.AddRange(left);
                itemexpressions.AddRange(right);
            }
            else if (expressionType == typeof(FunctionExpression))     //函数表达式
            {
                var fe = expr as FunctionExpression;
                // The name match ignores case, so "item" and "ITEM" are both collected.
                if (fe.Name.ToUpperInvariant() == ITEM)
                {
                    itemexpressions.Add(fe);
                };
            }
            return itemexpressions;
        }

        /// <summary>
        /// 项目详细信息
        /// </summary>
        private class ItemDetailInfo
        {
            /// <summary>
            /// 报表编码
            /// </summary>
            public string ReportId { get; set; }

            /// <summary>
            /// 表页编码
            /// </summary>
            public string SheetId { get; set; }

            /// <summary>
            /// 项目表达式
            /// </summary>
            public string ItemExpression { get; set; }

            /// <summary>
            /// 单元格坐标信息
            /// </summary>
            public string CellAddrInfo { get; set; }

            /// <summary>
            /// 项目验证详细信息
            /// </summary>
            public string DetailMessage { get; set; }
        }
    }
}
