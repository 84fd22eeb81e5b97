/*
 * Schedules and supervises computer scans. Inserted scan ids, plus any still queued at startup,
 * become RunningScan objects in a pending map, which the runner's shared scan queue drains through
 * TryDequeue. The thread ticks every half second, but the full pass runs at most every five
 * seconds. That pass updates active scans, aborts overdue ones, retires finished ones and starts
 * queued work up to the thread limit. Nothing runs until default credentials exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Authentication;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using QuabeNix.Service;
using QuabeNix.Threading.Tasks;

namespace QuabeNix.ZALVOTOInventory
{
	internal class ScannerThreads : ServiceThread
	{
		/// <summary>
		/// Both maps are static and shared by every instance; ActiveScans maps each scan to itself
		/// and serves as a concurrent set.
		/// </summary>
		[NotNull]private static readonly ConcurrentDictionary<RunningScanBase, RunningScanBase> ActiveScans = new ConcurrentDictionary<RunningScanBase, RunningScanBase>();
		[NotNull]private static readonly ConcurrentDictionary<RunningScanBase, DateTime> PendingScanThreads = new ConcurrentDictionary<RunningScanBase, DateTime>();
		private bool _defaultCredentialsCreated;
		private readonly TimeSpan _fullRunTime = TimeSpan.FromSeconds(5);
		private DateTime _lastFullRun = DateTime.MinValue;

		private static int MaxActiveScanThreads => PerformanceSettings.Current.MaxServerThreads;

		public ScannerThreads()
			: base(TimeSpan.FromSeconds(.5),null)
		{
			ComputerDataManager.Current.Deleted.Published += id =>
			{
				var toRemove = PendingScanThreads.Keys.OfType<RunningScan>().Where(item => item.ComputerId == id);
				PendingScanThreads.RemoveKeys(toRemove);
			};
		}

		public void Enqueue([NotNull]RunningScan scan)
		{
			ContractPreconditions.ThrowOnArgumentIsNull(scan, "scan");
			// Keyed by the scan object itself, so enqueuing the same scan twice keeps one entry
			// and refreshes its timestamp.
			PendingScanThreads[scan] = DateTime.UtcNow;
		}

		protected override bool CanExecute()
		{
			if (!_defaultCredentialsCreated)
			{
				// Once default credentials are found, the flag stays true and the lookup stops;
				// until then each tick queries again and Execute is skipped.
				_defaultCredentialsCreated = CredentialsDataManager.Current.OpenDefault() != null;
			}
			return _defaultCredentialsCreated;
		}

		private bool _firstRun = true;
		protected override void Execute()
		{
			if (_firstRun)
			{
				Thread.CurrentThread.Name = "ScannerThreads";
				// These handlers and the startup sweep are set up on the first pass, so scans
				// begin being queued only once the thread is executing.
				RunningScanBase.ScanQueue.AddTryDequeueMethod(TryDequeue);
				ComputerScanDataManager.Current.ComputerScanIdInserted += (s, e) => Task.Run(() => StartScan(e));
				ComputerScanDataManager.Current.ScansMarkedAsPriority += ScansMarkedAsPriority;
				StartQueuedScans();
				_firstRun = false;
			}

			// Most half-second ticks return here; the work below runs once per _fullRunTime.
			if (_lastFullRun.Elapsed() < _fullRunTime)
			{
				return;
			}

			// Each active RunningScan gets its Update on a separate task. The tasks are kept per
			// scan so that disposing a finished scan can wait for its update.
			var updateScanTasks = ActiveScans.Values.OfType<RunningScan>().ToDictionary(key => key, value => Task.Run(() =>
			{
				try
				{
					value.Update(StoppingToken);
				}
				catch (ObjectDisposedException)
				{
					// ignore due to race condition with thread
				}
			}));

			_lastFullRun = DateTime.Now;
			// The watchdog limit is twice the larger of the scan timeout and the .NET install
			// timeout. For example, 30 and 45 minutes give 90, so a scan at 91 minutes of runner
			// time is removed and hard-aborted.
			var maxMinutes = Math.Max(PerformanceSettings.Current.ScanTimeoutMinutes, DotNetSettings.Current.InstallTimeout.TotalMinutes) * 2;
			foreach (var item in ActiveScans.Values.Where(item => item.RunnerTime.TotalMinutes > maxMinutes).ToList())
			{
				var timeoutException = new TimeoutException("Scanning thread locked up and was terminated");
				timeoutException.Data["Max Minutes"] = maxMinutes;
				timeoutException.Data["ActiveThreads"] = ActiveScans.Count;
				timeoutException.Data["MaxThreads"] = MaxActiveScanThreads;
				timeoutException.Data["PendingThreads"] = PendingScanThreads.Count;
				ActiveScans.TryRemove(item, out _);
				item.HardAbort(timeoutException);
			}

			try
			{
				var finished = ActiveScans.Values.Where(item => !item.IsAlive).ToList();
				foreach (var item in finished)
				{
					ActiveScans.TryRemove(item, out _);
				}

				var finishedTasks = finished.OfType<RunningScan>().Where(item => updateScanTasks.ContainsKey(item)).Select(item => updateScanTasks[item]).AsList();

				if (finishedTasks.Any())
				{
					Task.Run(() =>
							 {
								 // Disposal waits on a background task until those scans' Update
								 // calls complete, so Execute itself does not block.
								 Task.WhenAll(finishedTasks).Wait();
								 finished.ForEach(item => item.Dispose());
							 }).FireAndForget();
				}
			}
			catch (Exception e)
			{
				Log.Current.Error(e);
			}
			// Fills free slots from the shared queue; a dequeued scan that is no longer alive is
			// disposed instead of started.
			while (GetActiveThreads() < MaxActiveScanThreads && RunningScanBase.ScanQueue.TryDequeue(out var task))
			{
				if (task.IsAlive)
				{
					task.Start();
					ActiveScans.TryAdd(task, task);
				}
				else
				{
					task.Dispose();
				}
			}
		}

		protected override void Stopping()
		{
			ActiveScans.Values.ForEach(item => item.Cancel());
		}

		private void ScansMarkedAsPriority(object sender, IEnumerable<Tuple<ComputerScanId, DateTime>> scansToMark)
		{
			if (scansToMark == null)
			{
				return;
			}
			foreach (var item in scansToMark)
			{
				var scanId = item.Item1;
				var foundScan = PendingScanThreads.Keys.OfType<RunningScan>().FirstOrDefault(scan => scan.ComputerScan.Id == scanId);
				if (foundScan != null)
				{
					var priorityDateTime = item.Item2;
					foundScan.PriorityDateTime = priorityDateTime;
					foundScan.UpdateScanStage("Queued (Priority)");
				}
			}
		}

		private void StartQueuedScans()
		{
			using (var connection = DatabaseManager.Current.Connect())
			{
				var queued = connection.QueryIds<ComputerScanId>("select ComputerScanId from ComputerScans where Stage LIKE '%Queued%'");
				queued.ForEach(StartScan);
			}
		}

		private void StartScan(ComputerScanId computerScanId)
		{
			if (!IsRunning)
			{
				return;
			}

			ComputerScan scan;
			Computer computer;
			using (var connection = DatabaseManager.Current.Connect())
			using (var tran = connection.BeginTransaction())
			{
				scan = ComputerScanServer.Current.Open(computerScanId);
				if (scan == null || scan.IsAgentScan)
				{
					// agents don't use scheduler to run scans on the master. Agent owns the scan
					return;
				}
				computer = ComputerServer.Current.Open(scan.ComputerId);
				if (computer == null)
				{
					scan.Delete();
					tran.Commit();
					return;
				}

				// Both the startup sweep and the insert event can reach the same id. A scan that
				// already has a start time is left alone, and nothing is committed.
				if (scan.Started.HasValue)
				{
					// prevent running the same scan more than once
					return;
				}
				scan.LogStarted();

				var sql = @"select 1 from ComputerScans where ComputerId = @0 and Finished is null and ComputerScanId <> @1";
				// The query excludes this scan's own id, so only other unfinished scans of the
				// same computer count.
				var hasActiveScans = connection.QueryBoolean(sql, computer.Id, computerScanId);

				// The computer's current scan id is set only when no other unfinished scan exists
				// for it.
				if (!hasActiveScans)
				{
					ComputerDataManager.Current.SetComputerScanId(computer.Id, computerScanId);
				}

				tran.Commit();
			}

			Exception credentialException = null;
			Credentials credentials = null;
			try
			{
				// A credential failure is captured and passed into RunningScan rather than thrown,
				// so the scan is still queued with the exception attached.
				credentials = ComputerServer.Current.GetActualCredentials(computer);
			}
			catch (Exception e)
			{
				credentialException = e;
			}

			// In free mode the free profile replaces the stored one, and the scan's profile id is
			// then saved to match it.
			var scanProfile = ProductLicense.Current.IsFreeMode ? ScanProfile.GetFreeModeScanProfile() : ScanProfileServer.Current.Open(scan.ScanProfileId);
			if (scanProfile == null)
			{
				throw new ScanProfileNotFoundException(scan.ScanProfileId);
			}

			if (scan.ScanProfileId != scanProfile.Id)
			{
				scan.ScanProfileId = scanProfile.Id;
				ComputerScanServer.Current.Save(scan);
			}

			Enqueue(new RunningScan(scan,computer, scanProfile, credentials, credentialException));
		}

		private int GetActiveThreads()
		{
			// Waking scans do not hold a slot. With 10 active scans, 2 of them waking, 8 count
			// against the limit.
			return ActiveScans.Count - ActiveScans.Values.OfType<RunningScan>().Count(item => item.IsWaking);
		}

		[ContractAnnotation("=>false,result:null; => true,result:notnull")]
		private bool TryDequeue(out RunningScanBase result)
		{
			var activeComputerIds = ActiveScans.Values.OfType<RunningScan>().Select(item => item.ComputerId).ToHashSet();
			// Computers that already have an active scan are skipped, so a computer is not given a
			// second concurrent scan here; the rest are ordered oldest first by creation time.
			var orderedPendingScans = PendingScanThreads.Keys.OfType<RunningScan>().Where(item => !activeComputerIds.Contains(item.ComputerId)).OrderBy(item => item.ComputerScan.Created).ToList();

			// Selection order is the priority scan with the latest PriorityDateTime, then the
			// oldest IPv6-sourced scan, then the oldest pending scan. The chosen scan is removed
			// from the pending map.
			result = orderedPendingScans.Where(item => item.PriorityDateTime > DateTime.MinValue).OrderByDescending(item => item.PriorityDateTime).FirstOrDefault();
			if (result == null)
			{
				result = orderedPendingScans.FirstOrDefault(item => item.ComputerScan.Source.IsOneOf(ComputerScanSource.Ipv6Scan));
			}

			if (result == null)
			{
				result = orderedPendingScans.FirstOrDefault();
			}

			if (result != null)
			{
				PendingScanThreads.TryRemove(result, out _);
			}

			return result != null;
		}
	}
}
