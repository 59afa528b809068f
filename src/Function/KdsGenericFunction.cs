/*
 * Evaluates a report function either one call at a time (EvaluateFunction) or for all functions of
 * a formula at once (BatchEvaluate). Context, KDSContext, KDSCalContext, EKDReport and
 * ReportProperty are read lazily from named slots of KdsCalcCacheMananger and kept in fields.
 * ClearCacheFieldValue empties those fields when EvaluateFunction starts and before BatchEvaluate
 * returns. The single path checks the argument count, looks for a cached result, validates, and
 * then calls KDSFunctionService.GetFunctionValue. The batch path builds and validates one argument
 * object per function, merges arguments that share a unique key, fetches one DataSet, and lets
 * IKDSFunctionCalulate compute each function's value. KDSFunctionService must be assigned before
 * either path runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Util;
using System.Data;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    #region 取数函数的函数参数类
    /// <summary>
    /// 函数类的泛型表达,该函数类适用于批量取数
    /// 注：只有批量取数的函数才需要继承该函数类
    /// </summary>
    /// <typeparam name="TFuncArg">函数参数需要继承自FunctionArg类</typeparam>
    public class KDSGenericFunction<TFuncArg> where TFuncArg : FunctionArg
    {
        private Context _ctx;
        /// <summary>
        /// 取数上下文
        /// </summary>
        private Context Context
        {
            get
            {
                // The ?? only stores a non-null result, so while the slot is empty or holds an
                // object that is not a Context, every access reads the slot again.
                return _ctx ?? (_ctx = KdsCalcCacheMananger.GetNamedSlotData("Context") as Context);
            }
        }

        private KDSContext _kdsCtx;
        /// <summary>
        /// 运行时上下文
        /// </summary>
        private KDSContext KDSContext
        {
            get
            {
                return _kdsCtx ?? (_kdsCtx = KdsCalcCacheMananger.GetNamedSlotData("KDSContext") as KDSContext);
            }
        }

        private KDSCalContext _kdsCalCtx;
        /// <summary>
        /// 运行时上下文
        /// </summary>
        private KDSCalContext KDSCalContext
        {
            get
            {
                return _kdsCalCtx ?? (_kdsCalCtx = KdsCalcCacheMananger.GetNamedSlotData("KDSCalContext") as KDSCalContext);
            }
        }


        private EKDReport _ekdReport;
        /// <summary>
        /// 正在运行的报表
        /// </summary>
        private EKDReport EKDReport
        {
            get
            {
                return _ekdReport ?? (_ekdReport = KdsCalcCacheMananger.GetNamedSlotData("EKDReport") as EKDReport);
            }
        }

        /// <summary>
        /// 报表属性
        /// </summary>
        private ReportProperty _reportProperty;

        /// <summary>
        /// 报表属性
        /// </summary>
        private ReportProperty ReportProperty
        {
            get
            {
                return _reportProperty ?? (_reportProperty = KdsCalcCacheMananger.GetNamedSlotData("ReportProperty") as ReportProperty);
            }
        }

        /// <summary>
        /// 函数计算业务接口
        /// </summary>
        public KDSFunctionService KDSFunctionService
        {
            get;
            set;
        }

        /// <summary>
        /// funcArg must already be built from args. Here args is used only for the count check and
        /// the cache key, and the service receives funcArg.ToArray().
        /// </summary>
        public object EvaluateFunction(object[] args, int minArgs, int maxArgs, string strFuncName, TFuncArg funcArg)

        {
            // A bad argument count gives the text "#VALUE?" as the function's value instead of an
            // exception.
            if (args == null || args.Length < minArgs || args.Length > maxArgs)
                return "#VALUE?";
            // Contexts kept from an earlier call may be another report's, so each call reads the
            // slots afresh.
            ClearCacheFieldValue();
            Dictionary<string, Object> dctCache = null;
            // Cached results are grouped by function name; this method only reads the cache and
            // never adds to it.
            if (KDSCalContext != null && KDSCalContext.CacheData != null && KDSCalContext.CacheData.ContainsKey(strFuncName))
            {
                dctCache = KDSCalContext.CacheData[strFuncName] as Dictionary<string, Object>;
            }
            if (dctCache != null)
            {
                // The cache key is every argument's text followed by "__". For example, the
                // arguments A and 1 give "A__1__"; a null argument gives an empty text.
                string argStr = "";
                for (int i = 0; i < args.Length; i++)
                {
                    argStr += (args[i] + "__");
                }
                if (dctCache.ContainsKey(argStr))
                    return dctCache[argStr];
            }
            //参数校验
            string validateStr = funcArg.Validate();
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(validateStr))
                return validateStr;
            //获取取数值


            object objValue = null;
            decimal decParseValue = 0;
            // ReportProperty is read from the slot on each call and given to the service before
            // the fetch.
            KDSFunctionService.ReportProperty = ReportProperty;
            objValue = this.KDSFunctionService.GetFunctionValue(this.Context, this.KDSContext, funcArg.ToArray());
            // A result whose text parses as a decimal is returned as a decimal; for example
            // "12.50" gives 12.50M. Other text, such as an error message, and null are returned
            // unchanged.
            if (objValue != null
                && decimal.TryParse(objValue.ToString(), out decParseValue))
            {
                return decParseValue;
            }
            else
            {
                return objValue;
            }
        }

        #region 函数取数
        /// <summary>
        /// 计算公式中的函数值
        /// </summary>
        /// <param name="listFunctions">函数</param>
        /// <param name="expressionVisitor">语法树执行器</param>
        /// <param name="iKdsFunctionCalulate"></param>
        /// <returns>返回所有函数计算好的值</returns>
        public Dictionary<FunctionExpression, object> BatchEvaluate(List<FunctionExpression> listFunctions, ExpressionVisitor expressionVisitor, IKDSFunctionCalulate<TFuncArg> iKdsFunctionCalulate)
        {
            //返回值
            var dctResultDatas = new Dictionary<FunctionExpression, object>();
            //函数参数对象集合
            //记录函数与函数参数的对应关系
            var dctFuncArg = new Dictionary<FunctionExpression, TFuncArg>();
            //智能识别函数参数
            var lstFuncToBatch = IntelligentValidate(listFunctions, expressionVisitor, ref dctResultDatas, ref dctFuncArg, iKdsFunctionCalulate);
            //不需要重新取数
            if (lstFuncToBatch == null || lstFuncToBatch.Count == 0)
            {
                ClearCacheFieldValue();
                return dctResultDatas;
            }
            //智能分析
            var dctFuncArgs = IntelligentAnalyse(lstFuncToBatch, dctFuncArg, iKdsFunctionCalulate);
            //智能计算
            IntelligentCaculate(lstFuncToBatch, dctFuncArg, dctFuncArgs, iKdsFunctionCalulate, ref dctResultDatas);
            //清除函数执行过程中产生的缓存字段值
            ClearCacheFieldValue();
            return dctResultDatas;
        }

        #region 智能识别

        /// <summary>
        /// 智能识别正确的函数参数
        /// </summary>
        /// <param name="lstFuncs">一条公式中的所有函数对象</param>
        /// <param name="expressionVisitor">函数解析器</param>
        /// <param name="dctFuncValue"></param>
        /// <param name="dctArg"></param>
        /// <param name="iKdsFunctionCalulate"></param>
        /// <returns></returns>
        private IList<FunctionExpression> IntelligentValidate(IList<FunctionExpression> lstFuncs, ExpressionVisitor expressionVisitor, ref Dictionary<FunctionExpression, object> dctFuncValue, ref Dictionary<FunctionExpression, TFuncArg> dctArg, IKDSFunctionCalulate<TFuncArg> iKdsFunctionCalulate)
        {
            // Only functions that passed validation are returned. Failed ones already have their
            // message stored in dctFuncValue.
            IList<FunctionExpression> lst = new List<FunctionExpression>();
            foreach (FunctionExpression func in lstFuncs)
            {

                if (IntelligentValidate(func, expressionVisitor, ref dctFuncValue, ref dctArg, iKdsFunctionCalulate))
                {
                    lst.Add(func);
                }
            }
            return lst;
        }

        /// <summary>
        /// 智能识别正确的函数参数
        /// </summary>
        /// <param name="function">函数</param>
        /// <param name="expressionVisitor">函数解析器</param>
        /// <param name="dctFuncValue"></param>
        /// <param name="dctArg"></param>
        /// <param name="iKdsFunctionCalulate"></param>
        /// <returns></returns>
        private bool IntelligentValidate(FunctionExpression function, ExpressionVisitor expressionVisitor, ref Dictionary<FunctionExpression, object> dctFuncValue, ref Dictionary<FunctionExpression, TFuncArg> dctArg, IKDSFunctionCalulate<TFuncArg> iKdsFunctionCalulate)
        {
            // Each argument expression is evaluated to its value by the visitor before the
            // argument object is built.
            var lsts = function.Expressions.Select(expressionVisitor.Evaluate).ToList();
            #region 函数校验,打包成函数参数对象
            var arg = iKdsFunctionCalulate.CreateFunctionArg(Context, lsts.ToArray(), EKDReport);
            // Dictionary.Add throws if a function equal to one already added appears again in the
            // list.
            dctArg.Add(function, arg);
            var strExp = arg.Validate();
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strExp))
            {
                dctFuncValue.Add(function, strExp);
                return false;
            }
            return true;
            #endregion
        }

        #endregion
        #region 智能分析


        /// <summary>
        /// 智能分析函数
        /// </summary>
        /// <param name="lstFuncsToBatch">函数引用</param>
        /// <param name="dctFuncArg">函数与参数对应关系</param>
        /// <param name="iKdsFunctionCalulate"></param>
        /// <returns></returns>
        private Dictionary<string, TFuncArg> IntelligentAnalyse(IList<FunctionExpression> lstFuncsToBatch, Dictionary<FunctionExpression, TFuncArg> dctFuncArg, IKDSFunctionCalulate<TFuncArg> iKdsFunctionCalulate)
        {
            //唯一函数参数对应的函数参数
            var dctFuncArgs = new Dictionary<string, TFuncArg>();//参数集
            foreach (FunctionExpression func in lstFuncsToBatch)
            {
                // Resetting and merging act on the object returned by CreateCopy, while
                // IntelligentCaculate later reads the entries of dctFuncArg. A null result is
                // skipped.
                TFuncArg o = (ObjectUtils.CreateCopy(dctFuncArg[func]) as TFuncArg);
                if (o == null)
                    continue;
                // The key is taken before ResetTFuncArg. The first argument object with a key is
                // kept and later ones are merged into it; for example, keys K1, K1, K2 give two
                // entries.
                string key = o.GetUniqueFuncArgKey();
                o.ResetTFuncArg();
                if (!dctFuncArgs.ContainsKey(key))
                    dctFuncArgs.Add(key, o);
                else
                    iKdsFunctionCalulate.AdjustFunctionArgs(dctFuncArgs[key], o);
            }
            return dctFuncArgs;
        }

        #endregion
        #region 批量取数据
        /// <summary>
        /// 智能批量取数
        /// </summary>
        /// <param name="lstFuncsToBatch">函数引用</param>
        /// <param name="dctArg">函数与参数对应关系</param>
        /// <param name="dctArgs">批量计算函数的参数集合</param>
        /// <param name="iKdsFunctionCalulate"></param>
        /// <param name="dctFuncValue">批量计算结果</param>
        private void IntelligentCaculate(IList<FunctionExpression> lstFuncsToBatch, Dictionary<FunctionExpression, TFuncArg> dctArg, IDictionary<string, TFuncArg> dctArgs, IKDSFunctionCalulate<TFuncArg> iKdsFunctionCalulate, ref Dictionary<FunctionExpression, object> dctFuncValue)
        {
            //调用函数实例的批量取数（GetBatchFunctionData）方法获取所有函数所需要的数据集
            Context ctx = Context;
            KDSContext kDSContext = KDSContext;
            // One service call fetches data for all merged arguments. If it returns null or no
            // tables, the batched functions get no entry in the results.
            var dataSet = this.KDSFunctionService.GetBatchFunctionValue(ctx, kDSContext, dctArgs);
            if (dataSet == null || dataSet.Tables.Count == 0) return;

            //需要把Table按照Key进行分组*维度
            Dictionary<string, List<dynamic>> dctDataSetTables = new Dictionary<string, List<dynamic>>();
            foreach (DataTable dtTmp in dataSet.Tables)
            {
                // Tables are keyed by name, so two tables with the same name make Add throw. All
                // columns are kept, with lowercase member names.
                dctDataSetTables.Add(dtTmp.TableName, dtTmp.ToDynamicList());//需要转成dynamic类型
            }

            //循环取每个函数的取值TFuncArg(参数) 组织类型为TableName_TFuncArgKeyExpand
            foreach (FunctionExpression funcTmp in lstFuncsToBatch)
            {
                // Functions that already have a value, such as a validation message, are not
                // computed again.
                if (dctFuncValue.ContainsKey(funcTmp)) continue;
                var arg = dctArg[funcTmp];
                decimal decValue = iKdsFunctionCalulate.CaculFuncValue(dctDataSetTables, arg);
                dctFuncValue.Add(funcTmp, decValue);
            }
        }
        #endregion

        /// <summary>
        /// 清除函数执行过程中产生的缓存字段值
        /// </summary>
        private void ClearCacheFieldValue()
        {
            // With the fields set to null, the next property access reads each slot afresh.
            _ctx = null;
            _kdsCtx = null;
            _kdsCalCtx = null;
            _ekdReport = null;
            _reportProperty = null;
        }
        #endregion
    }
    #endregion
}
