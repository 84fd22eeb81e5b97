using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Authentication;
using QuabeNix.Data;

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
        public NetworkDiscoveryId Id { get; private set; }

        public DiscoveryStatus Status { get; private set; }

        public bool UseSubnet { get; private set; }

        public string Subnet { get; private set; }

        public string IPRangeFrom { get; private set; }

        public string IPRangeTo { get; private set; }

        public CredentialsId ScanUserId { get; private set; }

        public void Reopen() => throw new NotImplementedException();
    }

    internal sealed class NetworkDiscoveryServer
    {
        public static NetworkDiscoveryServer Current { get; } = new NetworkDiscoveryServer();

        public Publisher<NetworkDiscoveryId> Updated { get; } = new Publisher<NetworkDiscoveryId>();

        public Publisher<NetworkDiscoveryId> Inserted { get; } = new Publisher<NetworkDiscoveryId>();

        public Publisher<NetworkDiscoveryId> Deleted { get; } = new Publisher<NetworkDiscoveryId>();

        public void AbortRunningDiscoveries()
        {
        }

        public void UpdateFinished(IEnumerable<NetworkDiscoveryId> ids) => throw new NotImplementedException();

        public void IncrementExcluded(NetworkDiscoveryId id) => throw new NotImplementedException();

        public void IncrementFound(NetworkDiscoveryId id) => throw new NotImplementedException();

        public void IncrementCompleted(NetworkDiscoveryId id, int count) => throw new NotImplementedException();

        public IEnumerable<NetworkDiscovery> OpenQueued() => throw new NotImplementedException();

        public void SetInitialStatus(NetworkDiscoveryId id, int excluded, int total) => throw new NotImplementedException();

        public void SetStatus(NetworkDiscoveryId id, DiscoveryStatus status) => throw new NotImplementedException();
    }

    internal sealed class NetworkDiscoveryFilter
    {
        public static IEnumerable<NetworkDiscoveryFilter> AllFilters => throw new NotImplementedException();

        public bool IsHostnameExcluded(string hostName) => throw new NotImplementedException();

        public bool IsAddressExcluded(IPAddress address) => throw new NotImplementedException();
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

        public override Task<bool> PingAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

        public void Reset() => throw new NotImplementedException();
    }
}
