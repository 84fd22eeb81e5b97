using System.IO;
using System.Linq;
using System.Threading;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.NetworkDiscovery;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class NetworkDiscoveryTests
    {
        [Fact]
        public void ADiscoveryAddsTheComputersItFindsAndCompletesAfterOneWhoseRangeCannotBeBuilt()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into NetworkDiscoveries (IPRangeFrom, IPRangeTo) values ('127.0.0.20', '127.0.0.16')");
                var thread = StartDiscovery(fixture);
                var heartbeats = ServiceFixture.CreateThread<HeartbeatThread>();
                try
                {
                    // Heartbeat cycles are what complete the discovery's addresses, so they are
                    // repeated for up to 20 seconds until the status reads Completed.
                    Assert.True(SpinWait.SpinUntil(() => heartbeats.RunCycle() && Counts(fixture).StartsWith("Completed"), 20000));
                }
                finally
                {
                    thread.Stop();
                }

                // Completed, with 4 addresses, 0 excluded, 4 completed, 4 found, and Finished set.
                Assert.Equal("Completed 4 0 4 4 1", Counts(fixture));
                // The discovery with the reversed range ends Aborted.
                Assert.Equal("Aborted", HeartbeatTests.Value(fixture, "select Status from NetworkDiscoveries where NetworkDiscoveryId = 1"));
                Assert.Single(File.ReadAllLines(Log.FilePath), line => line.Contains("Unable to add new network discovery"));
                Assert.Equal("127.0.0.2,127.0.0.3,127.0.0.4,localhost", HeartbeatTests.Value(fixture, "select group_concat(Name) from (select Name from Computers where AddedFrom = 'NetworkDiscovery' order by Name)"));
                // Each of the four found computers has one scan queued.
                Assert.Equal("4", HeartbeatTests.Value(fixture, "select count(*) from ComputerScans where Source = 'NetworkDiscovery' and Stage = 'Queued'"));
            }
        }

        [Fact]
        public void TheHeartbeatListSkipsExcludedAddressesAndHandsOutPrePingedOnesFirst()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into NetworkDiscoveryFilters (Pattern) values ('127.0.0.2')");
                var thread = StartDiscovery(fixture);
                try
                {
                    // Running, with 4 addresses, 1 excluded, and none completed or found yet.
                    Assert.Equal("Running 4 1 0 0 0", Counts(fixture));
                    Assert.Equal(3, ComputerHeartbeatBase.PendingCount);
                    var first = (NetworkDiscoveryHeartbeat)ComputerHeartbeatBase.GetHeartbeat();
                    // Taking the first heartbeat left 2 pending. Pinging it puts it back, so the
                    // count returns to 3.
                    first.PingAsync(CancellationToken.None);
                    Assert.True(SpinWait.SpinUntil(() => ComputerHeartbeatBase.PendingCount == 3, 5000));

                    // The pre-pinged heartbeat is handed out again ahead of the rest, now with
                    // PrePing cleared.
                    Assert.Same(first, ComputerHeartbeatBase.GetHeartbeat());
                    Assert.False(first.PrePing);
                    var others = new[] { ComputerHeartbeatBase.GetHeartbeat(), ComputerHeartbeatBase.GetHeartbeat() };
                    Assert.DoesNotContain("127.0.0.2", new[] { first, others[0], others[1] }.Select(item => ((NetworkDiscoveryHeartbeat)item).Address.ToString()));

                    // Nothing is queued any more, but the three heartbeats are still out.
                    Assert.Equal(0, ComputerHeartbeatBase.PendingCount);
                    // A second later the discovery is still Running, because its three heartbeats
                    // never finished.
                    Thread.Sleep(1100);
                    Assert.StartsWith("Running", Counts(fixture));
                }
                finally
                {
                    thread.Stop();
                }
                // Stopping the thread with heartbeats outstanding leaves the discovery Aborted.
                Assert.StartsWith("Aborted", Counts(fixture));
            }
        }

        /// <summary>
        /// A started discovery thread, in a paid mode, running the queued discovery of 127.0.0.1
        /// to 127.0.0.4.
        /// </summary>
        private static NetworkDiscoveryThread StartDiscovery(ServiceFixture fixture)
        {
            ProductLicense.Current.Mode = LicenseMode.Professional;
            fixture.Execute("insert into NetworkDiscoveries (IPRangeFrom, IPRangeTo) values ('127.0.0.1', '127.0.0.4')");
            var thread = ServiceFixture.CreateThread<NetworkDiscoveryThread>();
            thread.Start();
            Assert.True(SpinWait.SpinUntil(() => Counts(fixture).StartsWith("Running"), 5000));
            return thread;
        }

        /// <summary>
        /// The counts of the discovery queued last.
        /// </summary>
        private static string Counts(ServiceFixture fixture) =>
            HeartbeatTests.Value(fixture, "select Status || ' ' || Total || ' ' || Excluded || ' ' || Completed || ' ' || Found || ' ' || (Finished is not null) from NetworkDiscoveries order by NetworkDiscoveryId desc");
    }
}
