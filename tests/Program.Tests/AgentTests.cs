/*
 * Tests the agent threads against a ServiceFixture database: AgentStatusUpdateThread marking stale
 * agents unavailable, and InstallAgentThread running install and uninstall steps queued on
 * AgentServer.Current. The tests set rows and settings directly, run single cycles with RunCycle,
 * and read back the Agents and AgentMessages tables or the events raised on
 * InstallActionPublished. Install is the shared setup for both installer tests, and it turns
 * agents on itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using QuabeNix.Data;
using QuabeNix.ZALVOTOInventory.Agent;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class AgentTests
    {
        [Fact]
        public void StatusUpdateMarksStaleAgentsUnavailableWhileAgentsAreEnabled()
        {
            using (var fixture = new ServiceFixture())
            {
                // Computer 1 was last seen 20 minutes ago and computer 2 one minute ago, both
                // Internal; the checks below expect only the 20-minute one to count as stale.
                fixture.Execute("insert into Agents (ComputerId, Status, LastContact) values (1, 'Internal', @0), (2, 'Internal', @1)", DateTime.Now.AddMinutes(-20), DateTime.Now.AddMinutes(-1));
                var statusUpdate = ServiceFixture.CreateThread<AgentStatusUpdateThread>();

                // With AgentServer.AreAgentsEnabled not set, each cycle is expected to return
                // false, for the status thread and the install thread alike.
                Assert.False(statusUpdate.RunCycle());
                Assert.False(ServiceFixture.CreateThread<InstallAgentThread>().RunCycle());
                SettingsTable.Set("AgentServer.AreAgentsEnabled", true);
                // The same instance, created before the setting changed, now does its work, so the
                // setting is read per cycle and not at creation.
                Assert.True(statusUpdate.RunCycle());

                Assert.Equal(AgentStatus.Unavailable, AgentDataManager.Current.GetAgentStatus(new ComputerId(1)));
                Assert.Equal(AgentStatus.Internal, AgentDataManager.Current.GetAgentStatus(new ComputerId(2)));
            }
        }

        [Fact]
        public void InstallRunsOnLocalhostAndOpensThePublicKeyWindow()
        {
            using (var fixture = new ServiceFixture())
            {
                // The uninstall test below writes no such file, and its last event carries a
                // FileNotFoundException.
                File.WriteAllText(Path.Combine(fixture.Folder, "ZALVOTOInventoryAgent.msi"), "msi");

                // Only computer 1 publishes: Installing, then None with no error.
                Assert.Equal(new[] { "1 Installing ", "1 None " }, Install(fixture, AgentInstallerState.Installing));
                // The install is expected to leave the agent's public-key window open for more
                // than 14 minutes from now.
                Assert.Single(RemoteCommandTests.Values(fixture, "select 1 from Agents where AllowPublicKeyUpdateUntil > @0", DateTime.Now.AddMinutes(14)));
            }
        }

        [Fact]
        public void FailedUninstallStillMessagesTheAgentAndPublishesTheError()
        {
            using (var fixture = new ServiceFixture())
            {
                Assert.Equal(new[] { "1 Uninstalling ", "1 None ", "1 None FileNotFoundException" }, Install(fixture, AgentInstallerState.Uninstalling, new byte[] { 1 }));
                // Despite the failure the agent still gets its uninstall request, then an abort,
                // in that order.
                Assert.Equal(new[] { "AgentUninstallRequest", "AgentUninstallAbort" }, RemoteCommandTests.Values(fixture, "select Message from AgentMessages"));
                Assert.Equal(new[] { "0" }, RemoteCommandTests.Values(fixture, "select IsUninstalled from Agents"));
            }
        }

        /// <summary>
        /// Queues the step for localhost (with an agent) and for a computer without one, runs a
        /// cycle and gives what it published.
        /// </summary>
        private static IEnumerable<string> Install(ServiceFixture fixture, AgentInstallerState state, byte[] publicKey = null)
        {
            SettingsTable.Set("AgentServer.AreAgentsEnabled", true);
            fixture.Execute("insert into Credentials (UserName, IsDefault) values ('admin', 1)");
            fixture.Execute("insert into Computers (Name, HostName) values ('pc1', 'localhost'), ('pc2', 'localhost')");
            // Both computers resolve to localhost, but only computer 1 gets an Agents row, with
            // the given public key or null.
            fixture.Execute("insert into Agents (ComputerId, PublicKey) values (1, @0)", publicKey);
            var published = new ConcurrentQueue<string>();
            // A null error leaves the last field empty, e.g. (1, Installing, null) gives "1
            // Installing " with a trailing space.
            Action<(ComputerId ComputerId, AgentInstallerState State, Exception Error)> record = item => published.Enqueue($"{item.ComputerId} {item.State} {item.Error?.GetType().Name}");
            AgentServer.Current.InstallActionPublished.Published += record;
            AgentServer.Current.InstallAgentQueue.Enqueue(new InstallAgentStep(new ComputerId(1), state));
            AgentServer.Current.InstallAgentQueue.Enqueue(new InstallAgentStep(new ComputerId(2), state));
            // One cycle handles both queued steps; the callers' expectations show that the step
            // for computer 2, which has no agent row, publishes nothing.
            ServiceFixture.CreateThread<InstallAgentThread>().RunCycle();
            // Detached after the cycle so the handler does not stay on AgentServer.Current for
            // later cycles.
            AgentServer.Current.InstallActionPublished.Published -= record;
            return published;
        }
    }
}
