// Stand-in for the host service contracts (Kingdee.BOS.Contracts and neighbours) and the service
// factory through which the application server hands them to the library: each contract is
// served in process by the stand-in implementation registered for it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IKDSCaculateService
    {
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter);

        DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter);
    }

    public interface ITemporaryTableService
    {
        void DropTable(Context ctx, HashSet<string> tableNames);
    }

    public interface IPermissionService
    {
        List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId);
    }

    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    public interface IUserParameterService
    {
        string Load(Context ctx, string formId, long userId, string key);
    }

    public interface IKDSReportInfoService
    {
        EKDReport GetReportDetail(Context ctx, KDSContext kdsContext, Guid reportId, bool loadSheets);
    }

    public interface IKDSReportUpdateService
    {
    }

    /// <summary>
    /// The services of the host, by contract.
    /// </summary>
    public static class ServiceFactory
    {
        private static readonly ConcurrentDictionary<Type, Func<object>> _services = new ConcurrentDictionary<Type, Func<object>>();

        /// <summary>
        /// The stand-in that serves each contract unless a host registers another.
        /// </summary>
        private static readonly Dictionary<Type, Type> _defaults = new Dictionary<Type, Type>
        {
            { typeof(IViewService), typeof(Kingdee.BOS.App.Core.ViewService) },
            { typeof(ITemporaryTableService), typeof(Kingdee.BOS.App.Data.TemporaryTableService) },
            { typeof(Kingdee.BOS.Computing.IComputeService), typeof(Kingdee.BOS.Computing.ComputeService) },
            { typeof(IUserParameterService), typeof(Kingdee.BOS.App.Core.UserParameterService) },
            { typeof(ITimeService), typeof(Kingdee.BOS.App.Core.TimeService) },
            { typeof(IPermissionService), typeof(Kingdee.BOS.App.Security.PermissionService) },
            { typeof(IKDSReportInfoService), typeof(Kingdee.BOS.App.Core.KDSReportInfoService) },
            { typeof(IKDSReportUpdateService), typeof(Kingdee.BOS.App.Core.KDSReportUpdateService) },
            { typeof(Kingdee.BOS.Contracts.Report.IKDSFunctionInfoService), typeof(Kingdee.BOS.App.Core.KDSFunctionInfoService) },
        };

        /// <summary>
        /// Serves a contract with the given implementation from now on; null goes back to the
        /// stand-in.
        /// </summary>
        public static void Register<T>(Func<T> create) where T : class
        {
            Func<object> removed;
            if (create == null)
            {
                _services.TryRemove(typeof(T), out removed);
                return;
            }
            _services[typeof(T)] = () => create();
        }

        /// <summary>
        /// A new instance of the implementation that serves the contract.
        /// </summary>
        public static T GetService<T>(Context ctx) where T : class
        {
            Func<object> create;
            if (_services.TryGetValue(typeof(T), out create))
            {
                return (T)create();
            }
            Type type;
            if (_defaults.TryGetValue(typeof(T), out type))
            {
                return (T)Activator.CreateInstance(type);
            }
            throw new KDException("", string.Format("No service serves the contract {0}.", typeof(T).FullName));
        }

        public static IViewService GetViewService(Context ctx)
        {
            return GetService<IViewService>(ctx);
        }

        public static IUserParameterService GetUserParameterService(Context ctx)
        {
            return GetService<IUserParameterService>(ctx);
        }

        public static ITimeService GetTimeService(Context ctx)
        {
            return GetService<ITimeService>(ctx);
        }

        public static IKDSReportInfoService GetKDSReportInfoService(Context ctx)
        {
            return GetService<IKDSReportInfoService>(ctx);
        }

        public static Kingdee.BOS.Contracts.Report.IKDSFunctionInfoService GetKDSFunctionInfoService(Context ctx)
        {
            return GetService<Kingdee.BOS.Contracts.Report.IKDSFunctionInfoService>(ctx);
        }
    }
}

namespace Kingdee.BOS.App
{
    /// <summary>
    /// The services of the host that need no context.
    /// </summary>
    public static class ServiceHelper
    {
        public static T GetService<T>() where T : class
        {
            return Kingdee.BOS.Contracts.ServiceFactory.GetService<T>(null);
        }
    }
}

namespace Kingdee.BOS.Contracts.Report
{
    public interface IKDSFunctionCalculateService
    {
    }

    /// <summary>
    /// The value of one function call, as text, or an error text starting with "#".
    /// </summary>
    public interface IKDSFunctionInfoService
    {
        string QueryFunctionInfo(Context ctx, KDSContext kdsContext, string functionName, int argCount, string[] args);
    }

    /// <summary>
    /// One function call of a cell, its value and error text.
    /// </summary>
    [Serializable]
    public class KDSFuncInfo
    {
        public string FuncStr { get; set; }

        public decimal FuncValue { get; set; }

        public string Tag { get; set; }
    }
}
