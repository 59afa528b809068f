/*
 * Builds and caches one function provider per database id and user locale, mapping report formula
 * function names to IFunctionInfo instances. The constructor loads a name-to-type-name map from
 * FunctionObjectCache, adds the ESP and WRZ entries, and instantiates every entry into Functions.
 * A blank type name becomes an instance of the CustomFunction type with its FunctionName set.
 * Lookups through the indexer or GetFunction fall back to registering a name lazily from the same
 * map. GetNewInstance returns a shallow copy with its own Functions dictionary, while the function
 * objects, the map and the context stay shared with the cached factory.
 */
using System;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Interfaces;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// KDS函数工厂
    /// </summary>
    public class KDSFunctionFactory : FunctionsProvider
    {
        /// <summary>
        /// 自定义函数类,当取不到函数的处理类时，以此为默认的函数处理类
        /// </summary>
        private const string CUSTOM_FUNC_CLASS = "Kingdee.BOS.App.KDSCaculateService.Function.CustomFunction,Kingdee.BOS.App.KDSCaculateService";
        /// <summary>
        /// The lock only guards creation in Instance; reads go through the concurrent dictionary
        /// without it.
        /// </summary>
        private static object _lockObj = new object();
        /// <summary>
        /// Keyed by "{DBId}_{LCID}"; for example, LCID 2052 gives "&lt;DBId&gt;_2052", so each
        /// database and language gets its own factory.
        /// </summary>
        private static ConcurrentDictionary<string, KDSFunctionFactory> _dctFunctionFactory = new ConcurrentDictionary<string, KDSFunctionFactory>();
        /// <summary>
        /// Maps each function name to an assembly-qualified type name, filled by SetFunctionClass;
        /// a blank value means the name is handled by the custom function class.
        /// </summary>
        private Dictionary<string, string> _functionClasses;
        /// <summary>
        /// Resolved once when the instance is created and used for every map entry whose type name
        /// is blank.
        /// </summary>
        private Type _customFunctionClassType = Type.GetType(CUSTOM_FUNC_CLASS);
        /// <summary>
        /// Kept only so SetFunctionClass can pass it to FunctionObjectCache.
        /// </summary>
        private Context _ctx;

        //正常初始化全部
        private KDSFunctionFactory(Context ctx)
        {
            // Must be assigned before RegisteAllFunction, because SetFunctionClass reads _ctx.
            this._ctx = ctx;

            RegisteAllFunction();
        }

        /// <summary>
        /// 取现有实例，并创建新实例
        /// </summary>
        /// <param name="ctx">Context</param>
        /// <returns>函数工厂</returns>
        public static KDSFunctionFactory GetNewInstance(Context ctx)
        {
            // 先复制个函数工厂
            KDSFunctionFactory factory = Instance(ctx);
            // MemberwiseClone is shallow, so the copy shares _functionClasses, _ctx and, until the
            // next line replaces it, the Functions dictionary itself.
            KDSFunctionFactory newFactory = (KDSFunctionFactory)factory.MemberwiseClone();

            // 复制其中的functions
            ConcurrentDictionary<string, IFunctionInfo> newFunctions = new ConcurrentDictionary<string, IFunctionInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, IFunctionInfo> kv in newFactory.Functions)
            {
                // On a key clash, the value that was added first is kept.
                newFunctions.AddOrUpdate(kv.Key, kv.Value, (key, value) => value);
            }
            newFactory.Functions = newFunctions;
            return newFactory;
        }

        /// <summary>
        /// 单例
        /// </summary>
        /// <returns>函数工厂</returns>
        public static KDSFunctionFactory Instance(Context ctx)
        {
            KDSFunctionFactory factory;
            string ctxKey = String.Format("{0}_{1}", ctx.DBId, ctx.UserLocale.LCID);
            // Double-checked creation: the first lookup avoids the lock on the common path, and
            // the second, inside the lock, makes sure two racing threads build only one factory
            // per key.
            if (!_dctFunctionFactory.TryGetValue(ctxKey, out factory))
            {
                lock (_lockObj)
                {
                    if (!_dctFunctionFactory.TryGetValue(ctxKey, out factory))
                    {
                        factory = new KDSFunctionFactory(ctx);
                        _dctFunctionFactory.TryAdd(ctxKey, factory);
                    }
                }
            }
            return factory;
        }

        /// <summary>
        /// 重置函数工厂
        /// </summary>
        /// <param name="ctx">Context</param>
        public void ResetFactory(Context ctx)
        {
            // Uses only the passed context, not this instance. Removing the entry makes the next
            // Instance call build a fresh factory and reload the function classes, while factories
            // already handed out keep working.
            string ctxKey = String.Format("{0}_{1}", ctx.DBId, ctx.UserLocale.LCID);
            if (_dctFunctionFactory.ContainsKey(ctxKey))
            {
                KDSFunctionFactory factoryTemp;
                _dctFunctionFactory.TryRemove(ctxKey, out factoryTemp);
            }
        }
       
        public override IFunctionInfo this[string funcName]
        {
            get
            {
                // An unknown name, or one whose type cannot be loaded, makes GetFunction return
                // null, which is turned into a KDException carrying the name.
                IFunctionInfo ret = this.GetFunction(funcName);
                if (ret == null)
                {
                    throw new KDException("", String.Format(ResManager.LoadKDString("不支持函数名{0}", "002407000001282", SubSystemType.BOS), funcName));
                }
                return ret;
            }
        }

        /// <summary>
        /// 取回函数对象，如果函数不存在时可能会添加函数，导致在多线程情况下对函数循环引用情况。
        /// 建议使用时，先调用系统配置，添加函数，此阶段不要获取对象
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public IFunctionInfo GetFunction(string funcName)
        {
            IFunctionInfo funInfo;
            bool fetched = this.Functions.TryGetValue(funcName, out funInfo);
            if (fetched)
            {
                return funInfo;
            }
            else
            {
                // On a miss, the name is registered lazily from _functionClasses; this yields null
                // when the name is not in the map or its type cannot be resolved.
                return RegisteFunction(funcName);
            }
        }

        /// <summary>
        /// 报表使用的函数清单
        /// </summary>
        public override ConcurrentDictionary<string, IFunctionInfo> Functions
        {
            get { return base.Functions; }
            // The protected setter lets GetNewInstance swap in its copied dictionary.
            protected set { base.Functions = value; }
        }

        /// <summary>
        /// 分析函数类型，并注册到函数提供程序对象中
        /// </summary>
        /// <param name="functionName">函数名称</param>
        private IFunctionInfo RegisteFunction(string functionName)
        {
            IFunctionInfo funcInfo = null;
            string strfuncType;
            // Names absent from the map give null and are not stored, so every lookup of such a
            // name repeats this check.
            if (_functionClasses.TryGetValue(functionName, out strfuncType))
            {
                if (!String.IsNullOrWhiteSpace(strfuncType))
                {
                    // Type.GetType returns null for a name it cannot resolve, which leaves
                    // funcInfo null and nothing registered.
                    Type type = Type.GetType(strfuncType);
                    if (type != null)
                    {
                        funcInfo = (IFunctionInfo)Activator.CreateInstance(type);
                    }
                }
                else
                {
                    ICustomFunction customFunction = (ICustomFunction)Activator.CreateInstance(_customFunctionClassType);
                    customFunction.FunctionName = functionName;
                    funcInfo = customFunction;
                }
            }
            // 添加到函数列表
            if (funcInfo != null)
            {
                // If another thread registered the same name first, TryAdd keeps that object, yet
                // this new one is still returned, so two callers can get different instances for
                // one name.
                this.Functions.TryAdd(functionName, funcInfo);
            }
            return funcInfo;
        }

        /// <summary>
        /// 分析表达式所用的函数：先从本地缓存中提取，然后再动态分析
        /// <para >该过程中会进行初次缓存的初始化过程！</para>
        /// </summary>
        private void RegisteAllFunction()
        {
            // Has to run first, because the loop below iterates _functionClasses.
            SetFunctionClass();
            new FunctionElementFactory();

            foreach (KeyValuePair<string, string> kv in _functionClasses)
            {
                // Entries already present in Functions are kept and not replaced by new instances.
                if (this.Functions.ContainsKey(kv.Key))
                {
                    continue;
                }

                // 以系统函数作为键值加载系统函数
                if (!string.IsNullOrWhiteSpace(kv.Value))
                {
                    Type type = Type.GetType(kv.Value);
                    if (type != null)
                    {
                        this.Functions.TryAdd(kv.Key, (IFunctionInfo)Activator.CreateInstance(type));
                    }
                }
                else
                {
                    // 没有处理类的函数，以自定义函数处理
                    ICustomFunction customFunction = (ICustomFunction)Activator.CreateInstance(_customFunctionClassType);
                    customFunction.FunctionName = kv.Key;
                    this.Functions.TryAdd(kv.Key, customFunction);
                }
            }
        }

        /// <summary>
        /// 从函数对象缓存获取可用函数类型
        /// </summary>
        private void SetFunctionClass()
        {
            _functionClasses = FunctionObjectCache.Instance.GetFunctionClasses(_ctx);
            // Assigned after loading, so these two type names override whatever the cache returned
            // for ESP and WRZ.
            _functionClasses["ESP"] = "Kingdee.K3.FIN.CR.App.KDSFunc.EspFunction,Kingdee.K3.FIN.CR.App.KDSFunc";
            _functionClasses["WRZ"] = "Kingdee.K3.FIN.CR.App.KDSFunc.UnrecordedListFunction,Kingdee.K3.FIN.CR.App.KDSFunc";
        }
    }
}
