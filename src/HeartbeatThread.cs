/*
 * Schedules network heartbeat checks for computers whose heartbeat date is missing or stale, and
 * drains a shared queue of pending heartbeats with a pool of worker tasks. About every 9.5 seconds
 * Execute queries the database and starts a ping task on a bounded scheduler for each computer
 * that does not already have one running. It then tops up the worker tasks that call
 * ProcessHeartbeatQueue. The run interval switches between 1 second while work is pending and 10
 * seconds when idle. Clearing a computer's heartbeat date arms a 500 ms timer that forces an early
 * refill and run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.ZALVOTOInventory.Agent;
using QuabeNix.Service;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
    internal sealed class HeartbeatThread : ServiceThread
    {
        #region Fields
        

        /// <summary>
        /// The QueueingTaskScheduler caps how many ping tasks run concurrently, and Execute
        /// re-syncs its limit with the settings on each run.
        /// </summary>
        [NotNull]
        private readonly QueueingTaskScheduler HeartbeatTaskScheduler;
		
		/// TaskFactory that can queue requests to process
        [NotNull]
        private readonly TaskFactory HeartbeatTaskFactory;
		
        /// <summary>
        /// Access to the running list is serialized by locking on this set.
        /// </summary>
        private readonly SortedSet<ComputerHeartbeatBase> _pendingNetworkDiscoveryHeartbeats = new SortedSet<ComputerHeartbeatBase>();

        private readonly List<ComputerHeartbeatBase> _runningNetworkDiscoveryHeartbeats = new List<ComputerHeartbeatBase>();

        /// <summary>
        /// Maps each computer to its in-flight ping task, so a computer is never pinged twice at
        /// once.
        /// </summary>
        private readonly Dictionary<ComputerId, Task> RunningHeartbeats = new Dictionary<ComputerId, Task>();

        private readonly List<Task> RunningTasks = new List<Task>();

        #endregion
        #region Constructors

        public HeartbeatThread()
            : base(_fast)
        {
            HeartbeatTaskScheduler = new QueueingTaskScheduler(NetworkSettings.Current.MaxHeartbeatThreads);
            // In a debug build with a debugger attached, the scheduler is replaced by one with
            // eight threads. Execute also skips re-syncing the limit for debug builds.
            if (AppInfo.IsDebug && Debugger.IsAttached)
            {
                HeartbeatTaskScheduler = new QueueingTaskScheduler(8);
            }

            HeartbeatTaskFactory = new TaskFactory(HeartbeatTaskScheduler);

            _timer.Elapsed += TimerOnElapsed;

            ComputerServer.Current.HeartbeatDateChanged.Published += HeartbeatDateChanged;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Limits the number of workers to the pending work. For example, with 20 allowed threads
        /// and 3 pending heartbeats, only 3 workers run.
        /// </summary>
        public int MaxRunningTasks => Math.Min(NetworkSettings.Current.MaxHeartbeatThreads, ComputerHeartbeatBase.PendingCount);

        protected override void Execute()
        {
            #region Preflight

            if (AppInfo.IsNotDebug)
            {
                HeartbeatTaskScheduler.MaximumThreadCount = NetworkSettings.Current.MaxHeartbeatThreads;
            }

            // _interval of 9.5 s sits just under the 10 s slow interval, so every idle run refills
            // the queue, while at the 1 s fast interval the refill happens about every tenth run.
            if (_lastQueueFilledTime.Elapsed() > _interval)
            {
                // Add computers to queue that need a heartbeat check, then reset the elapsed timer
                using (var connection = DatabaseManager.Current.Connect())
                {
                    var sql = "select ComputerId, HeartbeatDate, HostName from Computers where HeartbeatDate is null";
                    IEnumerable<IDataRow> items;
                    if (NetworkSettings.Current.AutoHeartbeatEnabled)
                    {
                        var intervalSeconds = NetworkSettings.Current.HeartbeatIntervalSeconds;
                        var staleDate = DateTime.Now.AddSeconds(-intervalSeconds);
                        sql += " or (HeartbeatDate < @0)";

                        if (AgentServer.Current.AreAgentsEnabled && !AgentServer.Current.IsAgentAutoHeartbeatEnabled)
                        {
                            // Because and binds tighter than or, this exclusion narrows only the
                            // stale-date condition. Computers with no heartbeat date at all are
                            // still selected.
                            sql += " and ComputerId not in (select ComputerId from Agents where Status in ('External', 'Internal'))";
                        }

                        items = connection.Query(sql, staleDate);
                    }
                    else
                    {
                        items = connection.Query(sql);
                    }
                    var heartbeats = new List<ComputerHeartbeat>();
                    // Completed tasks are pruned first, so computers whose earlier ping has
                    // finished can be queued again.
                    RunningHeartbeats.RemoveWhere(item => item.Value.IsCompleted);
                    foreach (var item in items)
                    {
                        var computerId = Assertion.NotNull(item["ComputerId"].AsRowId<ComputerId>());
                        if (!RunningHeartbeats.ContainsKey(computerId))
                        {
                            var heartbeatDate = item["HeartbeatDate"].Reflect().AsDateTime();
                            var hostName = item["HostName"].AsString();
                            heartbeats.Add(new ComputerHeartbeat(computerId, hostName, heartbeatDate));
                        }
                    }

                    if (heartbeats.IsNotEmpty())
                    {
                        foreach (var heartbeat in heartbeats)
                        {
                            // StartNew on the custom scheduler returns a task wrapping the ping
                            // task. Unwrap stores the inner ping task, so IsCompleted reflects
                            // when the ping itself finishes.
                            RunningHeartbeats[heartbeat.ComputerId] = HeartbeatTaskFactory.StartNew(() => heartbeat.PingAsync(StoppingToken), StoppingToken).Unwrap();
                        }
                    }
                    _lastQueueFilledTime = DateTime.Now;
                }
            }

            #endregion

            #region Post Flight

            // Remove completed tasks
            RunningTasks.RemoveAll(item => item.IsCompleted);

            // Start new tasks until we have hit our max
            while (RunningTasks.Count < MaxRunningTasks)
            {
                // Each worker runs ProcessHeartbeatQueue, which handles one heartbeat and then
                // ends, so workers are replaced on later runs while items remain pending.
                RunningTasks.Add(Tasks.Run(ProcessHeartbeatQueue, allowMultipleSchedule: false));
            }

            #endregion

            #region Increase Interval

            if (ComputerHeartbeatBase.PendingCount == 0)
            {
                Interval = _slow;
            }
            else
            {
                Interval = _fast;
            }

            #endregion
        }

        #endregion

        #region Fields

        private static readonly Timer _timer = new Timer { AutoReset = false, Interval = 500.0 };

        private static readonly TimeSpan _fast = TimeSpan.FromSeconds(1);

        private static readonly TimeSpan _interval = TimeSpan.FromSeconds(9.5);

        private static readonly TimeSpan _slow = TimeSpan.FromSeconds(10);

        #endregion

        private DateTime _lastQueueFilledTime = DateTime.MinValue;
        

        private void HeartbeatDateChanged(ComputerHeartbeatDateChangedArgs[] e)
        {
            // Only a cleared heartbeat date triggers early processing, and a changed date does
            // not.
            if (e.Any(item => item.HeartbeatDate == null))
            {
                StartManualProcessing();
            }
        }

        private void ProcessHeartbeatQueue()
        {
            try
            {
                var heartbeat = ComputerHeartbeatBase.GetHeartbeat();
                if (heartbeat != null)
                {
                    try
                    {
                        // The ping is waited on synchronously with no cancellation token, and
                        // Update runs only after the ping has completed.
                        heartbeat.PingAsync(default(System.Threading.CancellationToken)).Wait();
                        heartbeat.Update();
                    }
                    finally
                    {
                        lock (_pendingNetworkDiscoveryHeartbeats)
                        {
                            _runningNetworkDiscoveryHeartbeats.Remove(heartbeat);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                QuabeNix.Diagnostics.Log.Current.Warning(exception);
            }
        }

        public static void StartManualProcessing()
        {
            // The timer does not auto-reset, so each start produces a single elapsed event after
            // 500 ms.
            _timer.Start();
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Allow queue to fill
            _lastQueueFilledTime = DateTime.MinValue;

            // Update
            RunImmediately();
        }
    }
}
