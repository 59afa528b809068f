// Stand-in for the host's function info service (an implementation of
// Kingdee.BOS.Contracts.Report.IKDSFunctionInfoService): the value of one function call, computed
// by the project's own classes, which it reaches by their assembly-qualified names.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// A function whose CR_CustomFunction row names a data service class, or names no function
    /// class of its own (a custom SQL function), is computed by its data service, found as the
    /// project finds it (KDSFunctionServiceFactory; CustomFunctionService when the class is
    /// blank or is a plug-in). Any other function (one with its own class, such as RptDate or
    /// RptInfo, and no data service) is evaluated by its own class through the project's
    /// KDSFunctionFactory, as in a formula; a name the factory does not know gives its error text.
    /// </summary>
    public class KDSFunctionInfoService : IKDSFunctionInfoService
    {
        private const string ProjectNamespace = "Kingdee.BOS.App.KDSCaculateService.";

        private const string ProjectAssembly = ",Kingdee.BOS.App.KDSCaculateService";

        /// <summary>
        /// The value as expression text: a number as is, other text in double quotes, "0" for no
        /// value; or an error text starting with "#".
        /// </summary>
        public string QueryFunctionInfo(Context ctx, KDSContext kdsContext, string functionName, int argCount, string[] args)
        {
            try
            {
                object cache = ProjectType("FunctionObjectCache").GetProperty("Instance").GetValue(null);
                DynamicObject row = (DynamicObject)Invoke(cache, "GetFunctionObject", ctx, functionName);
                object value = row != null && (!IsBlank(row["DataServiceClass"]) || IsBlank(row["FunctionClass"]))
                    ? GetDataServiceValue(ctx, kdsContext, cache, functionName, args)
                    : EvaluateFunction(ctx, functionName, args);
                return ToText(value);
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                return ex.Message.StartsWith("#") ? ex.Message : "#" + ex.Message;
            }
        }

        private static object GetDataServiceValue(Context ctx, KDSContext kdsContext, object cache, string functionName, string[] args)
        {
            object factory = Activator.CreateInstance(ProjectType("KDSFunctionServiceFactory"));
            object service = Invoke(factory, "GetFunctionService", ctx, functionName, args);
            if (service == null)
            {
                throw new KDException("", string.Format("The data service class of function {0} is not found.", functionName));
            }
            if (ProjectType("Function.AbstractCustomServicePlugIn").IsInstanceOfType(service))
            {
                // A plug-in is prepared, checked and run by the project's CustomFunctionService,
                // as in a formula.
                service = Activator.CreateInstance(ProjectType("Function.CustomFunctionService"));
            }
            Type contract = ProjectType("Function.IFunctionDataService");
            PropertyInfo element = contract.GetProperty("FunctionElement");
            if (element.GetValue(service) == null)
            {
                element.SetValue(service, Invoke(cache, "GetFunctionElement", ctx, functionName, false));
            }
            object reportProperty;
            if (kdsContext != null && kdsContext.CustomParams != null
                && kdsContext.CustomParams.TryGetValue("ReportProperty", out reportProperty) && reportProperty != null)
            {
                contract.GetProperty("ReportProperty").SetValue(service, reportProperty);
            }
            return contract.GetMethod("GetFunctionValue").Invoke(service, new object[] { ctx, kdsContext, args });
        }

        private static object EvaluateFunction(Context ctx, string functionName, string[] args)
        {
            FunctionsProvider factory = (FunctionsProvider)ProjectType("KDSFunctionFactory")
                .GetMethod("Instance", new[] { typeof(Context) }).Invoke(null, new object[] { ctx });
            IFunctionInfo function = factory[functionName];
            return function.Evaluate(args.Cast<object>().ToArray());
        }

        private static string ToText(object value)
        {
            if (value == null || value is DBNull)
            {
                return "0";
            }
            string text = value as string;
            if (text == null)
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
                bool number = value is IConvertible && !(value is bool || value is char || value is DateTime);
                return number ? text : Quote(text);
            }
            text = text.Trim();
            decimal parsed;
            if (text.Length == 0)
            {
                return "0";
            }
            if (text.StartsWith("#") || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return text;
            }
            return Quote(text);
        }

        private static string Quote(string text)
        {
            return "\"" + text.Replace("\"", "") + "\"";
        }

        private static bool IsBlank(object value)
        {
            return string.IsNullOrWhiteSpace(value as string);
        }

        private static Type ProjectType(string name)
        {
            return Type.GetType(ProjectNamespace + name + ProjectAssembly, true);
        }

        private static object Invoke(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method).Invoke(target, args);
        }
    }
}
