// Stand-in for the evaluation side of the platform formula engine
// (Kingdee.BOS.KDSReportEntity.Expressions): the visitor that evaluates parsed formulas, the
// provider of cell values, and cell names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.KDSReportEntity.Expressions
{
    public abstract class ExpressionVisitor
    {
        /// <summary>
        /// Evaluates the node; the node keeps the value in ExpressionResult.
        /// </summary>
        public virtual object Evaluate(BaseExpression expression)
        {
            return expression.Accept(this);
        }

        /// <summary>
        /// The value of one node; called by BaseExpression.Accept.
        /// </summary>
        protected internal abstract object Visit(BaseExpression expression);
    }

    /// <summary>
    /// Evaluates formulas: numbers are decimal, text is string, comparisons give bool. Errors are
    /// text starting with "#" ("#VALUE!", "#DIV/0!") and pass through operators.
    /// </summary>
    public class ExpressionEvaluator : ExpressionVisitor
    {
        public FunctionsProvider FunctionProvider { get; set; }

        public ReferenceValuesProvider ReferenceValueProvider { get; set; }

        protected internal override object Visit(BaseExpression expression)
        {
            ValueExpression value = expression as ValueExpression;
            if (value != null)
            {
                switch (value.ExpressionType)
                {
                    case ValueExpressionType.Number:
                        return decimal.Parse(value.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    case ValueExpressionType.Boolean:
                        return string.Equals(value.Text, "TRUE", StringComparison.OrdinalIgnoreCase);
                    default:
                        return value.Text;
                }
            }
            ReferenceExpression reference = expression as ReferenceExpression;
            if (reference != null)
            {
                return References(reference.Name).GetValue(reference.Name);
            }
            ReferenceRangeExpression range = expression as ReferenceRangeExpression;
            if (range != null)
            {
                return References(range.Name).GetRangeValues(range.Name);
            }
            FunctionExpression func = expression as FunctionExpression;
            if (func != null)
            {
                IFunctionInfo info = FunctionProvider == null ? null : FunctionProvider[func.Name];
                if (info == null)
                {
                    throw new KDException("", string.Format(ResManager.LoadKDString("不支持函数名{0}", "002407000001282", SubSystemType.BOS), func.Name));
                }
                object[] args = func.Expressions.Select(arg => arg.Accept(this)).ToArray();
                return info.Evaluate(args);
            }
            NegateExpression negate = expression as NegateExpression;
            if (negate != null)
            {
                object operand = negate.Operand.Accept(this);
                decimal number;
                return IsError(operand) ? operand : TryGetNumber(operand, out number) ? (object)(-number) : "#VALUE!";
            }
            BinaryExpression binary = expression as BinaryExpression;
            if (binary != null)
            {
                object left = binary.LeftExpression.Accept(this);
                object right = binary.RightExpression.Accept(this);
                return IsError(left) ? left : IsError(right) ? right : Operate(binary.Operator, left, right);
            }
            throw new NotSupportedException(expression.GetType().Name);
        }

        /// <summary>
        /// A value as a number: numbers, bool (1/0), null and blank text (0), text that is a number.
        /// </summary>
        public static bool TryGetNumber(object value, out decimal number)
        {
            number = 0;
            if (value == null || value is DBNull)
            {
                return true;
            }
            if (value is bool)
            {
                number = (bool)value ? 1 : 0;
                return true;
            }
            string text = value as string;
            if (text != null)
            {
                return text.Trim().Length == 0 || decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
            if (value is decimal || value is double || value is float || value is int || value is long
                || value is short || value is byte || value is sbyte || value is uint || value is ulong || value is ushort)
            {
                try
                {
                    number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the value is an error: text starting with "#".
        /// </summary>
        public static bool IsError(object value)
        {
            string text = value as string;
            return text != null && text.StartsWith("#");
        }

        private ReferenceValuesProvider References(string name)
        {
            if (ReferenceValueProvider == null)
            {
                throw new InvalidOperationException(string.Format("No reference value provider to read {0}", name));
            }
            return ReferenceValueProvider;
        }

        private static object Operate(string op, object left, object right)
        {
            decimal a, b;
            bool numbers = TryGetNumber(left, out a) & TryGetNumber(right, out b);
            switch (op)
            {
                case "+":
                    return numbers ? (object)(a + b) : "#VALUE!";
                case "-":
                    return numbers ? (object)(a - b) : "#VALUE!";
                case "*":
                    return numbers ? (object)(a * b) : "#VALUE!";
                case "/":
                    return !numbers ? "#VALUE!" : b == 0 ? "#DIV/0!" : (object)(a / b);
            }
            // A comparison: numerically when both sides are numbers, otherwise as text.
            int order = numbers
                ? a.CompareTo(b)
                : string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "<>":
                case "!=":
                    return order != 0;
                case ">":
                    return order > 0;
                case ">=":
                    return order >= 0;
                case "<":
                    return order < 0;
                case "<=":
                    return order <= 0;
                default:
                    return order == 0;
            }
        }
    }

    /// <summary>
    /// Cell values of the workbook's active sheet, numbers rounded to DecimalPlaces.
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
            int row, column;
            if (!CellReference.TryParse(reference, out row, out column))
            {
                return "#REF!";
            }
            return Round(Model.GetValue(row, column));
        }

        /// <summary>
        /// The values of the cells of a range such as A1:B3, row by row.
        /// </summary>
        public virtual object[] GetRangeValues(string range)
        {
            int row1, column1, row2, column2;
            if (!CellReference.TryParseRange(range, out row1, out column1, out row2, out column2))
            {
                return new object[] { "#REF!" };
            }
            DefaultSheetDataModel model = Model;
            List<object> values = new List<object>();
            for (int row = row1; row <= row2; row++)
            {
                for (int column = column1; column <= column2; column++)
                {
                    values.Add(Round(model.GetValue(row, column)));
                }
            }
            return values.ToArray();
        }

        private DefaultSheetDataModel Model
        {
            get { return CalContext.WorkBook.GetSheet(CalContext.ActivieSheetIndex).DataModel; }
        }

        /// <summary>
        /// A number as a decimal rounded to DecimalPlaces, midpoints away from zero; other values as they are.
        /// </summary>
        protected object Round(object value)
        {
            decimal number;
            if (value == null || value is DBNull || value is string || value is bool || !ExpressionEvaluator.TryGetNumber(value, out number))
            {
                return value;
            }
            return DecimalPlaces >= 0 ? Math.Round(number, Math.Min(DecimalPlaces, 28), MidpointRounding.AwayFromZero) : number;
        }
    }

    /// <summary>
    /// Cell names such as B3 or $B$3 and ranges such as A1:C4, with zero-based rows and columns.
    /// </summary>
    public static class CellReference
    {
        /// <summary>
        /// The zero-based row and column of a cell name (letters then row number, "$" allowed, any case).
        /// </summary>
        public static bool TryParse(string name, out int row, out int column)
        {
            row = -1;
            column = -1;
            string text = (name ?? "").Trim();
            int i = text.StartsWith("$") ? 1 : 0;
            int lettersStart = i;
            int col = 0;
            while (i < text.Length && i - lettersStart < 4 && ((text[i] >= 'A' && text[i] <= 'Z') || (text[i] >= 'a' && text[i] <= 'z')))
            {
                col = col * 26 + char.ToUpperInvariant(text[i]) - 'A' + 1;
                i++;
            }
            if (i == lettersStart || i - lettersStart > 3)
            {
                return false;
            }
            if (i < text.Length && text[i] == '$')
            {
                i++;
            }
            int digitsStart = i;
            int number = 0;
            while (i < text.Length && i - digitsStart < 8 && text[i] >= '0' && text[i] <= '9')
            {
                number = number * 10 + text[i] - '0';
                i++;
            }
            if (i == digitsStart || i != text.Length || number < 1)
            {
                return false;
            }
            row = number - 1;
            column = col - 1;
            return true;
        }

        /// <summary>
        /// The corners of a range "A1:B3" (in either order), top-left first.
        /// </summary>
        public static bool TryParseRange(string range, out int row1, out int column1, out int row2, out int column2)
        {
            row1 = column1 = row2 = column2 = -1;
            string[] parts = (range ?? "").Split(':');
            int rowA, columnA, rowB, columnB;
            if (parts.Length != 2 || !TryParse(parts[0], out rowA, out columnA) || !TryParse(parts[1], out rowB, out columnB))
            {
                return false;
            }
            row1 = Math.Min(rowA, rowB);
            row2 = Math.Max(rowA, rowB);
            column1 = Math.Min(columnA, columnB);
            column2 = Math.Max(columnA, columnB);
            return true;
        }

        /// <summary>
        /// The name of a cell from its zero-based row and column: (2, 1) gives "B3".
        /// </summary>
        public static string GetName(int row, int column)
        {
            return Kingdee.BOS.KDSReportCommon.Util.Tools.ConvertFrom26(column) + (row + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
