/*
 * Creates and caches one IFunctionDataService per function name for each factory instance,
 * matching names case-insensitively. On the first request for a name it asks FunctionObjectCache
 * for the service's type name and instantiates it with Activator.
 */
using Kingdee.BOS.App.KDSCaculateService.Function;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// 计算数据服务工厂
    /// </summary>
    public class KDSFunctionServiceFactory
    {
        /// <summary>
        /// A plain dictionary with no locking, filled lazily by GetFunctionService.
        /// </summary>
        private Dictionary<string, IFunctionDataService> _funcServiceManager;

        /// <summary>
        /// 构造函数
        /// </summary>
        public KDSFunctionServiceFactory()
        {
            _funcServiceManager = new Dictionary<string, IFunctionDataService>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取函数数据服务类
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="funcName">函数名称</param>
        /// <param name="args">函数参数</param>
        /// <returns>计算服务类</returns>
        public IFunctionDataService GetFunctionService(Context ctx, string funcName, string[] args)
        {
            IFunctionDataService funcService = null;
            if (_funcServiceManager.TryGetValue(funcName, out funcService))
            {
                return funcService;
            }
            //字符转对象
            string strType = FunctionObjectCache.Instance.GetFunctionDataServiceClass(ctx, funcName);
            // When the type name cannot be resolved, null is returned and nothing is cached, so
            // the next call for that name looks it up again.
            Type type = Type.GetType(strType);
            if (type != null)
            {
                funcService = (IFunctionDataService)Activator.CreateInstance(type);
                // Only successfully created services are cached; later calls return the same
                // instance whatever the context.
                _funcServiceManager[funcName] = funcService;
            }
            return funcService;
        }
    }
}
