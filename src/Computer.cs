/*
 * Stores, loads and acts on the computers of the inventory. Computer maps a Computers row. Its
 * Save fills a missing host name and address from the name, inserts or updates the row and queues
 * a collection refresh in the same transaction, then announces a new computer through
 * ComputerServer.Inserted. SendWakeAsync builds Wake-on-LAN magic packets, sends them by UDP, and
 * hands computers on foreign subnets to the distributed wake event. ComputerServer answers
 * lookups, chooses credentials and raises the online and wake events, while ComputerDataManager
 * runs the row queries, records heartbeats and writes the refresh rows that collection updates
 * compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Net;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// A computer of the inventory, as stored in the Computers table.
    /// </summary>
    internal sealed class Computer
    {
        /// <summary>
        /// Leaves Id null; with isNew true, the first Save inserts the row.
        /// </summary>
        public Computer(string name, string hostName, bool isNew)
        {
            Name = name;
            HostName = hostName;
            IsNew = isNew;
        }

        /// <summary>
        /// A null AddedFrom reads as Manual, while text that matches no member makes Enum.Parse
        /// throw. IsNew stays false, so Save on a loaded computer updates its row.
        /// </summary>
        internal Computer(IDataRow row)
        {
            Id = row["ComputerId"].AsRowId<ComputerId>();
            Name = row["Name"].AsString();
            HostName = row["HostName"].AsString();
            IPAddress = row["IPAddress"].AsString();
            MacAddress = row["MACAddress"].AsString();
            Subnet = row["Subnet"].AsString();
            IsOnline = row["IsOnline"].AsLong() != 0;
            ScanUserId = row["ScanUserId"].AsRowId<CredentialsId>();
            AddedFrom = (ComputerAddedFrom)Enum.Parse(typeof(ComputerAddedFrom), row["AddedFrom"].AsString() ?? nameof(ComputerAddedFrom.Manual));
            OSName = row["OSName"].AsString();
            OSVersion = row["OSVersion"].AsString();
            OSArchitecture = (int)row["OSArchitecture"].AsLong();
        }

        /// <summary>
        /// Cleared by the first insert, so later saves update the same row.
        /// </summary>
        private bool IsNew { get; set; }

        public ComputerId Id { get; private set; }

        public string Name { get; set; }

        public string HostName { get; set; }

        public string IPAddress { get; set; }

        public string MacAddress { get; set; }

        public string Subnet { get; set; }

        public CredentialsId ScanUserId { get; set; }

        public ComputerAddedFrom AddedFrom { get; set; }

        public bool IsOnline { get; set; }

        /// <summary>
        /// These are filled only from a row; Save writes none of the OS columns.
        /// </summary>
        public string OSName { get; private set; }

        public string OSVersion { get; private set; }

        public int OSArchitecture { get; private set; }

        /// <summary>
        /// Inserts a new computer or updates a stored one; a host name left empty is the name, and
        /// a name that is an address is also the address. Saving queues the computer's collection
        /// refresh.
        /// </summary>
        public void Save()
        {
            // A computer saved with only a name gets that name as its host name.
            if (HostName.IsEmpty())
            {
                HostName = Name;
            }
            // A name that is an IP address also becomes IPAddress when none is set.
            if (IPAddress.IsEmpty() && Name.IsIpAddress())
            {
                IPAddress = Name;
            }
            // Set inside the transaction but acted on only after the commit, so Inserted
            // subscribers see a committed row.
            var inserted = false;
            using (var connection = DatabaseManager.Current.Connect())
            using (var transaction = connection.BeginTransaction())
            {
                // A null Id also forces an insert, even when IsNew is false.
                if (IsNew || Id == null)
                {
                    Id = new ComputerId(connection.Insert(
                        "insert into Computers (Name, HostName, IPAddress, MACAddress, Subnet, IsOnline, ScanUserId, AddedFrom) values (@0, @1, @2, @3, @4, @5, @6, @7)",
                        Name, HostName, IPAddress, MacAddress, Subnet, IsOnline, ScanUserId, AddedFrom));
                    IsNew = false;
                    inserted = true;
                }
                else
                {
                    connection.Execute("update Computers set Name = @1, HostName = @2, IPAddress = @3, MACAddress = @4, Subnet = @5, IsOnline = @6, ScanUserId = @7, AddedFrom = @8 where ComputerId = @0",
                        Id, Name, HostName, IPAddress, MacAddress, Subnet, IsOnline, ScanUserId, AddedFrom);
                }
                // Queued on the same connection and transaction as the row, so the refresh row
                // commits or rolls back with it.
                ComputerDataManager.QueueCollectionRefresh(connection, Id);
                transaction.Commit();
            }
            if (inserted)
            {
                ComputerServer.Current.Inserted.Publish(this);
            }
        }

        /// <summary>
        /// Inserts a queued scan of the computer and announces it to the scanner.
        /// </summary>
        public static void StartScan(ComputerId computerId, ScanProfileId scanProfileId, ComputerScanSource source)
        {
            ComputerScanId scanId;
            using (var connection = DatabaseManager.Current.Connect())
            {
                // The scan row starts in the Queued stage, stamped with local time.
                scanId = new ComputerScanId(connection.Insert(
                    "insert into ComputerScans (ComputerId, ScanProfileId, Source, Created, Stage) values (@0, @1, @2, @3, 'Queued')",
                    computerId, scanProfileId, source, DateTime.Now));
            }
            // Raised after the insert has run and the connection has been disposed.
            ComputerScanDataManager.Current.RaiseComputerScanIdInserted(scanId);
        }

        /// <summary>
        /// The addresses a wake packet for the computer goes to: its MAC with its own address and
        /// subnet.
        /// </summary>
        public static IEnumerable<WakeAddress> GetWakeAddresses(Computer computer, string macAddress) =>
            new[] { new WakeAddress(macAddress.IsNotEmpty() ? macAddress : computer.MacAddress, computer.IPAddress.AsIpAddress(), computer.Subnet) };

        /// <summary>
        /// Sends magic packets (6 x 0xFF, then the MAC 16 times) to UDP port 9 of the computer's
        /// address and of its subnet's directed broadcast. A computer whose subnet holds none of
        /// this machine's addresses is also handed to the distributed wake. False when there is no
        /// MAC to wake.
        /// </summary>
        public static async Task<bool> SendWakeAsync(Computer computer, string macAddress, CancellationToken cancellationToken)
        {
            // Becomes true only once a packet has actually been sent.
            var sent = false;
            // Wake addresses without a MAC are skipped; when none has one, nothing is sent and the
            // result is false.
            foreach (var wakeAddress in GetWakeAddresses(computer, macAddress).Where(item => item.MacAddress.IsNotEmpty()))
            {
                // Checked once for each wake address; a send that has already started is not
                // cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                // The dash and colon forms both reduce to twelve hex digits.
                var text = wakeAddress.MacAddress.Replace("-", "").Replace(":", "");
                // Each pair of digits is one byte in base 16, e.g. "0A" gives 10. Fewer than
                // twelve digits makes Substring throw, and a pair that is not hex makes
                // Convert.ToByte throw.
                var mac = Enumerable.Range(0, 6).Select(index => Convert.ToByte(text.Substring(index * 2, 2), 16)).ToArray();
                // Six bytes of 0xFF plus 16 copies of the 6-byte MAC make a 102-byte packet.
                var packet = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(item => item)).ToArray();
                // The computer's own address may be null; null targets are skipped when sending.
                var targets = new List<IPAddress> { wakeAddress.Address };
                // Only a subnet held as a string adds a broadcast target; any other value gives
                // null, and only the computer's address is used.
                var subnet = wakeAddress.Subnet as string;
                if (subnet.IsNotEmpty())
                {
                    Network.GetIPAddressRangeFromSubnetOrIp(subnet, out var start, out var count);
                    // The last address of the range is start + count - 1, so a range of 256
                    // addresses from start ends at start + 255.
                    targets.Add((start.IPAddressToInt() + count - 1).IntToIPAddress());
                    // This machine counts as local to the subnet when one of its IPv4 unicast
                    // addresses lies fewer than count addresses after start.
                    var isLocal = NetworkInterface.GetAllNetworkInterfaces().SelectMany(item => item.GetIPProperties().UnicastAddresses)
                        .Any(item => item.Address.AddressFamily == AddressFamily.InterNetwork && item.Address.IPAddressToInt() - start.IPAddressToInt() < count);
                    if (!isLocal)
                    {
                        // The event is raised synchronously before the local send, and the local
                        // packets are still sent afterwards.
                        ComputerServer.Current.RaiseDistributedWakeComputer(new ComputerServer.DistributedWakeArgs(computer.Id, macAddress));
                    }
                }
                // Broadcast must be enabled to reach the directed broadcast target. One client
                // serves all targets of a wake address and is disposed afterwards.
                using (var client = new UdpClient { EnableBroadcast = true })
                {
                    foreach (var target in targets.Where(item => item != null))
                    {
                        // Every target gets the packet on UDP port 9.
                        await client.SendAsync(packet, packet.Length, new IPEndPoint(target, 9));
                        sent = true;
                    }
                }
            }
            return sent;
        }

        public static void SetRequiresDotNet(ComputerId computerId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("update Computers set RequiresDotNet = 1 where ComputerId = @0", computerId);
            }
        }

        /// <summary>
        /// Shows as its name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Subnet is an object, and SendWakeAsync uses it only when it holds a string.
    /// </summary>
    internal sealed class WakeAddress
    {
        public WakeAddress(string macAddress, IPAddress address, object subnet)
        {
            MacAddress = macAddress;
            Address = address;
            Subnet = subnet;
        }

        public string MacAddress { get; }

        public IPAddress Address { get; }

        public object Subnet { get; }
    }

    internal sealed class ComputerHeartbeatDateChangedArgs
    {
        public ComputerHeartbeatDateChangedArgs(ComputerId computerId, DateTime? heartbeatDate)
        {
            ComputerId = computerId;
            HeartbeatDate = heartbeatDate;
        }

        public ComputerId ComputerId { get; }

        public DateTime? HeartbeatDate { get; }
    }

    internal sealed class ComputerServer
    {
        public static ComputerServer Current { get; } = new ComputerServer();

        /// <summary>
        /// Raised through RaiseDistributedWakeComputer, which does nothing when no handler is
        /// attached.
        /// </summary>
        public event Action<DistributedWakeArgs> OnDistributedWakeComputer;

        /// <summary>
        /// SetHeartbeat raises this only when a computer stored as offline reports online.
        /// </summary>
        public event Action<ComputerId> ComputerCameOnline;

        public Publisher<Computer> Inserted { get; } = new Publisher<Computer>();

        public Publisher<ComputerHeartbeatDateChangedArgs[]> HeartbeatDateChanged { get; } = new Publisher<ComputerHeartbeatDateChangedArgs[]>();

        public Computer Open(ComputerId id) => ComputerDataManager.Current.Open(id);

        public IEnumerable<ComputerId> GetAllIds() => ComputerDataManager.Current.GetAllIds();

        /// <summary>
        /// ToList reads every row before the connection is disposed.
        /// </summary>
        public IEnumerable<Computer> OpenAll()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.Query("select * from Computers order by ComputerId").Select(row => new Computer(row)).ToList();
            }
        }

        public IEnumerable<ComputerId> GetAllowScanIds() => QueryIds("select ComputerId from Computers where AllowScan = 1");

        /// <summary>
        /// Returns the computers that came online at or after since, using the OnlineSince value
        /// that SetHeartbeat sets.
        /// </summary>
        public IEnumerable<ComputerId> OpenOnlineAllowScanIds(DateTime since) =>
            QueryIds("select ComputerId from Computers where AllowScan = 1 and IsOnline = 1 and OnlineSince >= @0", since);

        /// <summary>
        /// Null when no computer has that name.
        /// </summary>
        public ComputerId GetIdForName(string name) => QueryIds("select ComputerId from Computers where Name = @0 collate nocase", name).FirstOrDefault();

        /// <summary>
        /// Null when no computer has that host name; with several matches, the first row returned
        /// is used, since the query has no order.
        /// </summary>
        public ComputerId GetIdForHostName(string hostName) => QueryIds("select ComputerId from Computers where HostName = @0 collate nocase", hostName).FirstOrDefault();

        /// <summary>
        /// The computer's scan user, else the default credentials.
        /// </summary>
        public Credentials GetActualCredentials(Computer computer) =>
            CredentialsServer.Current.Open(computer.ScanUserId) ?? CredentialsServer.Current.OpenDefault() ?? throw new InvalidOperationException("No credentials for computer " + computer.Name);

        /// <summary>
        /// The given credentials come first, and the default is used only when useDefault is true;
        /// when neither yields credentials, an InvalidOperationException names the computer.
        /// </summary>
        public Credentials GetActualCredentialsUnknownComputer(string computerName, CredentialsId credentialsId, bool useDefault) =>
            CredentialsServer.Current.Open(credentialsId) ?? (useDefault ? CredentialsServer.Current.OpenDefault() : null) ?? throw new InvalidOperationException("No credentials for computer " + computerName);

        /// <summary>
        /// Writes the address the scan used to its ComputerScans row.
        /// </summary>
        public void LogScanStart(ComputerScan scan, string ipAddress)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("update ComputerScans set IPAddress = @1 where ComputerScanId = @0", scan.Id, ipAddress);
            }
        }

        /// <summary>
        /// Only logs; nothing is stored.
        /// </summary>
        public void OnDistributedWakeStarted(ComputerId remoteComputerId, List<ComputerId> computerIds) =>
            Log.Current.Info($"Distributed wake through computer {remoteComputerId} for computers {computerIds.JoinWith(", ")}");

        internal void RaiseDistributedWakeComputer(DistributedWakeArgs args) => OnDistributedWakeComputer?.Invoke(args);

        internal void RaiseComputerCameOnline(ComputerId id) => ComputerCameOnline?.Invoke(id);

        /// <summary>
        /// ToList reads the ids before the connection is disposed.
        /// </summary>
        private static List<ComputerId> QueryIds(string sql, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryIds<ComputerId>(sql, args).ToList();
            }
        }

        internal sealed class DistributedWakeArgs
        {
            public DistributedWakeArgs(ComputerId computerId, string macAddress)
            {
                ComputerId = computerId;
                MacAddress = macAddress;
            }

            public ComputerId ComputerId { get; }

            public string MacAddress { get; }
        }
    }

    internal sealed class ComputerDataManager
    {
        public static ComputerDataManager Current { get; } = new ComputerDataManager();

        public Publisher<ComputerId> Deleted { get; } = new Publisher<ComputerId>();

        public IEnumerable<ComputerId> GetAllIds()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryIds<ComputerId>("select ComputerId from Computers order by ComputerId").ToList();
            }
        }

        /// <summary>
        /// Null when the computer is not stored.
        /// </summary>
        public Computer Open(ComputerId id) => OpenWhere("ComputerId = @0", id);

        /// <summary>
        /// Matches the stored text against address.ToString(), and gives null when no row matches.
        /// </summary>
        public Computer GetByIpAddress(IPAddress address) => OpenWhere("IPAddress = @0", address.ToString());

        /// <summary>
        /// The online computers of the given computer's subnet, other than it.
        /// </summary>
        public IEnumerable<ComputerId> GetOnlineSubnetComputers(ComputerId computerId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // A computer with a null subnet gives no rows, since a comparison with null never
                // matches.
                return connection.QueryIds<ComputerId>("select ComputerId from Computers where IsOnline = 1 and ComputerId <> @0 and Subnet = (select Subnet from Computers where ComputerId = @0)", computerId).ToList();
            }
        }

        /// <summary>
        /// Records a heartbeat; a computer that was offline gets the time it came online.
        /// </summary>
        public void SetHeartbeat(ComputerId computerId, bool isOnline, DateTime? heartbeatDate)
        {
            bool cameOnline;
            using (var connection = DatabaseManager.Current.Connect())
            {
                // True only when the computer reports online and its stored row says offline.
                cameOnline = isOnline && connection.QueryBoolean("select 1 from Computers where ComputerId = @0 and IsOnline = 0", computerId);
                // A null heartbeat date keeps the stored one, and OnlineSince changes only when
                // the computer came online. A computer offline until 10:00 that sends online
                // heartbeats at 10:00 and 10:05 keeps an OnlineSince of 10:00.
                connection.Execute("update Computers set IsOnline = @1, HeartbeatDate = coalesce(@2, HeartbeatDate), OnlineSince = case when @3 then @4 else OnlineSince end where ComputerId = @0",
                    computerId, isOnline, heartbeatDate, cameOnline, DateTime.Now);
            }
            // Raised after the update has run and the connection has been disposed.
            if (cameOnline)
            {
                ComputerServer.Current.RaiseComputerCameOnline(computerId);
            }
        }

        public void SetComputerScanId(ComputerId computerId, ComputerScanId computerScanId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("update Computers set ComputerScanId = @1 where ComputerId = @0", computerId, computerScanId);
            }
        }

        /// <summary>
        /// Takes the caller's connection, so the row joins the caller's transaction, as in Save.
        /// CollectionId 0 names every collection. The timestamp is a UTC file time, the same unit
        /// that collection updates stamp, and a refresh counts only while it is newer than a pair's
        /// stamp.
        /// </summary>
        internal static void QueueCollectionRefresh(SqliteConnection connection, ComputerId computerId) =>
            connection.Execute("insert into CollectionComputersRefresh (CollectionId, ComputerId, Timestamp) values (0, @0, @1)", computerId, DateTime.UtcNow.ToFileTimeUtc());

        /// <summary>
        /// The condition is pasted into the SQL and the arguments are bound by position; only the
        /// first row is used, and null means no row matched.
        /// </summary>
        private static Computer OpenWhere(string condition, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                var row = connection.Query("select * from Computers where " + condition + " limit 1", args).FirstOrDefault();
                return row == null ? null : new Computer(row);
            }
        }
    }
}
