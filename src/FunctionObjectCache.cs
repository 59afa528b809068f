/*
 * Caches the enabled custom report functions and function groups for each data area.
 * FunctionObjectCache is a process-wide singleton that maps each context's area cache key to one
 * FunctionObject, creating it on first use, and each public method just finds that object and
 * delegates to it. FunctionObject loads its records in its constructor and keeps parallel
 * dictionaries keyed by function number, plus a cache of built function elements. Update, delete
 * and refresh change the area's FunctionObject first and then reset the function factory for the
 * context, so the factory rebuilds from the new state.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.KDSReportEntity.OuterFunc.CustomFunc;
using Kingdee.BOS.Util;
using Kingdee.BOS.KDSReportEntity.OuterData;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.App.LogService;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// 自定义函数缓存
    /// </summary>
    public class FunctionObjectCache
    {
        /// <summary>
        /// Created lazily by Instance; the same static _lockObj also guards additions to the
        /// per-area dictionary.
        /// </summary>
        private static FunctionObjectCache _instance;

        /// <summary>
        /// 自定义函数对象
        /// </summary>
        private Dictionary<string, FunctionObject> _functionObjects;

        /// <summary>
        /// Private, so the only instance is the one handed out by Instance.
        /// </summary>
        private FunctionObjectCache()
        {
            _functionObjects = new Dictionary<string, FunctionObject>();
        }

        private static object _lockObj = new object();
        public static FunctionObjectCache Instance
        {
            get
            {
                // Double-checked: the unlocked test skips the lock once the instance exists, and
                // the second test inside the lock stops two threads that both saw null from
                // creating two instances.
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new FunctionObjectCache();
                        }
                    }
                }
                
                return _instance;
            }
        }

        private FunctionObject GetFunctionObjectInstance(Context ctx)
        {
            FunctionObject funcObject;

            // One FunctionObject per area key, so contexts of the same area share cached functions
            // while different areas stay separate.
            string key = ctx.GetAreaCacheKey();
            if (!_functionObjects.TryGetValue(key, out funcObject))
            {
                lock (_lockObj)
                {
                    // Rechecked under the lock because another thread may have added the area
                    // between the first lookup and taking the lock; without it Add would throw on
                    // the duplicate key. The new FunctionObject loads from the database while the
                    // lock is held, so other areas' first requests wait for that load.
                    if (!_functionObjects.TryGetValue(key, out funcObject))
                    {
                        funcObject = new FunctionObject(ctx);
                        _functionObjects.Add(key, funcObject);
                    }
                }
            }

            return funcObject;
        }

        /// <summary>
        /// 获取自定义函数单据对象
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public DynamicObject GetFunctionObject(Context ctx, string functionName)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            // Returns null when the name is not an enabled custom function; matching ignores case.
            return funcObject.GetFunctionObject(ctx, functionName);
        }

        /// <summary>
        /// 所有函数分组
        /// </summary>
        public Dictionary<string, string> GetFunctionGroups(Context ctx)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            return funcObject.GetFunctionGroups(ctx);
        }

        /// <summary>
        /// 获取自定义函数数据对象，排除了序列化有问题的字段值
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, CustomFuncData> GetFunctionDatas(Context ctx)
        {
            // Unlike the other getters here, this goes through ObjectUtils.CreateCopy instead of
            // handing out the cached dictionary.
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            return funcObject.GetFunctionDatas(ctx);
        }

        /// <summary>
        /// 获取自定义函数单据对象
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DynamicObject> GetFunctionObjects(Context ctx)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            // The cached dictionary itself is returned, so changes made by a caller are seen by
            // every user of the same area.
            return funcObject.GetFunctionObjects(ctx);
        }

        /// <summary>
        /// 获取自定义函数实现类
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetFunctionClasses(Context ctx)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            return funcObject.GetFunctionClasses(ctx);
        }

        /// <summary>
        /// 获取自定义函数元素
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public FunctionElement GetFunctionElement(Context ctx, string functionName, bool initParameterValue)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            // With initParameterValue true the element is always rebuilt; otherwise a cached
            // element is reused when present.
            return funcObject.GetFunctionElement(ctx, functionName, initParameterValue);
        }

        /// <summary>
        /// 取自定义函数实现类
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public string GetFunctionClass(Context ctx, string funcName)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            // A known name with a blank class falls back to the built-in CustomFunction type name;
            // an unknown name gives null.
            return funcObject.GetFunctionClass(ctx, funcName);
        }

        /// <summary>
        /// 取自定义函数数据层实现类
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public string GetFunctionDataServiceClass(Context ctx, string funcName)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            return funcObject.GetFunctionDataServiceClass(ctx, funcName);
        }

        /// <summary>
        /// 更新自定义函数对象
        /// </summary>
        /// <returns></returns>
        public void UpdateFunctionObject(Context ctx, DynamicObject obj)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            funcObject.UpdateFunctionObject(ctx, obj);
            // The factory reset follows the cache update so the reset factory sees the new
            // definition.
            KDSFunctionFactory.Instance(ctx).ResetFactory(ctx);
        }

        /// <summary>
        /// 删除自定义函数对象
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public void DeleteFunctionObject(Context ctx, string functionName)
        {
            FunctionObject funcObject = GetFunctionObjectInstance(ctx);
            // The cached maps and the element cache inside FunctionObject drop this name.
            funcObject.DeleteFunctionObject(functionName);
            KDSFunctionFactory.Instance(ctx).ResetFactory(ctx);
        }

        /// <summary>
        /// 刷新自定义函数缓存集合
        /// </summary>
        /// <returns></returns>
        public void RefreshFunctionObjectCache(Context ctx)
        {
            // This path takes the same lock as GetFunctionObjectInstance. If the area is new, it
            // builds the FunctionObject and adds it directly.
            string key = ctx.GetAreaCacheKey();
            FunctionObject funcObject;
            lock (_lockObj)
            {
                if (_functionObjects.TryGetValue(key, out funcObject))
                {
                    // An existing area reloads everything from the database in place, which also
                    // empties its element cache; a new area is loaded by its constructor.
                    funcObject.RefreshFunctionObjectCache(ctx);
                }
                else
                {
                    funcObject = new FunctionObject(ctx);
                    _functionObjects.Add(key, funcObject);
                }
            }

            // The reset runs outside the lock, after the area's data has been reloaded.
            KDSFunctionFactory.Instance(ctx).ResetFactory(ctx);
        }
    }

    /// <summary>
    /// FXP函数对象
    /// 私有化的设计
    /// </summary>
    internal class FunctionObject
    {
        /// <summary>
        /// Context captured at construction; UpdateFunctionObject uses it, not the caller's
        /// context, when rebuilding a function element.
        /// </summary>
        private Context _ctx;

        /// <summary>
        /// 所有的函数组
        /// </summary>
        private Dictionary<string, string> _functionGroups;

        /// <summary>
        /// 自定义函数对象
        /// </summary>
        private Dictionary<string, DynamicObject> _functionObjects;

        /// <summary>
        /// 自定义函数元素
        /// </summary>
        private Dictionary<string, FunctionElement> _functionElements;

        /// <summary>
        /// Guards the writes to _functionElements by threads of the same area.
        /// </summary>
        private object _lockObj = new object();

        /// <summary>
        /// 自定义函数实现类
        /// </summary>
        private Dictionary<string, string> _functionClasses;

        /// <summary>
        /// 自定义函数数据层实现类
        /// </summary>
        private Dictionary<string, string> _functionDataServiceClasses;

        /// <summary>
        /// 自定义函数数据
        /// </summary>
        private Dictionary<string, CustomFuncData> _functionDatas;

        /// <summary>
        /// Loading in the constructor means the object is fully populated, with two database loads
        /// done, before any getter can run.
        /// </summary>
        internal FunctionObject(Context ctx)
        {
            _ctx = ctx;
            InitFunctions(ctx);
        }

        /// <summary>
        /// 初始化函数
        /// 这里装载的只是自定义函数
        /// </summary>
        /// <param name="ctx"></param>
        private void InitFunctions(Context ctx)
        {
            // New dictionaries replace the old ones rather than being cleared, so a reload drops
            // functions that are gone or disabled and every built element. Every map ignores key
            // case except _functionElements, which uses the default case-sensitive comparer.
            _functionObjects = new Dictionary<string, DynamicObject>(StringComparer.OrdinalIgnoreCase);
            _functionClasses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _functionDataServiceClasses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _functionElements = new Dictionary<string, FunctionElement>();
            _functionGroups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _functionDatas = new Dictionary<string, CustomFuncData>(StringComparer.OrdinalIgnoreCase);

            IViewService viewService = ServiceFactory.GetViewService(ctx);
            // Only records whose FFORBIDSTATUS is 'A' are loaded; any other record is absent from
            // every map.
            DynamicObject[] dataObjects = viewService.Load(ctx, "CR_CustomFunction", null, OQLFilter.CreateHeadEntityFilter("FFORBIDSTATUS='A'"));
            
            foreach (var obj in dataObjects)
            {
                // Each record's Number is the shared key across four maps; a second record whose
                // Number differs only in case makes Add throw and stops the load.
                string key = obj["Number"].ToString();  //函数标识
                string functionClass = obj["FunctionClass"] as string;
                string dataServiceClass = obj["DataServiceClass"] as string;
                this._functionObjects.Add(key, obj);
                this._functionClasses.Add(key, functionClass);
                this._functionDataServiceClasses.Add(key, dataServiceClass);
                // The record is flattened into a CustomFuncData carrying its parameter list and
                // rules.
                this._functionDatas.Add(key, BuildCustomFuncData(ctx, obj));
            }

            //分组
            DynamicObject[] functionGroups = viewService.Load(ctx, "CR_FunctionGroup", null, OQLFilter.CreateHeadEntityFilter("FFORBIDSTATUS='A'"));
            foreach (var obj in functionGroups)
            {
                string key = obj["Number"].ToString();  //函数标识
                // Group names are resolved once in the loading context's user locale; later
                // callers of the same area receive that text whatever their own locale.
                string groupName = (obj["Name"] as LocaleValue).ToString(ctx.UserLocale);
                this._functionGroups.Add(key, groupName);
            }
        }

        private CustomFuncData BuildCustomFuncData(Context ctx, DynamicObject obj)
        {
            var paramList = GetCustomFuncParams(ctx, obj);
            // When the GroupID reference is not loaded, GroupNumber becomes empty while GroupID is
            // still read from GroupID_Id.
            var group = obj["GroupID"] as DynamicObject;
            return new CustomFuncData
            {
                FID = Convert.ToInt64(obj["Id"]),
                Number = Convert.ToString(obj["Number"]),
                Description = Convert.ToString(obj["Description"]),
                UseType = Convert.ToString(obj["UseType"]),
                IsSysPreset = Convert.ToBoolean(obj["IsSysPreset"]),
                GroupID = Convert.ToInt32(obj["GroupID_Id"]),
                GroupNumber = group == null ? "" : Convert.ToString(group["Number"]),
                FunctionInfo = Convert.ToString(obj["FunctionInfo"]),
                ParameterList = paramList,
                SourceType = Convert.ToString(obj["SourceType"])
            };
        }

        private static List<CustomFuncParam> GetCustomFuncParams(Context ctx, DynamicObject obj)
        {
            DynamicObjectCollection lstParam = obj["ParameterEntry"] as DynamicObjectCollection;   //输入参数
            var paramList = new List<CustomFuncParam>();
            // Entries without a ParameterId reference are skipped, so the list can be shorter than
            // the entry collection.
            if (lstParam != null)
            {
                foreach (DynamicObject paramObj in lstParam)
                {
                    DynamicObject paramId = paramObj["ParameterId"] as DynamicObject;
                    if (paramId != null)
                    {
                        var param = new CustomFuncParam()
                        {
                            Number = Convert.ToString(paramId["Number"]),
                            Name = Convert.ToString(paramId["Name"]),
                            ParameterType = Convert.ToInt32(paramId["ParameterType"]),
                            IsParamMust = Convert.ToBoolean(paramObj["IsParamMust"])
                        };
                        AddParamRula(ctx, paramId, param);

                        paramList.Add(param);
                    }
                }
            }

            // Runs after the declared parameters, so an added item-data-type parameter always
            // comes last.
            AddPramSetting(obj, paramList);

            return paramList;
        }

        /// <summary> 添加校验规则
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="paramId"></param>
        private static void AddParamRula(Context ctx, DynamicObject paramId, CustomFuncParam funcParam)
        {
            DynamicObjectCollection dataEntry = paramId["ParameterRula"] as DynamicObjectCollection;   //输入参数
            if (dataEntry != null && dataEntry.Count > 0)
            {
                foreach (DynamicObject paramObj in dataEntry)
                {
                    string rulaDesc = Convert.ToString(paramObj["RulaDesc"]);
                    string rulaValidator = Convert.ToString(paramObj["RulaValidator"]);
                    // A rule whose validator cannot be constructed is logged with its stack trace
                    // and message and skipped; the remaining rules are still added.
                    try
                    {
                        funcParam.ValidatorList.Add(new ParamRulaValidator(rulaDesc, rulaValidator));
                    }
                    catch(Exception ex)
                    {
                        var logger = new Log();
                        LogObject log = new LogObject();
                        log.OperateName = "BuildCustomFuncData.GetCustomFuncParams.AddParamRula";
                        log.Description = string.Format("StackTrace:{0}||Message:{1}", ex.StackTrace, ex.Message);
                        logger.WriteLog(ctx, log);
                    }
                }

            }
        }

        /// <summary>  设置是否需要添加项目数据类型参数
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="lstParameter"></param>
        /// <returns></returns>
        private static void AddPramSetting(DynamicObject obj, List<CustomFuncParam> lstParameter)
        {
            DynamicObjectCollection lstSetting = obj["SettingEntry"] as DynamicObjectCollection;   //输入参数
            // Any non-empty SettingEntry adds exactly one FItemDataType parameter with
            // ParameterType 5 and a localized name; the setting rows themselves are not read.
            if (lstSetting != null && lstSetting.Count > 0)
            {
                lstParameter.Add(new CustomFuncParam() { Number = "FItemDataType", Name = ResManager.LoadKDString("项目数据类型", "00215138000005018", SubSystemType.REPORT), ParameterType = 5 });
            }
        }

        /// <summary>
        /// 获取自定义函数单据对象
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public DynamicObject GetFunctionObject(Context ctx, string functionName)
        {
            if (this._functionObjects == null)
            {
                InitFunctions(ctx);
            }

            DynamicObject obj;
            // The lookup ignores case, so sum and SUM find the same record.
            if (!_functionObjects.TryGetValue(functionName, out obj))
            {
                obj = null;
            }

            return obj;
        }

        public Dictionary<string, string> GetFunctionGroups(Context ctx)
        {
            if (this._functionGroups == null)
            {
                InitFunctions(ctx);
            }

            return _functionGroups;
        }

        /// <summary>
        /// 获取自定义函数数据对象，排除了序列化有问题的字段值
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, CustomFuncData> GetFunctionDatas(Context ctx)
        {
            if (this._functionDatas == null)
            {
                InitFunctions(ctx);
            }
            //_functionDatas做了深拷贝
            return ObjectUtils.CreateCopy(_functionDatas) as Dictionary<string, CustomFuncData>;
        }

        /// <summary>
        /// 获取自定义函数单据对象
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DynamicObject> GetFunctionObjects(Context ctx)
        {
            if (this._functionObjects == null)
            {
                InitFunctions(ctx);
            }

            return _functionObjects;
        }

        /// <summary>
        /// 获取自定义函数实现类
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetFunctionClasses(Context ctx)
        {
            if (this._functionObjects == null)
            {
                InitFunctions(ctx);
            }

            return _functionClasses;
        }


        /// <summary>
        /// 获取自定义函数元素
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public FunctionElement GetFunctionElement(Context ctx, string functionName, bool initParameterValue)
        {
            if (this._functionObjects == null)
            {
                InitFunctions(ctx);
            }

            FunctionElement element;
            // With initParameterValue false a cached element is returned without locking; with
            // true the cache is bypassed and a fresh element always replaces the cached one.
            if (!initParameterValue)
            {
                if (_functionElements.TryGetValue(functionName, out element))
                {
                    return element;
                }
            }

            //没有找到则重新构造
            FunctionElementFactory factory = new FunctionElementFactory();
            // Built outside the lock, so two threads may build the same element and the later
            // write wins.
            element = factory.GetFunctionElement(ctx, functionName, initParameterValue);

            lock (_lockObj)
            {
                // Writes are made under the lock so concurrent writers do not damage the
                // dictionary; the read above takes no lock.
                if (this._functionElements.ContainsKey(functionName))
                {
                    this._functionElements[functionName] = element;
                }
                else
                {
                    this._functionElements.Add(functionName, element);
                }
            }

            return element;
        }

        /// <summary>
        /// 取自定义函数接口类
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public string GetFunctionClass(Context ctx, string funcName)
        {
            if (this._functionObjects == null)
            {
                InitFunctions(ctx);
            }

            // When the name is missing, functionClass keeps the null the out parameter sets and
            // null is returned; only a present but blank class gets the default type name.
            if (this._functionClasses.TryGetValue(funcName, out string functionClass))
            {
                if (string.IsNullOrWhiteSpace(functionClass))
                {
                    functionClass = "Kingdee.BOS.App.KDSCaculateService.Function.CustomFunction,Kingdee.BOS.App.KDSCaculateService";
                }
            }

            return functionClass;
        }

        /// <summary>
        /// 取自定义函数数据接口类
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public string GetFunctionDataServiceClass(Context ctx, string funcName)
        {
            if (this._functionObjects == null)
            {
                InitFunctions(ctx);
            }

            // Same rule as GetFunctionClass, with CustomFunctionService as the default type name.
            if (this._functionDataServiceClasses.TryGetValue(funcName, out string dataServiceClass))
            {
                if (string.IsNullOrWhiteSpace(dataServiceClass))
                {
                    dataServiceClass = "Kingdee.BOS.App.KDSCaculateService.Function.CustomFunctionService,Kingdee.BOS.App.KDSCaculateService";
                }
            }

            return dataServiceClass;
        }

        /// <summary>
        /// 获取自定义函数数据对象，排除了序列化有问题的字段值
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public CustomFuncData GetFunctionData(Context ctx, string funcName)
        {
            if (this._functionDatas == null)
            {
                InitFunctions(ctx);
            }

            // Returns the cached object itself, not the copy that GetFunctionDatas hands out.
            if (_functionDatas.TryGetValue(funcName, out var funcData))
            {
                return funcData;
            }

            return null;
        }

        /// <summary>
        /// 更新自定义函数对象
        /// </summary>
        /// <returns></returns>
        public void UpdateFunctionObject(Context ctx, DynamicObject obj)
        {
            // Does nothing when the maps were never built.
            if (this._functionObjects == null)
            {
                return;
            }

            // The record's Number is the key; each map is inserted into or overwritten so all of
            // them stay in step.
            string key = obj["Number"].ToString();  //函数标识
            if (this._functionObjects.ContainsKey(key))
            {
                this._functionObjects[key] = obj;
            }
            else
            {
                this._functionObjects.Add(key, obj);
            }
            if (this._functionClasses.ContainsKey(key))
            {
                this._functionClasses[key] = obj["FunctionClass"] as string;
            }
            else
            {
                this._functionClasses.Add(key, obj["FunctionClass"] as string);
            }
            if (this._functionDataServiceClasses.ContainsKey(key))
            {
                this._functionDataServiceClasses[key] = obj["DataServiceClass"] as string;
            }
            else
            {
                this._functionDataServiceClasses.Add(key, obj["DataServiceClass"] as string);
            }

            if (this._functionDatas.ContainsKey(key))
            {
                // CustomFuncData is rebuilt from the new record, including its parameters and
                // validators.
                this._functionDatas[key] = BuildCustomFuncData(ctx, obj);
            }
            else
            {
                this._functionDatas.Add(key, BuildCustomFuncData(ctx, obj));
            }

            FunctionElementFactory factory = new FunctionElementFactory();
            // The element is rebuilt with initParameterValue true and stored without taking
            // _lockObj.
            var element = factory.GetFunctionElement(_ctx, key, true);
            if (this._functionElements.ContainsKey(key))
            {
                this._functionElements[key] = element;
            }
            else
            {
                this._functionElements.Add(key, element);
            }
        }

        /// <summary>
        /// 删除自定义函数对象
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public void DeleteFunctionObject(string functionName)
        {
            if (this._functionObjects == null)
            {
                return;
            }

            // Remove on a missing key does nothing, so deleting an unknown name leaves the maps
            // unchanged.
            this._functionObjects.Remove(functionName);
            this._functionClasses.Remove(functionName);
            _functionDataServiceClasses.Remove(functionName);
            _functionDatas.Remove(functionName);
            _functionElements.Remove(functionName);
        }

        /// <summary>
        /// 刷新自定义函数缓存集合
        /// </summary>
        /// <returns></returns>
        public void RefreshFunctionObjectCache(Context ctx)
        {
            // Replaces every map with freshly loaded data, so in-memory updates are superseded by
            // what the database holds and all built elements are dropped.
            InitFunctions(ctx);
        }

    }
}
