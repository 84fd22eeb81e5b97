/*
 * Batches wake-on-LAN requests by the remote computer that will send them, and hands each batch to
 * a WakeStep on that computer. When a distributed-wake event is published, DistributedWolThread
 * enqueues the request under every computer that GetOnlineSubnetComputers returns for the target.
 * Each remote computer gets one DistributedWolComputer, and the target is added to it. Each
 * Execute pass first disposes batches that have finished or run too long, then dequeues the ready
 * batches, runs them and moves them to the running list. When a computer comes online, it is
 * removed from every pending batch, and any batch left empty is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using QuabeNix.Authentication;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using QuabeNix.Product;
using QuabeNix.Service;
using System.Xml.Linq;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// One batch of targets to wake through one remote computer. It is filled while pending, run
    /// once by RunDistributedWake and then disposed by the thread.
    /// </summary>
    internal sealed class DistributedWolComputer : IDisposable
    {
        /// <summary>
        /// Together these drive ReadyToProcess. A batch runs 5 seconds after creation, or sooner
        /// once 2 seconds pass with no new target added. For example, with adds at 0s, 1s and 1.5s,
        /// it is ready just after 3.5s.
        /// </summary>
        private static readonly TimeSpan MustRunAfterCreated = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MaximumBufferAfterModified = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Set only after the step has started. Null means either not yet run or failed to start.
        /// </summary>
        private DateTime? _started;
        [CanBeNull] private WakeStep _wakeStep;

        /// <summary>
        /// Keyed by target id, so a repeated request for the same target is ignored and its first
        /// MAC address is kept.
        /// </summary>
        private Dictionary<ComputerId, (Computer Computer, string MacAddress)> ComputersToWake { get; } =
            new Dictionary<ComputerId, (Computer, string)>();

        public DistributedWolComputer([NotNull] Computer remoteComputer)
        {
            Created = Modified = DateTime.UtcNow;

            RemoteComputer = remoteComputer;
        }

        private DateTime Created { get; }

        /// <summary>
        /// This is also true before RunDistributedWake, because _started is null then. The thread
        /// only checks it for batches already in _running.
        /// </summary>
        public bool IsFinished => _started == null || _wakeStep?.IsFinished == true;

        private DateTime Modified { get; set; }

        [NotNull]
        public Computer RemoteComputer { get; }

        /// <summary>
        /// Minutes since the step started, or 0 if it never started. The thread compares this with
        /// its timeout.
        /// </summary>
        public double RunnerTime => _started?.Elapsed().TotalMinutes ?? 0;

        /// <summary>
        /// With force, HardAbort follows the normal Abort on the same step.
        /// </summary>
        public void Abort(bool force = false)
        {
            _wakeStep?.Abort();

            if (force)
            {
                _wakeStep?.HardAbort();
            }
        }

        /// <summary>
        /// If Open returns null, nothing is added and Modified is left alone, so a target that
        /// cannot be opened does not extend the wait.
        /// </summary>
        internal void AddComputerId(ComputerServer.DistributedWakeArgs args)
        {
            if (!ComputersToWake.ContainsKey(args.ComputerId))
            {
                var computer = ComputerServer.Current.Open(args.ComputerId);
                if (computer != null)
                {
                    Modified = DateTime.UtcNow;
                    ComputersToWake.Add(args.ComputerId, (computer, args.MacAddress));
                }
            }
        }

        public bool ComputersToWakeIsEmpty()
        {
            return ComputersToWake.IsEmpty();
        }

        internal bool ReadyToProcess()
        {
            return Created.Elapsed() > MustRunAfterCreated || Modified.Elapsed() > MaximumBufferAfterModified;
        }

        public void RemoveComputer(ComputerId id)
        {
            ComputersToWake.Remove(id);
        }

        /// <summary>
        /// Tells the server which targets are being woken, writes the batch as XML to a temp file
        /// and starts a WakeStep on the remote computer with that file. Errors are logged and never
        /// thrown to the caller.
        /// </summary>
        public void RunDistributedWake()
        {
            try
            {
                ComputerServer.Current.OnDistributedWakeStarted(RemoteComputer.Id,
                    ComputersToWake.Keys.ToList());

                // Root holds one Computer element per target, with MACAddress and IPAddress
                // children. It then gets Log and Host elements carrying the debug flag and this
                // machine's name.
                var data = new XElement("DistributedWake");
                foreach (var (computer, macAddress) in ComputersToWake.Values)
                {
                    var wakeAddresses = Computer.GetWakeAddresses(computer, macAddress);

                    // Blank MAC addresses are dropped and duplicates merged. For example, three
                    // wake addresses sharing one MAC give a single MACAddress element.
                    var macAddresses = wakeAddresses.Select(item => item.MacAddress).Where(item => !string.IsNullOrEmpty(item)).Distinct().ToList();

                    var computerData = new XElement("Computer",
                        new XAttribute("Name", computer.HostName));
                    foreach (var currentMacAddress in macAddresses)
                    {
                        computerData.Add(new XElement("MACAddress", new XAttribute("Address", currentMacAddress)));
                    }
                    // Only entries with an IP address become IPAddress elements. Subnet is added
                    // only when present.
                    foreach (var ipAddress in wakeAddresses.Where(item => item.Address != null))
                    {
                        var ipData = new XElement("IPAddress", new XAttribute("Address", ipAddress.Address.NotNull()));
                        if (ipAddress.Subnet != null)
                        {
                            ipData.Add(new XAttribute("Subnet", ipAddress.Subnet));
                        }
                        computerData.Add(ipData);
                    }

                    data.Add(computerData);
                }

                data.Add(new XElement("Log", new XAttribute("IsEnabled", Log.Current.IsDebugEnabled)));
                data.Add(new XElement("Host", new XAttribute("Name", Environment.MachineName)));

                var xmlFile = QuabeNix.TempFolder.User.Process.GetTempFileName(true);
                var xmlDocument = new XDocument(data);
                xmlDocument.Save(xmlFile.FullName);
                // If the step cannot be created or started, _started stays null, so the batch
                // counts as finished and is disposed at the next run.
                try
                {
                    _wakeStep = new WakeStep(xmlFile, RemoteComputer);
                    _wakeStep.Start();
                    _started = DateTime.Now;
                }
                catch (Exception ex)
                {
                    Log.Current.Error(ex, $"Error waking from remote computer {RemoteComputer}");
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex, $"Error waking from remote computer {RemoteComputer.Name}. Computers attempting to wake: " + string.Join(", ", ComputersToWake.Select(item => item.Key)));
            }
        }

        public void Dispose()
        {
            _wakeStep?.Dispose();
        }
    }

    internal sealed class DistributedWolThread : ServiceThread
    {
        /// <summary>
        /// Batches still collecting targets, one per remote computer id. Accessed under a lock on
        /// itself.
        /// </summary>
        private readonly Dictionary<ComputerId, DistributedWolComputer> _pending =
            new Dictionary<ComputerId, DistributedWolComputer>();

        /// <summary>
        /// Batches whose RunDistributedWake has been called. Accessed under a lock on itself.
        /// </summary>
        [NotNull] private readonly List<DistributedWolComputer> _running = new List<DistributedWolComputer>();

        public DistributedWolThread() : base(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5))
        {
            ComputerServer.Current.OnDistributedWakeComputer += OnDistributedWakeComputerOnPublished;
            ComputerServer.Current.ComputerCameOnline += ComputerCameOnline;
        }

        /// <summary>
        /// Runs only when the product licence is not in free mode.
        /// </summary>
        protected override bool CanExecute()
        {
            return base.CanExecute() && ((QuabeNix.License.AAProductLicense)QuabeNix.License.ProductLicense.Current).IsNotFreeMode;
        }

        /// <summary>
        /// A target that came online on its own no longer needs waking. Every pending batch drops
        /// it, and batches left with no targets are discarded.
        /// </summary>
        private void ComputerCameOnline(ComputerId id)
        {
            lock (_pending)
            {
                _pending.ForEach(item =>
                {
                    item.Value.RemoveComputer(id);
                });

                _pending.RemoveWhere(item => item.Value.ComputersToWakeIsEmpty());
            }
        }

        /// <summary>
        /// Ready batches leave _pending under the lock. A later request for the same remote
        /// computer then starts a new batch instead of joining one already run.
        /// </summary>
        private IEnumerable<DistributedWolComputer> DequeueAllReady()
        {
            lock (_pending)
            {
                var computerIds = _pending.Where(item => item.Value.ReadyToProcess()).Select(item => item.Key).AsList();
                var computers = computerIds.Select(item => _pending[item]).AsList();

                _pending.RemoveItems(computerIds);

                return computers;
            }
        }

        private void Enqueue(ComputerId remoteComputerId, ComputerServer.DistributedWakeArgs args)
        {
            var remoteComputer = ComputerServer.Current.Open(remoteComputerId);
            if (remoteComputer != null)
            {
                lock (_pending)
                {
                    if (!_pending.ContainsKey(remoteComputerId))
                    {
                        _pending[remoteComputerId] = new DistributedWolComputer(remoteComputer);
                    }

                    _pending[remoteComputerId].AddComputerId(args);
                }
            }
        }

        protected override void Execute()
        {
            // The run timeout is twice the larger of the scan timeout and the install timeout,
            // both in minutes. For example, 30 and 20 give 60 minutes.
            var maxMinutes =
                Math.Max(PerformanceSettings.Current.ScanTimeoutMinutes,
                    DotNetSettings.Current.InstallTimeout.TotalMinutes) * 2;

            lock (_running)
            {
                // Batches over the timeout are force-aborted, removed and disposed before the
                // normal sweep of finished batches.
                foreach (var item in _running.Where(item => item.RunnerTime > maxMinutes).ToList())
                {
                    var exception = new TimeoutException("Distributed WOL thread locked up and was terminated");
                    exception.Data["Max Minutes"] = maxMinutes;
                    exception.Data["ActiveThreads"] = _running.Count;
                    exception.Data["PendingThreads"] = _pending.Count;

                    item.Abort(true);
                    _running.Remove(item);
                    item.Dispose();
                }

                // Includes batches whose step never started, because IsFinished is true when
                // _started is null.
                var finished = _running.Where(item => item.IsFinished).AsList();

                _running.RemoveItems(finished);

                finished.ForEach(item => { item.Dispose(); });
            }

            try
            {
                var ready = DequeueAllReady().AsList();
                if (ready.Any())
                {
                    lock (_running)
                    {
                        ready.ForEach(item =>
                        {
                            item.RunDistributedWake();
                        });

                        _running.AddRange(ready);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
        }

        /// <summary>
        /// The request fans out to each computer that GetOnlineSubnetComputers returns for the
        /// target, and each one becomes a remote computer that may send the wake.
        /// </summary>
        private void OnDistributedWakeComputerOnPublished(ComputerServer.DistributedWakeArgs args)
        {
            ComputerDataManager.Current.GetOnlineSubnetComputers(args.ComputerId).ForEach(item =>
            {
                Enqueue(item, args);
            });
        }

        /// <summary>
        /// Pending batches are discarded without running. Running ones get a non-forced abort.
        /// </summary>
        protected override void Stopping()
        {
            lock (_pending)
            {
                _pending.Clear();
            }

            lock (_running)
            {
                _running.ForEach(item => { item.Abort(false); });
            }
        }
    }
}
