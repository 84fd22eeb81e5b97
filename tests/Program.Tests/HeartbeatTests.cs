/*
 * Tests the heartbeat, DNS-rename and wake-on-LAN threads, each made through
 * ServiceFixture.CreateThread and driven one cycle at a time. Heartbeat tests seed Computers rows,
 * then run a fresh HeartbeatThread cycle. They read which computers it checked from its private
 * RunningHeartbeats dictionary, after waiting on those tasks. The wake tests listen on a loopback
 * UDP port for magic packets and queue IWakeOnLan fakes whose heartbeat answer is fixed. They also
 * check how the distributed wake thread gathers requests for a relay into a runner folder holding
 * DistributedWake.xml. Value is also used by the network discovery tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Computers;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void NeverCheckedComputersGetAHeartbeat()
        {
            using (var fixture = new ServiceFixture())
            {
                // localhost answers, while a name under the reserved .invalid domain cannot
                // resolve.
                fixture.Execute("insert into Computers (ComputerId, Name, HostName) values (1, 'localhost', 'localhost'), (2, 'nowhere', 'nowhere.invalid')");

                RunHeartbeatCycle();

                // Both computers get a HeartbeatDate, read in id order: online for localhost and
                // offline for the unresolvable name.
                Assert.Equal("1,0", Value(fixture, "select group_concat(IsOnline) from (select IsOnline from Computers where HeartbeatDate is not null order by ComputerId)"));
            }
        }

        [Fact]
        public void StaleComputersAreCheckedAgainExceptThoseWithAgents()
        {
            using (var fixture = new ServiceFixture())
            {
                // Computer 1 was checked just now, 2 and 3 an hour ago, and 4 never.
                fixture.Execute("insert into Computers (ComputerId, Name, HostName, HeartbeatDate) values (1, 'fresh', 'localhost', @0), (2, 'stale', 'localhost', @1), (3, 'agent', 'localhost', @1), (4, 'never', 'localhost', null)",
                    DateTime.Now, DateTime.Now.AddHours(-1));
                // Computers 3 and 4 have agents.
                fixture.Execute("insert into Agents (ComputerId, Status) values (3, 'Internal'), (4, 'Internal')");
                SettingsTable.Set("AgentServer.AreAgentsEnabled", true);

                // With agents enabled, the cycle checks stale 2 and never-checked 4. It skips
                // fresh 1, and skips 3 because of its agent, though 4's agent does not exempt it.
                Assert.Equal(new long[] { 2, 4 }, RunHeartbeatCycle());

                SettingsTable.Set("AgentServer.AreAgentsEnabled", false);
                // Computers 2 and 4 were just checked and are fresh now, so with agents off only 3
                // remains stale and due.
                Assert.Equal(new long[] { 3 }, RunHeartbeatCycle());
            }
        }

        [Fact]
        public void AComputerNamedByItsAddressIsRenamedFromDns()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Computers (ComputerId, Name, IPAddress) values (1, '127.0.0.1', '127.0.0.1')");

                ServiceFixture.CreateThread<DnsResolveThread>().RunCycle();

                // Both Name and HostName become localhost from the lookup of 127.0.0.1.
                Assert.Equal("localhost localhost", Value(fixture, "select Name || ' ' || HostName from Computers"));
            }
        }

        [Fact]
        public void WakeSendsOneMagicPacketToTheComputersAddressThenWaitsForItsHeartbeat()
        {
            using (var fixture = new ServiceFixture())
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9)))
            {
                fixture.Execute("insert into Computers (ComputerId, Name, IPAddress, MACAddress, Subnet) values (1, 'pc1', '127.0.0.1', '00-11-22-33-44-55', '127.0.0.0/8')");
                var thread = ServiceFixture.CreateThread<WolThread>();
                // Both items target computer 1. The first one's heartbeat answers false, and the
                // second one's answers true.
                var offline = thread.AddAsync(new WakeItem(false), CancellationToken.None);
                var online = thread.AddAsync(new WakeItem(true), CancellationToken.None);

                // The first cycle completes the request whose heartbeat answers.
                thread.RunCycle();
                Assert.True(online.Result);
                // The silent request is still pending inside its 0.2-second Timeout.
                Assert.False(offline.IsCompleted);
                // Waiting 250 ms passes the 0.2-second Timeout, so the next cycle ends that
                // request with false.
                Thread.Sleep(250);
                thread.RunCycle();
                Assert.False(offline.Result);

                var mac = new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
                // A magic packet is 6 bytes of 0xFF followed by the MAC repeated 16 times, 102
                // bytes in all.
                var expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(item => item));
                var sender = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal(expected, listener.Receive(ref sender));
                Assert.Equal(expected, listener.Receive(ref sender));
                // Exactly two packets arrive, one per request.
                Assert.Equal(0, listener.Available);
            }
        }

        [Fact]
        public void DistributedWakeRequestsForOneRelayRunAsOneWakeStep()
        {
            using (var fixture = new ServiceFixture())
            {
                ProductLicense.Current.Mode = LicenseMode.Professional;
                fixture.Execute(@"insert into Computers (ComputerId, Name, HostName, IPAddress, MACAddress, Subnet, IsOnline) values
                    (1, 'relay', 'localhost', '127.1.0.1', null, '127.1.0.0/16', 1), (2, 'pc2', 'pc2', '127.1.0.2', '00-00-00-00-00-02', '127.1.0.0/16', 0),
                    (3, 'pc3', 'pc3', '127.1.0.3', '00-00-00-00-00-03', '127.1.0.0/16', 0), (4, 'pc4', 'pc4', '127.1.0.4', '00-00-00-00-00-04', '127.1.0.0/16', 0)");
                var thread = ServiceFixture.CreateThread<DistributedWolThread>();
                // Existing folders are snapshotted so that only folders this test creates are
                // counted.
                var before = WakeFolders();
                foreach (var id in new[] { 2, 3, 4 })
                {
                    Assert.True(Computer.SendWakeAsync(ComputerServer.Current.Open(new ComputerId(id)), null, CancellationToken.None).Result);
                }
                // pc4 comes online after its request was accepted.
                ComputerDataManager.Current.SetHeartbeat(new ComputerId(4), true, DateTime.Now);

                thread.RunCycle();
                // A cycle run straight after the requests starts no batch yet.
                Assert.Empty(WakeFolders().Except(before));
                // After 2.1 seconds the next cycle starts the batch.
                Thread.Sleep(2100);
                thread.RunCycle();

                string folder = null;
                // Waits up to 10 seconds for a single new folder that contains the XML.
                Assert.True(SpinWait.SpinUntil(() => (folder = WakeFolders().Except(before).SingleOrDefault()) != null && File.Exists(Path.Combine(folder, "DistributedWake.xml")), 10000));
                var names = XDocument.Load(Path.Combine(folder, "DistributedWake.xml")).Root.Elements("Computer").Select(item => (string)item.Attribute("Name"));
                // pc4, now online, is left out of the batch.
                Assert.Equal(new[] { "pc2", "pc3" }, names);
                // Cycles run until the wake folder has been removed.
                Assert.True(SpinWait.SpinUntil(() => thread.RunCycle() && !Directory.Exists(folder), 10000));
            }
        }

        [Fact]
        public void ADistributedWakeBatchIsReadyAfterItsAgeEvenWhileRequestsArrive()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Computers (ComputerId, Name) values (1, 'pc1')");
                var batch = new DistributedWolComputer(ComputerServer.Current.Open(new ComputerId(1)));
                // The private backing field of Created is set by reflection to six seconds ago,
                // which makes the batch old enough to be ready.
                typeof(DistributedWolComputer).GetField("<Created>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(batch, DateTime.UtcNow.AddSeconds(-6));

                // A request added now does not stop the aged batch from being ready.
                batch.AddComputerId(new ComputerServer.DistributedWakeArgs(new ComputerId(1), null));

                Assert.True(batch.ReadyToProcess());

                // The computer has no host name, so the wake request can't be built.
                batch.RunDistributedWake();
                // Even though the wake could not be built, the batch still counts as finished.
                Assert.True(batch.IsFinished);
            }
        }

        /// <summary>
        /// Returns the query's value as a string over a fresh fixture connection.
        /// </summary>
        internal static string Value(ServiceFixture fixture, string sql, params object[] args)
        {
            using (var connection = fixture.Connect())
            {
                return connection.QueryValue(sql, args).AsString();
            }
        }

        /// <summary>
        /// One cycle of a new heartbeat thread; the ids of the computers it checked, once checked.
        /// </summary>
        private static long[] RunHeartbeatCycle()
        {
            var thread = ServiceFixture.CreateThread<HeartbeatThread>();
            thread.RunCycle();
            var running = (Dictionary<ComputerId, Task>)typeof(HeartbeatThread).GetField("RunningHeartbeats", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(thread);
            // Waiting on the tasks ensures their results are written before callers read the
            // database.
            Task.WaitAll(running.Values.ToArray());
            return running.Keys.Select(id => id.Value).OrderBy(id => id).ToArray();
        }

        private static string[] WakeFolders()
        {
            // Runner working folders live under the temp path, and distributed wakes use folders
            // named DistributedWake.*.
            var root = Path.Combine(Path.GetTempPath(), "QuabeNix", "Runner");
            return Directory.Exists(root) ? Directory.GetDirectories(root, "DistributedWake.*") : new string[0];
        }

        /// <summary>
        /// Stands in for computer 1, with a fixed heartbeat answer and a 0.2-second timeout. It
        /// sends through the real Computer.SendWakeAsync, so packets reach the test's listener.
        /// </summary>
        private sealed class WakeItem : IWakeOnLan
        {
            private readonly bool _answers;

            public WakeItem(bool answers)
            {
                _answers = answers;
            }

            public ComputerId ComputerId => new ComputerId(1);

            public TimeSpan Timeout => TimeSpan.FromSeconds(0.2);

            public Task<bool> HeartbeatAsync(CancellationToken cancellationToken) => Task.FromResult(_answers);

            public Task<bool> SendWakeAsync(CancellationToken cancellationToken) => Computer.SendWakeAsync(ComputerServer.Current.Open(ComputerId), null, cancellationToken);
        }
    }
}
