// Stand-in for the host compute-task service (Kingdee.BOS.Computing): a submitted task runs in
// process on a background thread, through the executor type it names.
using System;
using System.Collections.Generic;
using Kingdee.BOS;

namespace Kingdee.BOS.Computing
{
    public interface IComputeTaskExecutor
    {
        void Execute(ComputeContext ctx);
    }

    public class ComputeContext
    {
        public ComputeContext(ComputeTask task)
        {
            Task = task;
        }

        public ComputeTask Task { get; private set; }
    }

    public enum ComputeStatus
    {
        Unknow = 0, Submitted = 1, Running = 2, Finished = 3, Error = 4, Cancel = 5
    }

    public enum ComputePriority
    {
        Low = 0, Normal = 1, High = 2
    }

    [Serializable]
    public class ComputeTask
    {
        public ComputeTask()
        {
            Properties = new Dictionary<string, object>();
        }

        public string ComputeId { get; set; }

        public Context BOSContext { get; set; }

        public long OriginatorId { get; set; }

        public Type ExecutorType { get; set; }

        public string Title { get; set; }

        public ComputeStatus Status { get; set; }

        public ComputePriority Priority { get; set; }

        public string ErrorMessage { get; set; }

        public Dictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Makes the properties travel with the task: they are kept as a serialised copy.
        /// </summary>
        public void SerializeProperties(bool compress)
        {
            throw new NotImplementedException();
        }
    }

    public interface IComputeService
    {
        void SubmitTask(Context ctx, ComputeTask task);

        ComputeTask[] GetTaskWithResult(Context ctx, string[] computeIds);

        void UpdateTask(Context ctx, ComputeTask task, bool notify);
    }

    public class ComputeService : IComputeService
    {
        public void SubmitTask(Context ctx, ComputeTask task)
        {
            throw new NotImplementedException();
        }

        public ComputeTask[] GetTaskWithResult(Context ctx, string[] computeIds)
        {
            throw new NotImplementedException();
        }

        public void UpdateTask(Context ctx, ComputeTask task, bool notify)
        {
            throw new NotImplementedException();
        }
    }
}
