using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuabeNix.Data;
using QuabeNix.Runner;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class ScanningTests
    {
        private static void AddProfileAndComputer(ServiceFixture fixture, string hostName)
        {
            fixture.Execute("insert into ScanProfiles (ScanProfileId, Name, IsDefault) values (1, 'Default', 1)");
            fixture.Execute("insert into Scanners (ScanProfileId, Name) values (1, 'System')");
            fixture.Execute("insert into Computers (ComputerId, Name, HostName, IsOnline) values (1, @0, @0, 1)", hostName);
        }

        private static ComputerScan RunUntilFinished(ScannerThreads thread)
        {
            var id = new ComputerScanId(1);
            thread.Start();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => ComputerScanServer.Current.Open(id).IsFinished, TimeSpan.FromSeconds(30)));
            }
            finally
            {
                thread.Stop();
            }
            return ComputerScanServer.Current.Open(id);
        }

        [Fact]
        public void QueuedScanOfLocalhostRunsThroughScannerThreads()
        {
            using (var fixture = new ServiceFixture())
            {
                AddProfileAndComputer(fixture, "localhost");
                fixture.Execute("insert into ComputerScans (ComputerScanId, ComputerId, ScanProfileId, Created, Stage) values (1, 1, 1, @0, 'Queued')", DateTime.Now);
                var thread = ServiceFixture.CreateThread<ScannerThreads>();
                Assert.False(thread.RunCycle());
                fixture.Execute("insert into Credentials (UserName, Password, IsDefault) values ('scan', 'secret', 1)");
                var stages = new List<string>();
                Action<InstanceChangedEventArgs<ComputerScan, ComputerScanId>> changed = e => { lock (stages) stages.Add(e.Instance.Stage); };
                ComputerScanServer.Current.Changed.Published += changed;

                var scan = RunUntilFinished(thread);

                ComputerScanServer.Current.Changed.Published -= changed;
                Assert.Equal(new[] { "Starting", "Running", "Saving" }, stages.Distinct());
                Assert.False(scan.Error.IsNotEmpty, scan.Error.Message);
                var computer = ComputerServer.Current.Open(scan.ComputerId);
                Assert.Equal(LocalMachine.OSName, computer.OSName);
                Assert.Equal(Environment.OSVersion.Version.ToString(), computer.OSVersion);
                Assert.Equal(Environment.Is64BitOperatingSystem ? 64 : 32, computer.OSArchitecture);
                // The ping went through the computer's heartbeat.
                Assert.True(fixture.Connect().QueryBoolean("select 1 from Computers where HeartbeatDate is not null and IsOnline = 1"));
            }
        }

        [Fact]
        public void ScanOfAComputerWhoseNameDoesNotResolveEndsOffline()
        {
            using (var fixture = new ServiceFixture())
            {
                AddProfileAndComputer(fixture, "nosuchhost.invalid");
                fixture.Execute("insert into Credentials (UserName, Password, IsDefault) values ('scan', 'secret', 1)");
                SettingsTable.Set("ScanSettings.UsePing", false);
                Computer.StartScan(new ComputerId(1), new ScanProfileId(1), ComputerScanSource.Manual);

                var scan = RunUntilFinished(ServiceFixture.CreateThread<ScannerThreads>());

                Assert.Equal(typeof(TargetOfflineException).FullName, scan.Error.Type);
                Assert.False(ComputerServer.Current.Open(scan.ComputerId).IsOnline);
            }
        }

        private sealed class Status : IStepStatus
        {
            public Status(int? returnCode, string output = "")
            {
                ReturnCode = returnCode;
                Output = output;
            }

            public int? ReturnCode { get; }

            public string Output { get; }
        }

        [Fact]
        public void ScannerStepVerifyReadsTheReturnCodeAndOutputAndCopiesTheResults()
        {
            using (var fixture = new ServiceFixture())
            {
                AddProfileAndComputer(fixture, "localhost");
                fixture.Execute("insert into ComputerScans (ComputerScanId, ComputerId, ScanProfileId, Created, Stage) values (1, 1, 1, @0, 'Queued')", DateTime.Now);
                var computerScan = ComputerScanServer.Current.Open(new ComputerScanId(1));
                using (var scan = new RunningScan(computerScan, ComputerServer.Current.Open(new ComputerId(1)), ScanProfileServer.Current.Open(new ScanProfileId(1)), null, null))
                using (var runner = new RunnerConfig("localhost", "test", TimeSpan.FromMinutes(1)).CreateRunner())
                {
                    foreach (var code in new[] { unchecked((int)0xE0434F4D), unchecked((int)0x80131700), unchecked((int)0xC0000135) })
                    {
                        Assert.Throws<NoStepsException>(() => new ScannerStep(scan).Verify(runner, new Status(code)));
                    }
                    var step = new ScannerStep(scan);
                    step.Verify(runner, new Status(3));
                    Assert.Equal(typeof(ScannerFailedException).FullName, step.Error.Type);
                    step = new ScannerStep(scan);
                    step.Verify(runner, new Status(0, "<Error Type='X'>disk unreadable</Error>"));
                    Assert.Equal("disk unreadable", step.Error.Message);

                    Directory.CreateDirectory(runner.ExecPath);
                    File.WriteAllText(Path.Combine(runner.ExecPath, "scanner.db"), "results");
                    step = new ScannerStep(scan);
                    step.Verify(runner, new Status(0));
                    Assert.False(step.Error.IsNotEmpty);
                    Assert.Equal("results", File.ReadAllText(computerScan.FinishedDatabaseFilePath));
                }
            }
        }

        [Fact]
        public void DotNetInstallStepVerifyTellsRebootDiskSpaceAndFailureApart()
        {
            using (new ServiceFixture())
            using (var runner = new RunnerConfig("localhost", "test", TimeSpan.FromMinutes(1)).CreateRunner())
            {
                File.WriteAllText(DotNetSettings.Current.InstallerPath, "");
                var step = new DotNetInstallStep(runner.TargetOsInfo);

                step.Verify(runner, new Status(0));
                Assert.Throws<DotNetRequiresInstallationRequiresRebootException>(() => step.Verify(runner, new Status(3010)));
                Assert.Contains("disk space", Assert.Throws<DotNetInstallFailedException>(() => step.Verify(runner, new Status(536870921))).Message);
                Assert.Contains("1603", Assert.Throws<DotNetInstallFailedException>(() => step.Verify(runner, new Status(1603))).Message);
            }
        }

        [Fact]
        public void TimeoutAgentScansFinishesAgentScansOlderThanTheirTimeout()
        {
            using (var fixture = new ServiceFixture())
            {
                // A 3-minute profile timeout counts as the 10-minute minimum.
                fixture.Execute("insert into ScanProfiles (ScanProfileId, Name, ScanTimeoutMinutes) values (1, 'Short', 3)");
                fixture.Execute("insert into ComputerScans (ComputerScanId, ComputerId, ScanProfileId, Created, Started, IsAgentScan) values (1, 1, 1, @0, @0, 1)", DateTime.Now.AddMinutes(-11));
                fixture.Execute("insert into ComputerScans (ComputerScanId, ComputerId, ScanProfileId, Created, Started, IsAgentScan) values (2, 1, 1, @0, @0, 1)", DateTime.Now.AddMinutes(-5));

                ServiceFixture.CreateThread<TimeoutAgentScansThread>().RunCycle();

                var timedOut = ComputerScanServer.Current.Open(new ComputerScanId(1));
                Assert.True(timedOut.IsFinished);
                Assert.Equal(typeof(TimeoutException).FullName, timedOut.Error.Type);
                Assert.False(ComputerScanServer.Current.Open(new ComputerScanId(2)).IsFinished);
            }
        }
    }
}
