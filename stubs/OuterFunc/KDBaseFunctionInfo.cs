// Stand-in for the platform function base types (Kingdee.BOS.KDSReportEntity.OuterFunc): a
// function of the formula engine that is also a function of the spreadsheet calc engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.KDSReportEntity.OuterFunc
{
    [Serializable]
    public class KDBaseFunctionInfo : FarPoint.CalcEngine.FunctionInfo, IFunctionInfo
    {
        public override string Name { get { return GetType().Name; } }

        public override int MinArgs { get { return 0; } }

        public override int MaxArgs { get { return int.MaxValue; } }

        public virtual bool NeedRecalculateWithItem { get; set; }

        public virtual bool NeedDataCache { get; set; }

        /// <summary>
        /// Checks the argument count, then hands the arguments to EvaluateFunction. A wrong count
        /// gives the same error text CustomFunction gives for one.
        /// </summary>
        public override object Evaluate(object[] args)
        {
            int count = args == null ? 0 : args.Length;
            if (count < MinArgs || count > MaxArgs)
            {
                return ResManager.LoadKDString("#公式的参数个数与函数的参数个数不匹配！", "002407030024479", SubSystemType.BOS);
            }
            return EvaluateFunction(args ?? new object[0]);
        }

        protected virtual object EvaluateFunction(object[] args)
        {
            return null;
        }

        /// <summary>
        /// Evaluates each call on its own; functions that fetch in batches override it.
        /// </summary>
        public virtual Dictionary<FunctionExpression, object> BatchEvaluate(List<FunctionExpression> listFunctions, ExpressionVisitor expressionVisitor)
        {
            Dictionary<FunctionExpression, object> result = new Dictionary<FunctionExpression, object>();
            foreach (FunctionExpression func in listFunctions)
            {
                if (!result.ContainsKey(func))
                {
                    result.Add(func, expressionVisitor.Evaluate(func));
                }
            }
            return result;
        }

        /// <summary>
        /// The key of one call: each argument's text followed by "__".
        /// </summary>
        public virtual string GenCacheKey(object[] args)
        {
            return (args ?? new object[0]).Aggregate("", (string current, object arg) => current + arg + "__");
        }

        /// <summary>
        /// The key of a parsed call, from its evaluated arguments (their ExpressionResult, or the
        /// literal's value when not yet evaluated) with the quotes removed, so that it equals
        /// GenCacheKey of the values the function is handed when the formula is evaluated.
        /// </summary>
        public virtual string GenCacheKey(FunctionExpression funcExp)
        {
            ExpressionEvaluator evaluator = new ExpressionEvaluator();
            object[] args = funcExp.Expressions
                .Select(p => (object)Convert.ToString(p.ExpressionResult ?? evaluator.Evaluate(p)).Replace("\"", ""))
                .ToArray();
            return GenCacheKey(args);
        }
    }

    /// <summary>
    /// A function defined by data (a CR_CustomFunction row): its name is given. Its argument counts
    /// are left open (0 to any): the definition may fill left-out arguments from defaults
    /// (FunctionElement.SetDefaultValue, "@ReturnValPos"), and data-service plug-ins check their own.
    /// </summary>
    [Serializable]
    public class CustomFunctionInfo : KDBaseFunctionInfo, ICustomFunction
    {
        public string FunctionName { get; set; }

        public override string Name { get { return FunctionName; } }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class KDFunctionAttribDesAttribute : Attribute
    {
        public KDFunctionAttribDesAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
