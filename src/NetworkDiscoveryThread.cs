/*
 * Runs network discoveries as a periodic service thread. Each queued discovery becomes a shuffled
 * list of address offsets, which is handed out one heartbeat at a time to the shared heartbeat
 * queue. Each tested result is then resolved here: addresses that answer are saved as computers
 * and scanned, and the rest are queued as SMB authentication scans that the shared scan queue
 * takes through TryDequeue. The Execute pass, the queue callbacks and the server's change events
 * all touch the same collections, so every access to them takes _ipAddressLock. Completed counts
 * are summed per discovery and written in one database transaction per pass. A discovery is
 * reported finished once nothing for it is queued or running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using QuabeNix.Authentication;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.Net;
using QuabeNix.ZALVOTOInventory.Diagnostics;
using QuabeNix.ZALVOTOInventory.NetworkDiscovery;
using QuabeNix.Runner;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
	/// <summary>
	/// Works only when the licence is not in free mode. It polls every 10 seconds when idle and
	/// every half second while any discovery is tracked.
	/// </summary>
	internal class NetworkDiscoveryThread : ServiceThread
	{
		/// <summary>
		/// Discoveries being worked on, keyed by id. An entry stays here from registration until
		/// the discovery is completed, aborted or deleted.
		/// </summary>
		private readonly Dictionary<NetworkDiscoveryId, NetworkDiscovery.NetworkDiscovery> _discoveries = new Dictionary<NetworkDiscoveryId, NetworkDiscovery.NetworkDiscovery>();
		/// <summary>
		/// Per-discovery addresses still to hand out. GetHeartbeat rotates across these keys.
		/// </summary>
		private readonly Dictionary<NetworkDiscoveryId, NetworkDiscoveryHeartbeatList> _ipAddressQueue = new Dictionary<NetworkDiscoveryId, NetworkDiscoveryHeartbeatList>();
		/// <summary>
		/// Heartbeats handed out by GetHeartbeat that ProcessPings has not yet resolved.
		/// </summary>
		private readonly List<NetworkDiscoveryHeartbeat> _runningList = new List<NetworkDiscoveryHeartbeat>();
		/// <summary>
		/// SMB scans taken by TryDequeue that ProcessPings has not yet collected.
		/// </summary>
		private readonly List<NetworkDiscoverySmbAuthScan> _runningSmbAuths = new List<NetworkDiscoverySmbAuthScan>();
		/// <summary>
		/// SMB scans waiting for the scan queue, served oldest first.
		/// </summary>
		private readonly LinkedList<NetworkDiscoverySmbAuthScan> _smbAuthQueue = new LinkedList<NetworkDiscoverySmbAuthScan>();
		private readonly object _ipAddressLock = new object();
		/// <summary>
		/// Position of the next queue GetHeartbeat visits. It is kept between calls so discoveries
		/// take turns.
		/// </summary>
		private int _roundRobinIndex;

		public NetworkDiscoveryThread()
			: base(TimeSpan.FromSeconds(10))
		{
			// Aborts discoveries left running, because this thread starts with empty queues and
			// holds no addresses for them.
			NetworkDiscoveryServer.Current.AbortRunningDiscoveries();
			NetworkDiscoveryServer.Current.Updated.Published += NetworkDiscoveryUpdated;
			NetworkDiscoveryServer.Current.Inserted.Published += NetworkDiscoveryInserted;
			NetworkDiscoveryServer.Current.Deleted.Published += NetworkDiscoveryDeleted;
			// These callbacks lock _ipAddressLock like the rest of the class, since they read and
			// change the same collections.
			ComputerHeartbeatBase.AddQueue(GetHeartbeat, CountPending);
			RunningScanBase.ScanQueue.AddTryDequeueMethod(TryDequeue);
		}

		protected override bool CanExecute()
		{
			return ((AAProductLicense)ProductLicense.Current).IsNotFreeMode;
		}

		/// <summary>
		/// Sums completions per discovery, creating the entry on first use, so several stages can
		/// add to one total before a single IncrementCompleted call.
		/// </summary>
		private void AddCompletedCount(Dictionary<NetworkDiscoveryId, int> completedDictionary, NetworkDiscoveryId discoveryId, int completed)
		{
			if (completedDictionary.ContainsKey(discoveryId))
				completedDictionary[discoveryId] += completed;
			else
				completedDictionary.Add(discoveryId, completed);
		}

		/// <summary>
		/// IsRunning is re-checked between stages so a stop request is honoured before the next
		/// slower phase starts.
		/// </summary>
		protected override void Execute()
		{
			if (!IsRunning)
				return;
			ProcessQueuedDiscoveries();
			if (!IsRunning)
				return;
			// AsList copies the matches first because NetworkDiscoveryDeleted removes from
			// _discoveries, which is being enumerated. The nested lock is allowed because Monitor
			// locks are reentrant on one thread.
			lock (_ipAddressLock)
				foreach (NetworkDiscovery.NetworkDiscovery item in _discoveries.Values.Where(item => item.Status.IsOneOf(DiscoveryStatus.Completed, DiscoveryStatus.Aborted)).AsList())
					NetworkDiscoveryDeleted(item.Id);

			if (_discoveries.Count == 0)
			{
				Interval = TimeSpan.FromSeconds(10);
				return;
			}

			// The next pass that finds no discoveries restores the 10 second interval.
			Interval = TimeSpan.FromSeconds(0.5d);
			if (!IsRunning)
				return;
			ProcessPings();

			if (!IsRunning)
				return;
			List<NetworkDiscoveryId> finished = new List<NetworkDiscoveryId>();
			lock (_ipAddressLock)
			{
				foreach (NetworkDiscoveryId id in _discoveries.Keys)
				{
					// A discovery counts as finished only when its address list is empty and no
					// running heartbeat, queued SMB scan or running SMB scan carries its id.
					if (_ipAddressQueue[id].Count == 0 &&
						_runningList.All(item => item.NetworkDiscoveryId != id) &&
						_smbAuthQueue.All(item => item.NetworkDiscoveryId != id) &&
						_runningSmbAuths.All(item => item.NetworkDiscoveryId != id))
					{
						finished.Add(id);
					}
				}
			}
			NetworkDiscoveryServer.Current.UpdateFinished(finished);
		}

		/// <summary>
		/// Logs the failure and returns false when saving or starting the scan throws. Callers
		/// count a computer as found only on true.
		/// </summary>
		private bool AddComputer(string computerName, CredentialsId scanUserId, ScanProfileId scanProfileId, string addReason)
		{
			Computer computer = new Computer(computerName, "", true) { ScanUserId = scanUserId, AddedFrom = ComputerAddedFrom.NetworkDiscovery };

			computer = ReconcileNameAndHostName(computer);
			try
			{
				computer.Save();
				Computer.StartScan(computer.Id, scanProfileId, ComputerScanSource.NetworkDiscovery);
			}
			catch (Exception)
			{
				Log.Current.Error(InventoryEventIds.NetworkDiscovery.AddComputer, "Unable to add computer '{0}' during NetworkDiscovery".FormatWith(computerName));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Replaces an address used as the name with the reverse-resolved host name when one
		/// exists. The fully qualified form is stored as HostName only when it differs from the
		/// short form.
		/// </summary>
		[NotNull]
		private Computer ReconcileNameAndHostName([NotNull] Computer computer)
		{
			IPHostEntry resolvedIpEntry;
			if (computer.Name.IsIpAddress())
			{
				if (Network.TryLookupHostEntry(computer.Name, out resolvedIpEntry) && !resolvedIpEntry.HostName.IsIpAddress())
				{
					var resolvedIpTargetHostName = new TargetHostName(resolvedIpEntry.HostName);
					computer.Name = resolvedIpTargetHostName.ShortName;
					if (resolvedIpTargetHostName.ShortName != resolvedIpTargetHostName.FullyQualifiedName)
						computer.HostName = resolvedIpTargetHostName.FullyQualifiedName;
				}
			}

			// When the name is still an address, an existing computer with that address is reused
			// only if its own host name still resolves to that address. This keeps a stale address
			// record from being matched.
			if (computer.Name.IsIpAddress())
			{
				var ipAddress = Assertion.NotNull(Network.AsIpAddress(computer.Name));
				Computer existingComputer = ComputerDataManager.Current.GetByIpAddress(ipAddress);
				if ((existingComputer != null) && Network.TryLookupHostEntry(existingComputer.HostName, out resolvedIpEntry) && (resolvedIpEntry.AddressList.Length != 0) && resolvedIpEntry.AddressList.Contains(ipAddress))
				{
					computer = existingComputer;
				}
			}
			return computer;
		}

		protected override void Stopping()
		{
			NetworkDiscoveryServer.Current.AbortRunningDiscoveries();
			base.Stopping();
		}

		/// <summary>
		/// Counts addresses not yet handed out across all discoveries, including re-queued
		/// pre-pinged ones. Heartbeats already running are not included.
		/// </summary>
		private int CountPending()
		{
			lock (_ipAddressLock)
			{
				int result = 0;
				foreach (NetworkDiscoveryHeartbeatList list in _ipAddressQueue.Values)
				{
					result += list.Count;
				}
				return result;
			}
		}

		/// <summary>
		/// The loop runs once per queue, so each discovery is visited at most once per call. It
		/// returns null when no running discovery has work.
		/// </summary>
		[CanBeNull]
		private ComputerHeartbeatBase GetHeartbeat()
		{
			lock (_ipAddressLock)
			{
				for (int loop = 0; loop < _ipAddressQueue.Count; loop++)
				{
					// Limit to the correct position in the list in case a discovery has completed.
					_roundRobinIndex %= _ipAddressQueue.Count;

					// Get the id of the list running next.
					NetworkDiscoveryId id = _ipAddressQueue.Keys.AsList()[_roundRobinIndex++];

					// If the list is not running, go to the next list.
					if (_discoveries[id] == null || _discoveries[id].Status != DiscoveryStatus.Running)
						continue;

					NetworkDiscoveryHeartbeatList list = _ipAddressQueue[id];

					if (list == null || list.Count <= 0)
						continue;

					NetworkDiscoveryHeartbeat item = list.GetNext();
					if (item != null)
					{
						// Tracked in _runningList so ProcessPings can pick up the result once the
						// heartbeat is tested.
						_runningList.Add(item);
						return item;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Removing absent keys or items does nothing, so this can run more than once for the same
		/// id. Running SMB scans are cancelled before they are dropped.
		/// </summary>
		private void NetworkDiscoveryDeleted(NetworkDiscoveryId id)
		{
			lock (_ipAddressLock)
			{
				if (_discoveries.ContainsKey(id))
					_discoveries.Remove(id);

				_runningList.RemoveWhere(item => item.NetworkDiscoveryId == id);
				_smbAuthQueue.RemoveWhere(item => item.NetworkDiscoveryId == id);
				_runningSmbAuths.Where(item => item.NetworkDiscoveryId == id).ForEach(item => item.Cancel());
				_runningSmbAuths.RemoveWhere(item => item.NetworkDiscoveryId == id);

				if (_ipAddressQueue.ContainsKey(id))
					_ipAddressQueue.Remove(id);
			}
		}

		/// <summary>
		/// Only wakes the thread. The new discovery is picked up by ProcessQueuedDiscoveries on the
		/// next Execute.
		/// </summary>
		private void NetworkDiscoveryInserted(NetworkDiscoveryId id)
		{
			RunImmediately();
		}

		/// <summary>
		/// Refreshes a tracked discovery and drops it if it is now Completed or Aborted. Untracked
		/// ids are ignored.
		/// </summary>
		private void NetworkDiscoveryUpdated(NetworkDiscoveryId id)
		{
			lock (_ipAddressLock)
			{
				if (_discoveries.ContainsKey(id))
				{
					_discoveries[id].Reopen();
					if (_discoveries[id].Status.IsOneOf(DiscoveryStatus.Completed, DiscoveryStatus.Aborted))
						NetworkDiscoveryDeleted(id);
				}
			}
		}

		/// <summary>
		/// Pre-pinged addresses found offline count as completed. Those found online are reset and
		/// pushed back for a full test, and tested duplicates count as completed.
		/// </summary>
		private void ProcessPings()
		{
			Dictionary<NetworkDiscoveryId, int> discoveryCompletedChanges = new Dictionary<NetworkDiscoveryId, int>();
			List<NetworkDiscoveryHeartbeat> dnsList;
			lock (_ipAddressLock)
			{
				dnsList = _runningList.Where(item => item.IsTested && item.PrePing && !item.IsOnline).AsList();
				_runningList.RemoveItems(dnsList);
			}

			foreach (var discoveryId in dnsList.Select(item => item.NetworkDiscoveryId).Distinct())
			{
				int count = dnsList.Count(item => item.NetworkDiscoveryId == discoveryId);
				AddCompletedCount(discoveryCompletedChanges, discoveryId, count);
			}

			List<NetworkDiscoveryHeartbeat> pingList;
			lock (_ipAddressLock)
			{
				// Items put back through Add go onto the list's PrePinged stack, so GetNext hands
				// them out again before any fresh address.
				var alive = _runningList.Where(item => item.IsTested && item.PrePing && item.IsOnline).AsList();
				alive.ForEach(item =>
					{
						item.Reset();
						_ipAddressQueue[item.NetworkDiscoveryId].Add(item);
					});
				_runningList.RemoveItems(alive);

				pingList = _runningList.Where(item => item.IsTested && item.IsDuplicate).AsList();
				_runningList.RemoveItems(pingList);
			}

			foreach (var discoveryId in pingList.Select(item => item.NetworkDiscoveryId).Distinct())
			{
				int count = pingList.Count(item => item.NetworkDiscoveryId == discoveryId);
				AddCompletedCount(discoveryCompletedChanges, discoveryId, count);
			}

			ScanProfileId id = ScanProfileServer.Current.GetDefaultId();

			lock (_ipAddressLock)
			{
				// Takes a snapshot so the lock is not held during filter checks, lookups and
				// database work.
				dnsList = _runningList.Where(item => item.IsTested && !item.PrePing).AsList();
			}

			bool foundComputer = false;
			using (SqliteConnection connection = DatabaseManager.Current.Connect())
			using (ISqliteTransaction trans = connection.BeginTransaction())
			{
				foreach (var dnsPing in dnsList)
				{
					// Re-checking under the lock skips items that NetworkDiscoveryDeleted removed
					// meanwhile. Removing here ensures each item is handled once.
					lock (_ipAddressLock)
					{
						if (!_runningList.Contains(dnsPing))
							continue;
						_runningList.Remove(dnsPing);
					}

					if (dnsPing.IsDuplicate)
					{
						AddCompletedCount(discoveryCompletedChanges, dnsPing.NetworkDiscoveryId, 1);
					}
					else if (NetworkDiscoveryFilter.AllFilters.Any(filter => filter.IsHostnameExcluded(dnsPing.HostName)))
					{
						NetworkDiscoveryServer.Current.IncrementExcluded(dnsPing.NetworkDiscoveryId);
					}
					else if (dnsPing.IsOnline)
					{
						AddCompletedCount(discoveryCompletedChanges, dnsPing.NetworkDiscoveryId, 1);
						if (AddComputer(dnsPing.ActualHostName, _discoveries[dnsPing.NetworkDiscoveryId].ScanUserId, id, "Ping Succeeded"))
						{
							NetworkDiscoveryServer.Current.IncrementFound(dnsPing.NetworkDiscoveryId);
							foundComputer = true;
						}
					}
					else
					{
						// Not counted as completed yet. The count is added when this SMB scan is
						// collected below.
						var item = new NetworkDiscoverySmbAuthScan(dnsPing.NetworkDiscoveryId, dnsPing.ActualHostName, _discoveries[dnsPing.NetworkDiscoveryId].ScanUserId);
						lock (_ipAddressLock)
							_smbAuthQueue.AddLast(item);
					}
				}
				List<NetworkDiscoverySmbAuthScan> smbAuthList;
				lock (_ipAddressLock)
				{
					// Scans that are no longer alive have ended. Each counts as completed whether
					// or not it authenticated.
					smbAuthList = _runningSmbAuths.Where(item => !item.IsAlive).AsList();
				}

				foreach (NetworkDiscoverySmbAuthScan smbAuth in smbAuthList)
				{
					lock (_ipAddressLock)
					{
						if (!_runningSmbAuths.Contains(smbAuth))
							continue;
						_runningSmbAuths.Remove(smbAuth);
					}

					AddCompletedCount(discoveryCompletedChanges, smbAuth.NetworkDiscoveryId, 1);
					if (!smbAuth.IsAuthenticated)
						continue;
					if (AddComputer(smbAuth.ComputerName, _discoveries[smbAuth.NetworkDiscoveryId].ScanUserId, id, "SMB Auth Succeeded"))
					{
						NetworkDiscoveryServer.Current.IncrementFound(smbAuth.NetworkDiscoveryId);
						foundComputer = true;
					}
				}

				// Totals are written in the same transaction as the computer saves above.
				foreach (var item in discoveryCompletedChanges)
					NetworkDiscoveryServer.Current.IncrementCompleted(item.Key, item.Value);

				trans.Commit();
			}

			// Starts heartbeat processing so newly added computers are handled without waiting.
			if (foundComputer)
				HeartbeatThread.StartManualProcessing();
		}

		/// <summary>
		/// For each queued discovery the server opens, this builds its filtered, shuffled address
		/// list and reports the initial excluded and total counts. Failures are logged and the
		/// discovery is set to Aborted.
		/// </summary>
		private void ProcessQueuedDiscoveries()
		{
			foreach (NetworkDiscovery.NetworkDiscovery discovery in NetworkDiscoveryServer.Current.OpenQueued())
			{
				if (!_discoveries.ContainsKey(discovery.Id)) // Ignore ones that are already running in case of timing issues between the server thread and the service thread.
				{
					try
					{
						// The discovery is registered before its list is built. If building fails,
						// it is aborted, which removes it from _discoveries again.
						lock (_ipAddressLock)
							_discoveries[discovery.Id] = discovery;
						IPAddress start;
						uint count;
						if (discovery.UseSubnet)
							Network.GetIPAddressRangeFromSubnetOrIp(discovery.Subnet, out start, out count);
						else
						{
							start = IPAddress.Parse(discovery.IPRangeFrom);
							count = start.CountAllIpsInRange(IPAddress.Parse(discovery.IPRangeTo));
						}
						// The list uses an int capacity and an int Count, so a larger range is
						// rejected through the abort path below.
						if (count > int.MaxValue)
							throw new Exception("Cannot process IP address range larger than {0}".FormatWith(int.MaxValue));
						var list = new NetworkDiscoveryHeartbeatList(discovery.Id, start, count, SystemSettings.ScanSettings.Current.UsePing);
						foreach (NetworkDiscoveryFilter filter in NetworkDiscoveryFilter.AllFilters)
							list.RemoveExcluded(filter);
						// Example: 256 addresses, of which 6 match a filter, leaves 250 in the
						// list, so 6 are reported excluded out of 256.
						int excluded = (int)count - list.Count;
						// Shuffling makes probes hit the range in random order instead of walking
						// it address by address.
						list.Shuffle();
						lock (_ipAddressLock)
						{
							_ipAddressQueue[discovery.Id] = list;
						}
						NetworkDiscoveryServer.Current.SetInitialStatus(discovery.Id, excluded, (int)count);
					}
					catch (Exception exception)
					{
						Log.Current.Error(InventoryEventIds.NetworkDiscovery.Queue, "NetworkDiscoveryThread: Unable to add new network discovery. {0}".FormatWith(exception.Message));
						NetworkDiscoveryServer.Current.SetStatus(discovery.Id, DiscoveryStatus.Aborted);
					}
				}
				else
				{
					// Already tracked: the discovery is only marked Running again.
					NetworkDiscoveryServer.Current.SetStatus(discovery.Id, DiscoveryStatus.Running);
				}
			}
		}

		/// <summary>
		/// Hands the scan queue the oldest waiting SMB scan and moves it into _runningSmbAuths,
		/// where ProcessPings collects it once it stops.
		/// </summary>
		[ContractAnnotation("=>false,result:null; => true,result:notnull")]
		private bool TryDequeue(out RunningScanBase result)
		{
			lock (_ipAddressLock)
			{
				NetworkDiscoverySmbAuthScan item = _smbAuthQueue.FirstOrDefault();
				if (item == null)
				{
					result = null;
					return false;
				}
				_smbAuthQueue.RemoveFirst();
				_runningSmbAuths.Add(item);
				result = item;
				return true;
			}
		}

		/// <summary>
		/// Stores one discovery's pending addresses as uint offsets from the start instead of
		/// IPAddress objects. Heartbeats returned through Add are kept apart and served first.
		/// </summary>
		private sealed class NetworkDiscoveryHeartbeatList
		{
			private readonly Stack<NetworkDiscoveryHeartbeat> PrePinged = new Stack<NetworkDiscoveryHeartbeat>();
			private readonly uint Start;
			private readonly IPAddress StartAddress;
			private List<uint> Deltas;
			private bool UsePing;
			private NetworkDiscoveryId DiscoveryId;

			public NetworkDiscoveryHeartbeatList(NetworkDiscoveryId id, IPAddress start, uint count, bool usePing)
			{
				DiscoveryId = id;
				StartAddress = start;
				Start = start.IPAddressToInt();
				UsePing = usePing;
				// Fills offsets 0 to count-1. For example, a count of 4 gives [0, 1, 2, 3].
				Deltas = new List<uint>((int)count);
				while (Deltas.Count < count)
					Deltas.Add((uint)Deltas.Count);
			}

			public int Count
			{
				get { return Deltas.Count + PrePinged.Count; }
			}

			public void Add(NetworkDiscoveryHeartbeat item)
			{
				PrePinged.Push(item);
			}

			/// <summary>
			/// Takes from the end of Deltas so each removal is constant time, and after Shuffle the
			/// end is a random address. Returns null only when both stores are empty.
			/// </summary>
			public NetworkDiscoveryHeartbeat GetNext()
			{
				if (PrePinged.IsNotEmpty())
					return PrePinged.Pop();
				if (Deltas.IsNotEmpty())
				{
					IPAddress ipAddress = GetAddress(Deltas.Last());
					Deltas.RemoveAt(Deltas.Count - 1);
					return new NetworkDiscoveryHeartbeat(ipAddress, DiscoveryId, UsePing);
				}
				return null;
			}

			public void RemoveExcluded(NetworkDiscoveryFilter filter)
			{
				// Walking backward keeps the indexes of entries not yet visited valid after
				// RemoveAt.
				for (int index = Deltas.Count - 1; index >= 0; index--)
				{
					IPAddress address = GetAddress(Deltas[index]);
					if (filter.IsAddressExcluded(address))
						Deltas.RemoveAt(index);
				}
			}

			public void Shuffle()
			{
				Deltas.Shuffle();
			}

			private IPAddress GetAddress(uint delta)
			{
				// Adds the offset to the integer form of the start and converts back. For example,
				// delta 3 gives the address three above the start.
				return (Start + delta).IntToIPAddress();
			}
		}
	}
}
