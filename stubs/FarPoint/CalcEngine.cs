// Stand-in for the spreadsheet calc engine (FarPoint.CalcEngine): the function base that custom
// functions derive from, a parsed cell formula, and the evaluation of cell formulas. Formulas are
// parsed and evaluated by the platform formula engine (Kingdee.BOS.KDSReportEntity.Expressions),
// with the spreadsheet's built-in functions (Sum, Min, Max, Average, Count, Date, Now), the custom
// functions of the sheet and the sheet's cells as references.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity.Expressions;
using PlatformExpression = Kingdee.BOS.KDSReportEntity.Expressions.Expression;

namespace FarPoint.CalcEngine
{
    [Serializable]
    public abstract class FunctionInfo
    {
        public abstract string Name { get; }

        public abstract int MinArgs { get; }

        public abstract int MaxArgs { get; }

        public abstract object Evaluate(object[] args);
    }

    /// <summary>
    /// A cell formula parsed by DefaultSheetDataModel.ParseFormula; bad syntax throws.
    /// </summary>
    public class Expression
    {
        public Expression(string text)
        {
            Text = text;
            Parsed = SheetCalculation.Parse(text);
        }

        public string Text { get; private set; }

        internal PlatformExpression Parsed { get; private set; }
    }

    /// <summary>
    /// Evaluation of a formula in a sheet.
    /// </summary>
    internal static class SheetCalculation
    {
        private static readonly IFunctionInfo[] BuiltIns =
        {
            new SpreadFunction("Sum", 1, args => Numbers(args).Sum()),
            new SpreadFunction("Min", 1, args => Numbers(args).DefaultIfEmpty(0m).Min()),
            new SpreadFunction("Max", 1, args => Numbers(args).DefaultIfEmpty(0m).Max()),
            new SpreadFunction("Average", 1, args => Numbers(args).Any() ? (object)Numbers(args).Average() : "#DIV/0!"),
            new SpreadFunction("Count", 0, args => (decimal)Numbers(args).Count()),
            new SpreadFunction("Date", 3, args => new DateTime(ToInt(args[0]), 1, 1).AddMonths(ToInt(args[1]) - 1).AddDays(ToInt(args[2]) - 1), 3),
            new SpreadFunction("Now", 0, args => DateTime.Now, 0)
        };

        /// <summary>
        /// Parses a formula as the platform formula engine does; a leading "=" is dropped.
        /// </summary>
        public static PlatformExpression Parse(string formula)
        {
            string text = (formula ?? string.Empty).Trim();
            return new PlatformExpression(text.StartsWith("=") ? text.Substring(1) : text);
        }

        /// <summary>
        /// The built-in functions, then the custom ones (which win on a name clash).
        /// </summary>
        public static FunctionsProvider CreateFunctions(IEnumerable<FunctionInfo> customFunctions)
        {
            FunctionsProvider provider = new FunctionsProvider();
            foreach (IFunctionInfo function in BuiltIns)
            {
                provider.AddFunctionInfo(function.Name, function);
            }
            foreach (FunctionInfo function in customFunctions)
            {
                provider.AddFunctionInfo(function.Name, function as IFunctionInfo ?? new FunctionInfoAdapter(function));
            }
            return provider;
        }

        public static object Evaluate(DefaultSheetDataModel model, string formula, FunctionsProvider functions)
        {
            PlatformExpression expression;
            try
            {
                expression = Parse(formula);
            }
            catch (Exception)
            {
                return "#NAME?";
            }
            return Evaluate(model, expression, functions);
        }

        /// <summary>
        /// The value of a parsed formula; an unknown function gives "#NAME?", a failure "#VALUE!".
        /// </summary>
        public static object Evaluate(DefaultSheetDataModel model, PlatformExpression expression, FunctionsProvider functions)
        {
            if (expression.ListFunctions != null && expression.ListFunctions.Any(f => functions[f.Name] == null))
            {
                return "#NAME?";
            }
            try
            {
                ExpressionEvaluator evaluator = new ExpressionEvaluator
                {
                    FunctionProvider = functions,
                    ReferenceValueProvider = new SheetValuesProvider(model)
                };
                return evaluator.Evaluate(expression.ParsedExpression);
            }
            catch (Exception)
            {
                return "#VALUE!";
            }
        }

