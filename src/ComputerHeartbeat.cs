/*
 * Runs reachability checks drawn from several registered sources and pings hosts over ICMP. Each
 * source is a pair of delegates: one yields its next check or null, and one counts what it still
 * holds. GetHeartbeat takes the sources in turn, and PendingCount sums their counts. The
 * inventory's own check pings the host name, stamps the local time, stores the result through the
 * computer data manager and publishes the new date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// A reachability check. Besides the inventory's own checks, other jobs register queues of
    /// checks that the heartbeat thread takes in turn.
    /// </summary>
    internal abstract class ComputerHeartbeatBase
    {
        /// <summary>
        /// Shared across threads; every access locks this list, and the delegates run while the
        /// lock is held.
        /// </summary>
        private static readonly List<Tuple<Func<ComputerHeartbeatBase>, Func<int>>> Queues = new List<Tuple<Func<ComputerHeartbeatBase>, Func<int>>>();
        /// <summary>
        /// Rotation cursor, advanced only under the lock and taken modulo the count when used. With
        /// three queues and cursor 4, the next call starts at queue 1.
        /// </summary>
        private static int _nextQueue;

        public static int PendingCount
        {
            get
            {
                lock (Queues)
                {
                    return Queues.Sum(queue => queue.Item2());
                }
            }
        }

        public static void AddQueue(Func<ComputerHeartbeatBase> getHeartbeat, Func<int> countPending)
        {
            lock (Queues)
            {
                Queues.Add(Tuple.Create(getHeartbeat, countPending));
            }
        }

        /// <summary>
        /// The next queued check, taking the queues in turn, or null when all are empty.
        /// </summary>
        public static ComputerHeartbeatBase GetHeartbeat()
        {
            lock (Queues)
            {
                // Tries each queue at most once per call and advances the cursor on every try, so
                // with two empty queues both delegates are called and null is returned.
                for (var tried = 0; tried < Queues.Count; tried++)
                {
                    var heartbeat = Queues[_nextQueue++ % Queues.Count].Item1();
                    if (heartbeat != null)
                    {
                        return heartbeat;
                    }
                }
                return null;
            }
        }

        public abstract Task<bool> PingAsync(CancellationToken cancellationToken);

        public virtual void Update()
        {
        }

        protected static async Task<bool> PingHostAsync(string hostName)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // Timeout of 2000 ms. Any status but Success, and any exception, counts as
                    // offline.
                    var reply = await ping.SendPingAsync(hostName, 2000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Pings a computer of the inventory and records its heartbeat.
    /// </summary>
    internal sealed class ComputerHeartbeat : ComputerHeartbeatBase
    {
        private readonly string _hostName;

        public ComputerHeartbeat(ComputerId computerId, string hostName, DateTime? heartbeatDate)
        {
            ComputerId = computerId;
            _hostName = hostName;
            HeartbeatDate = heartbeatDate;
        }

        public ComputerId ComputerId { get; }

        public DateTime? HeartbeatDate { get; private set; }

        public override async Task<bool> PingAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty host name skips the ping and counts as offline, but the date is
            // still stamped, stored and published.
            var isOnline = !string.IsNullOrEmpty(_hostName) && await PingHostAsync(_hostName);
            HeartbeatDate = DateTime.Now;
            ComputerDataManager.Current.SetHeartbeat(ComputerId, isOnline, HeartbeatDate);
            ComputerServer.Current.HeartbeatDateChanged.Publish(new[] { new ComputerHeartbeatDateChangedArgs(ComputerId, HeartbeatDate) });
            return isOnline;
        }
    }
}
