// Stand-in for the host compute-task service (Kingdee.BOS.Computing): a submitted task runs in
// process on a background thread, through the executor type it names; tasks are kept in a
// process-wide store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Core.Log;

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
        private byte[] _serializedProperties;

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
        /// Makes the properties travel with the task: they are kept as a serialised copy, from
        /// which the running task gets its own properties. Compression is not needed in process.
        /// </summary>
        public void SerializeProperties(bool compress)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, Properties);
                _serializedProperties = stream.ToArray();
            }
        }

        /// <summary>
        /// A copy of the task with its own property dictionary; with runCopy, the properties are
        /// read back from the serialised copy when there is one.
        /// </summary>
        internal ComputeTask Copy(bool runCopy)
        {
            ComputeTask copy = (ComputeTask)MemberwiseClone();
            if (runCopy && _serializedProperties != null)
            {
                using (MemoryStream stream = new MemoryStream(_serializedProperties))
                {
                    copy.Properties = (Dictionary<string, object>)new BinaryFormatter().Deserialize(stream);
                }
            }
            else
            {
                copy.Properties = new Dictionary<string, object>(Properties ?? new Dictionary<string, object>());
            }
            return copy;
        }
    }

    public interface IComputeService
    {
        void SubmitTask(Context ctx, ComputeTask task);

        ComputeTask[] GetTaskWithResult(Context ctx, string[] computeIds);

        void UpdateTask(Context ctx, ComputeTask task, bool notify);
    }

    /// <summary>
    /// Runs the submitted tasks one after another on a background thread (priorities are not
    /// needed) and keeps every task, by ComputeId, for the life of the process.
    /// </summary>
    public class ComputeService : IComputeService
    {
        private static readonly Dictionary<string, ComputeTask> _tasks = new Dictionary<string, ComputeTask>();
        private static readonly BlockingCollection<Action> _queue = StartWorker();

        private static BlockingCollection<Action> StartWorker()
        {
            BlockingCollection<Action> queue = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action run in queue.GetConsumingEnumerable())
                {
                    run();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return queue;
        }

        public void SubmitTask(Context ctx, ComputeTask task)
        {
            task.ComputeId = Guid.NewGuid().ToString("N");
            task.Status = ComputeStatus.Submitted;
            ComputeTask running = task.Copy(true);
            Store(task.Copy(false));
            _queue.Add(() => Run(ctx, running));
        }

        /// <summary>
        /// The tasks asked for, as copies, in the order asked; an unknown id gives a task with
        /// status Unknow.
        /// </summary>
        public ComputeTask[] GetTaskWithResult(Context ctx, string[] computeIds)
        {
            ComputeTask[] result = new ComputeTask[computeIds.Length];
            lock (_tasks)
            {
                for (int i = 0; i < computeIds.Length; i++)
                {
                    ComputeTask task;
                    result[i] = _tasks.TryGetValue(computeIds[i] ?? "", out task)
                        ? task.Copy(false)
                        : new ComputeTask { ComputeId = computeIds[i], Status = ComputeStatus.Unknow };
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the task as it is now, with its properties (an executor adds its result there).
        /// </summary>
        public void UpdateTask(Context ctx, ComputeTask task, bool notify)
        {
            Store(task.Copy(false));
        }

        private static void Store(ComputeTask task)
        {
            lock (_tasks)
            {
                _tasks[task.ComputeId] = task;
            }
        }

        private static void SetStatus(string computeId, ComputeStatus status, string errorMessage)
        {
            lock (_tasks)
            {
                _tasks[computeId].Status = status;
                _tasks[computeId].ErrorMessage = errorMessage;
            }
        }

        private static void Run(Context ctx, ComputeTask task)
        {
            task.Status = ComputeStatus.Running;
            SetStatus(task.ComputeId, ComputeStatus.Running, null);
            try
            {
                IComputeTaskExecutor executor = (IComputeTaskExecutor)Activator.CreateInstance(task.ExecutorType);
                executor.Execute(new ComputeContext(task));
                SetStatus(task.ComputeId, ComputeStatus.Finished, null);
            }
            catch (Exception ex)
            {
                SetStatus(task.ComputeId, ComputeStatus.Error, ex.Message);
                new Kingdee.BOS.App.Log().WriteLog(ctx, new LogObject { OperateName = "ComputeTask " + task.Title, Description = ex.ToString() });
            }
        }
    }
}
