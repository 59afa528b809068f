// Stand-in for the function registry of the platform formula engine
// (Kingdee.BOS.KDSReportEntity.Expressions): FunctionsProvider, IFunctionInfo, ICustomFunction.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Kingdee.BOS.KDSReportEntity.Expressions
{
    public interface IFunctionInfo
    {
        string Name { get; }

        int MinArgs { get; }

        int MaxArgs { get; }

        bool NeedDataCache { get; set; }

        bool NeedRecalculateWithItem { get; set; }

        object Evaluate(object[] args);

        Dictionary<FunctionExpression, object> BatchEvaluate(List<FunctionExpression> listFunctions, ExpressionVisitor expressionVisitor);

        string GenCacheKey(FunctionExpression funcExp);
    }

    public interface ICustomFunction : IFunctionInfo
    {
        string FunctionName { get; set; }
    }

    /// <summary>
    /// The functions a formula may call, by name without regard to case.
    /// </summary>
    public class FunctionsProvider
    {
        public FunctionsProvider()
        {
            Functions = new ConcurrentDictionary<string, IFunctionInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public virtual ConcurrentDictionary<string, IFunctionInfo> Functions { get; protected set; }

        public virtual IFunctionInfo this[string funcName]
        {
            get
            {
                IFunctionInfo func;
                return Functions.TryGetValue(funcName, out func) ? func : null;
            }
        }

        public void AddFunctionInfo(string funcName, IFunctionInfo func)
        {
            Functions[funcName] = func;
        }
    }
}
