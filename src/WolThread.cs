/*
 * Wakes computers on a service thread that repeats every second. AddAsync queues a request and
 * asks the thread to run; each Execute pass sends a request's wake once, then checks its
 * heartbeat. A request ends and leaves the list when the heartbeat answers, when the time since
 * sending reaches the item's Timeout, when a call throws, or when its token is cancelled. The
 * caller's task completes to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Service;
using QuabeNix.ZALVOTOInventory.Computers;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Wakes computers: each queued item's wake is sent once, then its heartbeat is checked until
    /// it answers or its timeout passes.
    /// </summary>
    internal sealed class WolThread : ServiceThread
    {
        /// <summary>
        /// Shared by AddAsync callers, the service thread and cancellation callbacks, and always
        /// locked on itself.
        /// </summary>
        private readonly List<WakeRequest> _requests = new List<WakeRequest>();

        public WolThread()
            : base(TimeSpan.FromSeconds(1))
        {
        }

        /// <summary>
        /// True when the computer answers within the item's timeout, false when it does not.
        /// </summary>
        public Task<bool> AddAsync(IWakeOnLan item, CancellationToken cancellationToken)
        {
            var request = new WakeRequest(item, cancellationToken);
            lock (_requests)
            {
                _requests.Add(request);
            }
            // A token that is already cancelled runs this at once, so the task can be cancelled
            // before it is returned; TrySet calls avoid throwing when another path has already
            // settled it.
            cancellationToken.Register(() => End(request).TrySetCanceled());
            RunImmediately();
            return request.Result.Task;
        }

        protected override void Execute()
        {
            List<WakeRequest> requests;
            lock (_requests)
            {
                // A copy is walked so requests can be added or ended during the pass, and so the
                // lock is not held across network calls.
                requests = _requests.ToList();
            }
            foreach (var request in requests)
            {
                try
                {
                    if (request.Sent == null)
                    {
                        // Sent is set only after the wake succeeds; a failed send ends the request
                        // through the catch.
                        request.Item.SendWakeAsync(request.CancellationToken).Wait();
                        request.Sent = DateTime.Now;
                    }
                    // For example, with a 2-minute Timeout and Sent at 10:00:00, the first failed
                    // heartbeat at or after 10:02:00 completes the task with false.
                    if (request.Item.HeartbeatAsync(request.CancellationToken).Result)
                    {
                        End(request).TrySetResult(true);
                    }
                    else if (request.Sent.Value.Elapsed() >= request.Item.Timeout)
                    {
                        End(request).TrySetResult(false);
                    }
                }
                catch (Exception exception)
                {
                    // Failures surfaced by Wait or Result arrive wrapped in AggregateException,
                    // and that is what the task receives.
                    End(request).TrySetException(exception);
                }
            }
        }

        /// <summary>
        /// Each ending path both drops the request and settles its task; a second removal does
        /// nothing because List.Remove just returns false.
        /// </summary>
        private TaskCompletionSource<bool> End(WakeRequest request)
        {
            lock (_requests)
            {
                _requests.Remove(request);
            }
            return request.Result;
        }

        private sealed class WakeRequest
        {
            public WakeRequest(IWakeOnLan item, CancellationToken cancellationToken)
            {
                Item = item;
                CancellationToken = cancellationToken;
            }

            public IWakeOnLan Item { get; }

            public CancellationToken CancellationToken { get; }

            public TaskCompletionSource<bool> Result { get; } = new TaskCompletionSource<bool>();

            public DateTime? Sent { get; set; }
        }
    }
}
