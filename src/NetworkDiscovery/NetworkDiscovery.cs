/*
 * Stores and updates network discoveries. NetworkDiscovery loads one NetworkDiscoveries row;
 * NetworkDiscoveryServer changes that row's status and counters; NetworkDiscoveryFilter turns
 * stored wildcard patterns into exclusion tests; NetworkDiscoveryHeartbeat probes one address. A
 * discovery moves from Queued to Running to Completed or Aborted: OpenQueued lists waiting ones,
 * SetInitialStatus marks one Running with its counts, and UpdateFinished or
 * AbortRunningDiscoveries ends it. Status changes publish the id on Updated, but counter
 * increments do not. Each server method opens its own connection, so separate calls are not
 * grouped together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Net;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTOInventory.NetworkDiscovery
{
    [Serializable]
    public sealed class NetworkDiscoveryId : RowId
    {
        public NetworkDiscoveryId(long value)
            : base(value)
        {
        }
    }

    /// <summary>
    /// Load reads Status with Enum.Parse, which accepts a member name or its number as text, so
    /// stored values must match these members.
    /// </summary>
    internal enum DiscoveryStatus
    {
        Queued,
        Running,
        Completed,
        Aborted
    }

    /// <summary>
    /// A search of an address range or subnet for computers, as stored in the NetworkDiscoveries
    /// table.
    /// </summary>
    internal sealed class NetworkDiscovery
    {
        internal NetworkDiscovery(IDataRow row)
        {
            Load(row);
        }

        public NetworkDiscoveryId Id { get; private set; }

        public DiscoveryStatus Status { get; private set; }

        public bool UseSubnet { get; private set; }

        public string Subnet { get; private set; }

        public string IPRangeFrom { get; private set; }

        public string IPRangeTo { get; private set; }

        public CredentialsId ScanUserId { get; private set; }

        /// <summary>
        /// Reloads every property in place from the current row; Single throws if the row no longer
        /// exists.
        /// </summary>
        public void Reopen()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                Load(connection.Query("select * from NetworkDiscoveries where NetworkDiscoveryId = @0", Id).Single());
            }
        }

        private void Load(IDataRow row)
        {
            Id = row["NetworkDiscoveryId"].AsRowId<NetworkDiscoveryId>();
            // Enum.Parse here is case-sensitive and throws on a value that is not a member.
            Status = (DiscoveryStatus)Enum.Parse(typeof(DiscoveryStatus), row["Status"].AsString());
            // Any nonzero stored value counts as true.
            UseSubnet = row["UseSubnet"].AsLong() != 0;
            Subnet = row["Subnet"].AsString();
            IPRangeFrom = row["IPRangeFrom"].AsString();
            IPRangeTo = row["IPRangeTo"].AsString();
            ScanUserId = row["ScanUserId"].AsRowId<CredentialsId>();
        }
    }

    internal sealed class NetworkDiscoveryServer
    {
        public static NetworkDiscoveryServer Current { get; } = new NetworkDiscoveryServer();

        public Publisher<NetworkDiscoveryId> Updated { get; } = new Publisher<NetworkDiscoveryId>();

        public Publisher<NetworkDiscoveryId> Inserted { get; } = new Publisher<NetworkDiscoveryId>();

        public Publisher<NetworkDiscoveryId> Deleted { get; } = new Publisher<NetworkDiscoveryId>();

        public void AbortRunningDiscoveries()
        {
            List<NetworkDiscoveryId> ids;
            using (var connection = DatabaseManager.Current.Connect())
            {
                // ToList reads all ids and the connection is disposed before SetStatus runs, which
                // opens a connection per id and publishes each on Updated.
                ids = connection.QueryIds<NetworkDiscoveryId>("select NetworkDiscoveryId from NetworkDiscoveries where Status = @0", DiscoveryStatus.Running).ToList();
            }
            foreach (var id in ids)
            {
                SetStatus(id, DiscoveryStatus.Aborted);
            }
        }

        /// <summary>
        /// Marks the discoveries Completed with their finish time.
        /// </summary>
        public void UpdateFinished(IEnumerable<NetworkDiscoveryId> ids)
        {
            foreach (var id in ids)
            {
                // Sets Completed whatever the current status is, stamping local time from
                // DateTime.Now.
                Execute("update NetworkDiscoveries set Status = @1, Finished = @2 where NetworkDiscoveryId = @0", id, DiscoveryStatus.Completed, DateTime.Now);
                Updated.Publish(id);
            }
        }

        /// <summary>
        /// The counters are added to in SQL rather than read and written back, and none of these
        /// increments publishes Updated.
        /// </summary>
        public void IncrementExcluded(NetworkDiscoveryId id) => Execute("update NetworkDiscoveries set Excluded = Excluded + 1 where NetworkDiscoveryId = @0", id);

        public void IncrementFound(NetworkDiscoveryId id) => Execute("update NetworkDiscoveries set Found = Found + 1 where NetworkDiscoveryId = @0", id);

        /// <summary>
        /// count is added as given, so a negative count lowers Completed.
        /// </summary>
        public void IncrementCompleted(NetworkDiscoveryId id, int count) =>
            Execute("update NetworkDiscoveries set Completed = Completed + @1 where NetworkDiscoveryId = @0", id, count);

        public IEnumerable<NetworkDiscovery> OpenQueued()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Oldest queued first by id; the list is built before the connection is disposed.
                return connection.Query("select * from NetworkDiscoveries where Status = @0 order by NetworkDiscoveryId", DiscoveryStatus.Queued)
                    .Select(row => new NetworkDiscovery(row)).ToList();
            }
        }

        /// <summary>
        /// Stores the counts of a discovery whose addresses are queued and marks it Running.
        /// </summary>
        public void SetInitialStatus(NetworkDiscoveryId id, int excluded, int total)
        {
            // Excluded and Total overwrite earlier values; IncrementExcluded and IncrementFound
            // add to them afterwards.
            Execute("update NetworkDiscoveries set Status = @1, Excluded = @2, Total = @3 where NetworkDiscoveryId = @0", id, DiscoveryStatus.Running, excluded, total);
            Updated.Publish(id);
        }

        public void SetStatus(NetworkDiscoveryId id, DiscoveryStatus status)
        {
            Execute("update NetworkDiscoveries set Status = @1 where NetworkDiscoveryId = @0", id, status);
            Updated.Publish(id);
        }

        private static void Execute(string sql, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute(sql, args);
            }
        }
    }

    /// <summary>
    /// A stored pattern, with * for any text, that excludes the addresses or host names it matches.
    /// </summary>
    internal sealed class NetworkDiscoveryFilter
    {
        private readonly Regex _pattern;

        private NetworkDiscoveryFilter(string pattern)
        {
            _pattern = new Regex("^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
        }

        public static IEnumerable<NetworkDiscoveryFilter> AllFilters
        {
            get
            {
                using (var connection = DatabaseManager.Current.Connect())
                {
                    // Patterns are read fresh on each get and turned into regexes then.
                    return connection.Query("select Pattern from NetworkDiscoveryFilters").Select(row => new NetworkDiscoveryFilter(row["Pattern"].AsString())).ToList();
                }
            }
        }

        /// <summary>
        /// A null host name never matches.
        /// </summary>
        public bool IsHostnameExcluded(string hostName) => hostName != null && _pattern.IsMatch(hostName);

        public bool IsAddressExcluded(IPAddress address) => _pattern.IsMatch(address.ToString());
    }

    /// <summary>
    /// Tests one address of a discovery: ping, then reverse name lookup.
    /// </summary>
    internal sealed class NetworkDiscoveryHeartbeat : ComputerHeartbeatBase
    {
        public NetworkDiscoveryHeartbeat(IPAddress address, NetworkDiscoveryId networkDiscoveryId, bool prePing)
        {
            Address = address;
            NetworkDiscoveryId = networkDiscoveryId;
            PrePing = prePing;
        }

        public IPAddress Address { get; }

        public NetworkDiscoveryId NetworkDiscoveryId { get; }

        public bool PrePing { get; private set; }

        public bool IsTested { get; private set; }

        public bool IsOnline { get; private set; }

        public bool IsDuplicate { get; private set; }

        public string HostName { get; private set; }

        public string ActualHostName { get; private set; }

        /// <summary>
        /// Works before it returns. A pre-ping only pings; a full heartbeat also looks the name up
        /// and checks the inventory for the address or name.
        /// </summary>
        public override Task<bool> PingAsync(CancellationToken cancellationToken)
        {
            // Blocks on the ping, so the returned task has already completed by the time PingAsync
            // returns.
            IsOnline = PingHostAsync(Address.ToString()).Result;
            // A pre-ping leaves HostName, ActualHostName and IsDuplicate as they were.
            if (!PrePing)
            {
                IPHostEntry entry = null;
                // HostName stays null when the lookup fails or yields a name in IP-address form;
                // entry is filled through ref.
                HostName = Network.TryLookupHostEntry(Address, ref entry) && !entry.HostName.IsIpAddress() ? entry.HostName : null;
                // Falls back to the address text when there is no usable name.
                ActualHostName = HostName ?? Address.ToString();
                // Because && binds tighter than ||, the name checks run only when HostName is set:
                // first the full host name, then the short name from TargetHostName.
                IsDuplicate = ComputerDataManager.Current.GetByIpAddress(Address) != null || HostName != null &&
                    (ComputerServer.Current.GetIdForHostName(HostName) ?? ComputerServer.Current.GetIdForName(new TargetHostName(HostName).ShortName)) != null;
            }
            IsTested = true;
            return Task.FromResult(IsOnline);
        }

        /// <summary>
        /// Makes a pre-pinged item a full heartbeat for the next round.
        /// </summary>
        public void Reset()
        {
            // Clears the results so the next PingAsync does the full probe; HostName and the
            // duplicate flag are overwritten by that run.
            PrePing = false;
            IsTested = false;
            IsOnline = false;
        }
    }
}
