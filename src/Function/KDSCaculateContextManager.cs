/*
 * Stores and reads per-thread values in named data slots, so calculation code can pass objects to
 * later calls on the same thread without passing them as parameters. The slot name is shared by
 * the whole process, but each thread keeps its own value: a value written with SetContext is seen
 * only by GetContext on that same thread. The report functions in this namespace read slots such
 * as "ReportProperty", "Context" and "EKDReport" directly through Thread.GetData. A value must be
 * stored on a thread before it can be read back there.
 */
using System;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.OuterFunc;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.Core.Metadata;
using System.Data;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using System.Data.SqlClient;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.OuterFunc.RunFunction;
using Kingdee.BOS.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Contracts.Report.FunctionService;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Contracts.BaseData;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Contracts.GL;
using Kingdee.BOS.Core.GL;
using Kingdee.BOS.App.Core.GL;
using Kingdee.BOS.Core.GL.ServiceArgs;
using Kingdee.BOS.Model.Nebula;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.KDSReportEntity.BaseData;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    public class KDSCaculateContextManager
    {
        #region 设置和读取param指定的上下文信息

        /// <summary>
        /// 设置当前线程内的数据（用于线程间信息传递）
        /// </summary>
        /// <param name="value">指定键槽对应的哈希表</param>
        /// <remarks>键槽对应的是哈希表，可以通过这个哈希表来传递和获取信息</remarks>
        public static void SetContext(object value)
        {
            // The overloads without a key all share the slot "DataSlot", so one value set here
            // replaces the other.
            SetContext("DataSlot", value);
        }

        /// <summary>
        /// 在指定的数据槽内存储数据
        /// </summary>
        /// <param name="sSlotKey">键槽名</param>
        /// <param name="value">存储值</param>
        public static void SetContext(string sSlotKey, object value)
        {
            string sSlotName;
            // A null or empty key is mapped to "DataSlot" here, whereas GetContext and
            // RemoveContext do nothing with such a key.
            if (string.IsNullOrEmpty(sSlotKey))
            {
                sSlotName = "DataSlot";
            }
            else
            {
                sSlotName = sSlotKey;
            }

            //写入线程
            var slot = System.Threading.Thread.GetNamedDataSlot(sSlotName);
            if (slot == null)
            {
                System.Threading.Thread.AllocateNamedDataSlot(sSlotName);
                slot = System.Threading.Thread.GetNamedDataSlot(sSlotName);
            }
            // Replaces any earlier value in this slot, but only for the calling thread; other
            // threads keep their own values.
            System.Threading.Thread.SetData(
                   slot,
                   value
                   );
        }

        /// <summary>
        /// 获取指定哈希表的数据
        /// </summary>
        /// <returns>返回数据哈希表</returns>
        public static object GetContext()
        {
            return GetContext("DataSlot");
        }

        /// <summary>
        /// 从指定的存储空间中获取值
        /// </summary>
        /// <param name="sSlotKey">键槽名</param>
        /// <returns>值</returns>
        public static object GetContext(string sSlotKey)
        {
            //默认值
            object ResultValue = null;
            string sSlotName = sSlotKey;

            //读取线程
            if (string.IsNullOrEmpty(sSlotName))
            {
                // A null or empty key returns null instead of falling back to "DataSlot" as
                // SetContext does.
                return null;
            }

            // 查找当前线程是否有当前的线程信息
            System.LocalDataStoreSlot namedSlot = System.Threading.Thread.GetNamedDataSlot(sSlotName);

            if (namedSlot == null)
            {
                ResultValue = null;
            }
            else
            {
                // Thread.GetData returns null when the calling thread never stored a value in this
                // slot.
                ResultValue = System.Threading.Thread.GetData(namedSlot);
            }

            return ResultValue;
        }

        /// <summary>
        /// Clears the calling thread's value for the given key by setting it to null; a null or
        /// empty key is ignored.
        /// </summary>
        public static void RemoveContext(string sSlotKey)
        {
            if (string.IsNullOrEmpty(sSlotKey))
            {
                return;
            }

            string sSlotName = sSlotKey;

            // GetNamedDataSlot allocates the slot when it is missing, so the branch below does not
            // run after this call and the slot is not freed; the current thread's value is cleared.
            var slot = System.Threading.Thread.GetNamedDataSlot(sSlotName);
            if (slot == null)
            {
                System.Threading.Thread.AllocateNamedDataSlot(sSlotName);
                slot = System.Threading.Thread.GetNamedDataSlot(sSlotName);
                System.Threading.Thread.FreeNamedDataSlot(sSlotKey);
            }
            System.Threading.Thread.SetData(slot, null);

        }
        #endregion
    }
}
