// Stand-in for the platform formula engine (Kingdee.BOS.KDSReportEntity.Expressions): the parsed
// formula, its nodes and parse tree, and the visitor that evaluates them.
using System;
using System.Collections.Generic;
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.KDSReportEntity.Expressions
{
    public class Expression
    {
        public Expression(string expressionText)
            : this(expressionText, null)
        {
        }

        public Expression(string expressionText, FunctionsProvider functionsProvider)
        {
            throw new NotImplementedException();
        }

        public string ExpressionText { get; private set; }

        public BaseExpression ParsedExpression { get; private set; }

        public ExpressionTree ParsedTree { get; private set; }

        public List<FunctionExpression> ListFunctions { get; private set; }

        public IEnumerable<string> References { get; private set; }

        public FunctionsProvider FunctionsProvider { get; set; }

        public ReferenceValuesProvider ReferenceValueProvider { get; set; }

        public object Evaluate()
        {
            throw new NotImplementedException();
        }
    }

    public abstract class BaseExpression
    {
        public object ExpressionResult { get; set; }

        public abstract object Accept(ExpressionVisitor visitor);
    }

    public enum ValueExpressionType
    {
        Number, String, Boolean
    }

    public class ValueExpression : BaseExpression
    {
        public string Text { get; set; }

        public ValueExpressionType ExpressionType { get; set; }

        public override object Accept(ExpressionVisitor visitor)
        {
            throw new NotImplementedException();
        }
    }

    public class FunctionExpression : BaseExpression
    {
        public string Name { get; set; }

        public List<BaseExpression> Expressions { get; set; }

        public string[] ParamerValue { get; set; }

        public string FunctionKey { get; set; }

        public override object Accept(ExpressionVisitor visitor)
        {
            throw new NotImplementedException();
        }
    }

    public class BinaryExpression : BaseExpression
    {
        public string Operator { get; set; }

        public BaseExpression LeftExpression { get; set; }

        public BaseExpression RightExpression { get; set; }

        public override object Accept(ExpressionVisitor visitor)
        {
            throw new NotImplementedException();
        }
    }

    public class ReferenceExpression : BaseExpression
    {
        public string Name { get; set; }

        public override object Accept(ExpressionVisitor visitor)
        {
            throw new NotImplementedException();
        }
    }

    public class ReferenceRangeExpression : BaseExpression
    {
        public string Name { get; set; }

        public static List<ReferenceExpression> EnumerateRange(string range)
        {
            throw new NotImplementedException();
        }

        public override object Accept(ExpressionVisitor visitor)
        {
            throw new NotImplementedException();
        }
    }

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
    }

    public class ExpressionTree
    {
        public int Type { get; set; }

        public string Text { get; set; }

        public int StartPosition { get; set; }

        public List<ExpressionTree> Children { get; set; }

        public int ChildCount { get { return Children.Count; } }
    }

    public class ExpressionVisitor
    {
        public virtual object Evaluate(BaseExpression expression)
        {
            throw new NotImplementedException();
        }
    }

    public class ExpressionEvaluator : ExpressionVisitor
    {
        public FunctionsProvider FunctionProvider { get; set; }

        public ReferenceValuesProvider ReferenceValueProvider { get; set; }
    }

    /// <summary>
    /// Cell values of the workbook's active sheet, rounded to DecimalPlaces.
    /// </summary>
    public class ReferenceValuesProvider
    {
        public ReferenceValuesProvider(KDSCalContext calContext)
        {
            this.CalContext = calContext;
        }

        /// <summary>
        /// For providers that read the cells of something else than a workbook, such as a sheet of
        /// the spreadsheet engine.
        /// </summary>
        protected ReferenceValuesProvider()
        {
        }

        public KDSCalContext CalContext { get; private set; }

        public int DecimalPlaces { get; set; }

        /// <summary>
        /// The value of one cell, named as A1 or $A$1.
        /// </summary>
        public virtual object GetValue(string reference)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The values of the cells of a range such as A1:B3, row by row.
        /// </summary>
        public virtual object[] GetRangeValues(string range)
        {
            throw new NotImplementedException();
        }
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
