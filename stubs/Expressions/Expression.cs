// Stand-in for the platform formula engine (Kingdee.BOS.KDSReportEntity.Expressions): the parsed
// formula, its nodes and parse tree. The parser is in Parser.cs, evaluation in Evaluator.cs.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.KDSReportEntity.Expressions
{
    /// <summary>
    /// A formula, parsed when it is made: numbers, "strings", calls, cell references and ranges,
    /// + - * /, unary minus, parentheses and the comparisons = == &lt;&gt; != &gt; &gt;= &lt; &lt;=.
    /// A leading "=" is skipped. Bad syntax throws ParseException.
    /// </summary>
    public class Expression
    {
        public Expression(string expressionText)
            : this(expressionText, null)
        {
        }

        public Expression(string expressionText, FunctionsProvider functionsProvider)
        {
            ExpressionText = expressionText;
            FunctionsProvider = functionsProvider;
            ExpressionParser parser = new ExpressionParser(expressionText);
            ExpressionTree tree;
            ParsedExpression = parser.Parse(out tree);
            ParsedTree = tree;
            ListFunctions = parser.Functions;
            References = parser.References;
        }

        /// <summary>
        /// The text as given; the tree's StartPosition values are offsets into it.
        /// </summary>
        public string ExpressionText { get; private set; }

        public BaseExpression ParsedExpression { get; private set; }

        public ExpressionTree ParsedTree { get; private set; }

        /// <summary>
        /// Every call, nested ones included, in the order they start in the text.
        /// </summary>
        public List<FunctionExpression> ListFunctions { get; private set; }

        /// <summary>
        /// The cells referenced, upper case without "$", ranges expanded, each once, in text order.
        /// </summary>
        public IEnumerable<string> References { get; private set; }

        public FunctionsProvider FunctionsProvider { get; set; }

        public ReferenceValuesProvider ReferenceValueProvider { get; set; }

        /// <summary>
        /// Evaluates with FunctionsProvider and ReferenceValueProvider; every node keeps its result.
        /// </summary>
        public object Evaluate()
        {
            ExpressionEvaluator evaluator = new ExpressionEvaluator();
            evaluator.FunctionProvider = FunctionsProvider;
            evaluator.ReferenceValueProvider = ReferenceValueProvider;
            return ParsedExpression.Accept(evaluator);
        }
    }

    public abstract class BaseExpression
    {
        /// <summary>
        /// The value of the node from its last evaluation.
        /// </summary>
        public object ExpressionResult { get; set; }

        /// <summary>
        /// Evaluates the node through the visitor and keeps the value in ExpressionResult.
        /// </summary>
        public object Accept(ExpressionVisitor visitor)
        {
            ExpressionResult = visitor.Visit(this);
            return ExpressionResult;
        }
    }

    public enum ValueExpressionType
    {
        Number, String, Boolean
    }

    /// <summary>
    /// A literal. Text is the number as written, or the string without its quotes.
    /// </summary>
    public class ValueExpression : BaseExpression
    {
        public string Text { get; set; }

        public ValueExpressionType ExpressionType { get; set; }
    }

    /// <summary>
    /// A call. ParamerValue holds each argument's text: a string literal without its quotes,
    /// anything else as written. FunctionKey is the whole call as written.
    /// </summary>
    public class FunctionExpression : BaseExpression
    {
        public string Name { get; set; }

        public List<BaseExpression> Expressions { get; set; }

        public string[] ParamerValue { get; set; }

        public string FunctionKey { get; set; }
    }

    /// <summary>
    /// An arithmetic operation or a comparison; Operator is as written (such as "+" or "&lt;&gt;").
    /// </summary>
    public class BinaryExpression : BaseExpression
    {
        public string Operator { get; set; }

        public BaseExpression LeftExpression { get; set; }

        public BaseExpression RightExpression { get; set; }
    }

    /// <summary>
    /// Unary minus of something other than a number literal (a negative literal is a
    /// ValueExpression such as "-1").
    /// </summary>
    public class NegateExpression : BaseExpression
    {
        public BaseExpression Operand { get; set; }
    }

    /// <summary>
    /// One cell, named as written (A1, $A$1, a1).
    /// </summary>
    public class ReferenceExpression : BaseExpression
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A range such as A1:B3; it evaluates to the cell values row by row.
    /// </summary>
    public class ReferenceRangeExpression : BaseExpression
    {
        public string Name { get; set; }

        /// <summary>
        /// The cells of a range row by row, named in upper case without "$": A1:B2 gives A1, B1, A2, B2.
        /// </summary>
        public static List<ReferenceExpression> EnumerateRange(string range)
        {
            int row1, column1, row2, column2;
            if (!CellReference.TryParseRange(range, out row1, out column1, out row2, out column2))
            {
                throw new Kingdee.BOS.KDSReportCommon.Exceptions.ParseException(string.Format("'{0}' is not a cell range", range));
            }
            List<ReferenceExpression> cells = new List<ReferenceExpression>();
            for (int row = row1; row <= row2; row++)
            {
                for (int column = column1; column <= column2; column++)
                {
                    cells.Add(new ReferenceExpression { Name = CellReference.GetName(row, column) });
                }
            }
            return cells;
        }
    }

    /// <summary>
    /// The node types of ExpressionTree.Type.
    /// </summary>
    public static class ExpressionTreeNodeType
    {
        public const int Equal = 1;
        public const int NotEqual = 2;
        public const int Greater = 3;
        public const int GreaterOrEqual = 4;
        public const int Lesser = 5;
        public const int LesserOrEqual = 6;
        public const int SingleReference = 7;
        public const int RangeReference = 8;
        public const int Value = 9;
        public const int Function = 10;
        public const int Arithmetic = 11;
        public const int Negate = 12;
    }

    /// <summary>
    /// The parse tree. An operator node (comparison, arithmetic, negation) has the operator as Text
    /// and its offset as StartPosition, its operands as Children. A call has the whole call as Text
    /// and its arguments as Children. A literal or cell has its text as written (strings with
    /// quotes). A range has the range text as Text and as the Text of its only child.
    /// </summary>
    public class ExpressionTree
    {
        public ExpressionTree()
        {
            Children = new List<ExpressionTree>();
        }

        public int Type { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// The offset of Text in Expression.ExpressionText.
        /// </summary>
        public int StartPosition { get; set; }

        public List<ExpressionTree> Children { get; set; }

        public int ChildCount { get { return Children.Count; } }
    }
}

namespace Kingdee.BOS.KDSReportCommon.Exceptions
{
    public class ParseException : Exception
    {
        public ParseException(string message)
            : base(message)
        {
        }
    }
}
