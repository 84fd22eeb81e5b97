// Replacement of the maker's QuabeNix framework: threading helpers.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.Threading
{
    /// <summary>
    /// True once, for the first caller of TrySwitch.
    /// </summary>
    public sealed class OneTimeSwitch
    {
        private int _switched;

        public bool TrySwitch() => Interlocked.Exchange(ref _switched, 1) == 0;

        public static implicit operator bool(OneTimeSwitch value) => Volatile.Read(ref value._switched) == 1;
    }

    public static class Threads
    {
        public static Thread StartBackgroundThread(ThreadStart start, string name)
        {
            var thread = new Thread(start) { IsBackground = true, Name = name };
            thread.Start();
            return thread;
        }
    }

    /// <summary>
    /// Runs queued tasks in order on at most MaximumThreadCount threads at once.
    /// </summary>
    public sealed class QueueingTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _queue = new LinkedList<Task>();
        private int _running;

        public QueueingTaskScheduler(int maximumThreadCount)
        {
            MaximumThreadCount = maximumThreadCount;
        }

        public int MaximumThreadCount { get; set; }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_queue)
            {
                return new List<Task>(_queue);
            }
        }

        protected override void QueueTask(Task task)
        {
            lock (_queue)
            {
                _queue.AddLast(task);
                StartWorkers();
            }
        }

        private void StartWorkers()
        {
            while (_running < Math.Max(1, MaximumThreadCount) && _queue.Count > 0)
            {
                _running++;
                ThreadPool.UnsafeQueueUserWorkItem(_ => Work(), null);
            }
        }

        private void Work()
        {
            while (true)
            {
                Task task;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _running--;
                        return;
                    }
                    task = _queue.First.Value;
                    _queue.RemoveFirst();
                }
                TryExecuteTask(task);
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
    }
}
