/*
 * Tests the server's lifetime: a command-line start brings up every registered service thread and
 * a stop ends them all, and the startup step that handles scans left unfinished.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Service;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartOnCommandLineStartsAndStopsEveryRegisteredThread()
        {
            using (var fixture = new ServiceFixture())
            {
                var server = new Server();
                var run = Task.Run(() => server.StartOnCommandLine());
                // SpinUntil returns false rather than throwing after 30 seconds, so a shortfall
                // surfaces in the asserts below.
                SpinWait.SpinUntil(() => ServiceThread.AllThreads.Count() == 25, TimeSpan.FromSeconds(30));
                // The names are captured before stopping because AllThreads is expected to be
                // empty afterwards.
                var names = ServiceThread.AllThreads.Select(thread => thread.GetType().Name).ToList();

                server.StopAsync().Wait();

                Assert.Equal(0, run.Result);
                // Twenty-five distinct names means no thread type was started twice.
                Assert.Equal(25, names.Distinct().Count());
                Assert.Contains(nameof(WolThread), names);
                Assert.Contains(nameof(VariableChangeUpdateCollectionMembership), names);
                Assert.Empty(ServiceThread.AllThreads);
                Assert.True(File.Exists(Path.Combine(fixture.Folder, "Database.db")));
            }
        }

        [Fact]
        public void AbortUnfinishedWorkRecordsAnErrorAndFinishesStartedScans()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Computers (ComputerId, Name, HostName) values (1, 'pc1', 'pc1')");
                fixture.Execute("insert into ComputerScans (ComputerScanId, ComputerId, Created, Started, Stage) values (7, 1, @0, @0, 'Running')", DateTime.Now);
                fixture.Execute("insert into ComputerScans (ComputerScanId, ComputerId, Created, Stage) values (8, 1, @0, 'Queued')", DateTime.Now);

                // AbortUnfinishedWork is non-public, so it is invoked through reflection on a new
                // Server.
                typeof(Server).GetMethod("AbortUnfinishedWork", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(new Server(), null);

                var aborted = ComputerScanServer.Current.Open(new ComputerScanId(7));
                // Scan 7 had been started and was Running, so it ends finished with an error; scan
                // 8 was only Queued and stays unfinished.
                Assert.True(aborted.IsFinished);
                Assert.True(aborted.Error.IsNotEmpty);
                Assert.False(ComputerScanServer.Current.Open(new ComputerScanId(8)).IsFinished);
            }
        }
    }
}