        /// <summary>
        /// The numbers among the arguments, ranges flattened; empty cells, blank or other text,
        /// flags and other values are left out.
        /// </summary>
        private static IEnumerable<decimal> Numbers(object[] args)
        {
            foreach (object arg in args)
            {
                decimal number;
                if (arg is object[])
                {
                    foreach (decimal inner in Numbers((object[])arg))
                    {
                        yield return inner;
                    }
                }
                else if (arg != null && !(arg is bool) && !string.IsNullOrWhiteSpace(arg as string ?? "0") && ExpressionEvaluator.TryGetNumber(arg, out number))
                {
                    yield return number;
                }
            }
        }

        private static int ToInt(object value)
        {
            return Convert.ToInt32(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The cells of a sheet as the formula engine reads them.
    /// </summary>
    internal class SheetValuesProvider : ReferenceValuesProvider
    {
        private readonly DefaultSheetDataModel _model;

        public SheetValuesProvider(DefaultSheetDataModel model)
        {
            _model = model;
        }

        public override object GetValue(string reference)
        {
            int row, column;
            if (!CellReference.TryParse(reference, out row, out column))
            {
                throw new ArgumentException("Not a cell reference: " + reference);
            }
            return _model.ReadValue(row, column);
        }

        public override object[] GetRangeValues(string range)
        {
            int row, column, row2, column2;
            if (!CellReference.TryParseRange(range, out row, out column, out row2, out column2))
            {
                throw new ArgumentException("Not a cell range: " + range);
            }
            List<object> values = new List<object>();
            for (int r = row; r <= row2; r++)
            {
                for (int c = column; c <= column2; c++)
                {
                    values.Add(_model.ReadValue(r, c));
                }
            }
            return values.ToArray();
        }
    }

    /// <summary>
    /// A function of the formula engine made of a name, argument counts and a body.
    /// </summary>
    internal class SpreadFunction : IFunctionInfo
    {
        private readonly Func<object[], object> _body;

        public SpreadFunction(string name, int minArgs, Func<object[], object> body, int maxArgs = 255)
        {
            Name = name;
            MinArgs = minArgs;
            MaxArgs = maxArgs;
            _body = body;
        }

        public string Name { get; private set; }

        public int MinArgs { get; private set; }

        public int MaxArgs { get; private set; }

        public bool NeedDataCache { get; set; }

        public bool NeedRecalculateWithItem { get; set; }

        public virtual object Evaluate(object[] args)
        {
            args = args ?? new object[0];
            if (args.Length < MinArgs || args.Length > MaxArgs)
            {
                return "#VALUE!";
            }
            object error = Flatten(args).FirstOrDefault(ExpressionEvaluator.IsError);
            return error ?? _body(args);
        }

        private static IEnumerable<object> Flatten(object[] args)
        {
            return args.SelectMany(arg => arg is object[] ? Flatten((object[])arg) : new[] { arg });
        }

        public Dictionary<FunctionExpression, object> BatchEvaluate(List<FunctionExpression> listFunctions, ExpressionVisitor expressionVisitor)
        {
            Dictionary<FunctionExpression, object> result = new Dictionary<FunctionExpression, object>();
            foreach (FunctionExpression function in listFunctions.Distinct())
            {
                result.Add(function, expressionVisitor.Evaluate(function));
            }
            return result;
        }

        public string GenCacheKey(FunctionExpression funcExp)
        {
            return string.Concat(funcExp.Expressions.Select(p => Convert.ToString(p.ExpressionResult, CultureInfo.InvariantCulture) + "__"));
        }
    }

    /// <summary>
    /// A spreadsheet custom function that is not a function of the formula engine.
    /// </summary>
    internal class FunctionInfoAdapter : SpreadFunction
    {
        public FunctionInfoAdapter(FunctionInfo function)
            : base(function.Name, function.MinArgs, function.Evaluate, function.MaxArgs)
        {
        }
    }
}
