using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.KDSCaculateService
{
    /// <summary>
    /// kds重算队列缓存
    /// </summary>
    public class KDSQueueService
    {
        /// <summary>
        /// A plain List with no locking, so it is not safe to use from several threads at once.
        /// </summary>
        private List<CalcReportTask> _cacQueue = new List<CalcReportTask>();

        /// <summary>
        /// 增加刷新任务
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public string AddKDSTaskQueue(CalcReportTask task)
        {
            // Always returns an empty string. The task's own TaskID is neither read nor assigned
            // here.
            string taskId = "";
            _cacQueue.Add(task);
            return taskId;
        }


        /// <summary>
        /// 主动将工作表刷新计算任务中移除
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public string RemoveKDSTaskQueue(CalcReportTask task)
        {
            string taskId = "";
            // Removes the first matching entry, compared by reference unless CalcReportTask
            // overrides Equals. A task that is not in the list is ignored.
            _cacQueue.Remove(task);
            return taskId;
        }

        /// <summary>
        /// 清除队列
        /// </summary>
        public void Clear()
        {
            _cacQueue.Clear();
        }


    }
    /// <summary>
    /// 在队列中临时存储的报表计算任务
    /// </summary>
    [Serializable]
    public class CalcReportTask
    {

        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskID { get; set; }

        /// <summary>
        /// Context
        /// </summary>
        public Context Ctx { get; set; }

        /// <summary>
        /// 带到后台的KDS上下文
        /// </summary>
        public KDSContext KDSCtx { get; set; }

        /// <summary>
        /// 待刷新的报表
        /// </summary>
        public EKDReport Report { get; set; }

        /// <summary>
        /// 工作表的Index
        /// </summary>
        public int SheetIndex { get; set; }
    }
}
