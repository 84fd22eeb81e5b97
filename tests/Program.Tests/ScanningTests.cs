/*
 * Tests computer scans end to end, and the scan steps' result checks. AddComputer inserts computer
 * 1 and queues scan 1 with profile 1. RunUntilFinished adds default credentials, starts
 * ScannerThreads, waits up to 30 seconds for that scan to finish, and stops the thread in finally.
 * Other tests call ScannerStep.Verify and DotNetInstallStep.Verify directly against a localhost
 * runner with made-up step results. One test runs TimeoutAgentScansThread on backdated agent
 * scans.
 */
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
        /// <summary>
        /// A computer with a scan queued with the default profile that the schema ships.
        /// </summary>
        private static void AddComputer(ServiceFixture fixture, string hostName)
        {
            fixture.Execute("insert into Computers (ComputerId, Name, HostName, IsOnline) values (1, @0, @0, 1)", hostName);
            Computer.StartScan(new ComputerId(1), new ScanProfileId(1), ComputerScanSource.Manual);
        }

        private static ComputerScan Scan() => ComputerScanServer.Current.Open(new ComputerScanId(1));

        private static ComputerScan RunUntilFinished(ServiceFixture fixture, ScannerThreads thread)
        {
            fixture.Execute("insert into Credentials (UserName, IsDefault) values ('scan', 1)");
            thread.Start();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => Scan().IsFinished, TimeSpan.FromSeconds(30)));
            }
            finally
            {
                thread.Stop();
            }
            return Scan();
        }

        [Fact]
        public void QueuedScanOfLocalhostRunsThroughScannerThreads()
        {
            using (var fixture = new ServiceFixture())
            {
                AddComputer(fixture, "localhost");
                var thread = ServiceFixture.CreateThread<ScannerThreads>();
                // A cycle run before RunUntilFinished adds credentials returns false.
                Assert.False(thread.RunCycle());
                var stages = new List<string>();
                // The list is locked because change events can be published from other threads.
                Action<InstanceChangedEventArgs<ComputerScan, ComputerScanId>> changed = e => { lock (stages) stages.Add(e.Instance.Stage); };
                ComputerScanServer.Current.Changed.Published += changed;

                var scan = RunUntilFinished(fixture, thread);

                ComputerScanServer.Current.Changed.Published -= changed;
                // The distinct stages are seen in the order Starting, Running, Saving.
                Assert.Equal(new[] { "Starting", "Running", "Saving" }, stages.Distinct());
                Assert.Equal("", scan.Error.ToString());
                var computer = ComputerServer.Current.Open(scan.ComputerId);
                // The scanned OS name, version and bitness match the machine running the test.
                Assert.Equal(new object[] { LocalMachine.OSName, Environment.OSVersion.Version.ToString(), Environment.Is64BitOperatingSystem ? 64 : 32 }, new object[] { computer.OSName, computer.OSVersion, computer.OSArchitecture });
                using (var connection = fixture.Connect())
                {
                    Assert.True(connection.QueryBoolean("select 1 from Computers where HeartbeatDate is not null"), "pinged");
                    Assert.True(connection.QueryBoolean("select 1 from Computers where ComputerScanId = 1"), "current scan");
                }
            }
        }

        [Fact]
        public void ScanOfAComputerWhoseNameDoesNotResolveEndsOffline()
        {
            using (var fixture = new ServiceFixture())
            {
                // The reserved .invalid domain makes the host name fail to resolve.
                AddComputer(fixture, "nosuchhost.invalid");
                SettingsTable.Set("ScanSettings.UsePing", false);

                var scan = RunUntilFinished(fixture, ServiceFixture.CreateThread<ScannerThreads>());

                Assert.Equal(typeof(TargetOfflineException).FullName, scan.Error.Type);
                Assert.False(ComputerServer.Current.Open(scan.ComputerId).IsOnline);
            }
        }

        [Fact]
        public void AScanTheLockedUpTimeoutAbortsIsFinishedWithItsError()
        {
            using (var fixture = new ServiceFixture())
            {
                AddComputer(fixture, "localhost");
                // A 6-second limit. The results vanish from the target while the scanner runs, so
                // the scan thread sits in the step's copy retries past the limit.
                SettingsTable.Set("PerformanceSettings.ScanTimeoutMinutes", 0);
                // The .NET install timeout is shortened to 3 seconds.
                SettingsTable.Set("DotNetSettings.InstallTimeout", TimeSpan.FromSeconds(3));
                // Once the scan reaches Running, a background worker deletes every scanner.db
                // under the runner temp folder.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (SpinWait.SpinUntil(() => Scan().Stage == "Running", 10000))
                    {
                        foreach (var file in Directory.GetFiles(Path.Combine(Path.GetTempPath(), "QuabeNix", "Runner"), "scanner.db", SearchOption.AllDirectories))
                        {
                            File.Delete(file);
                        }
                    }
                });

                var scan = RunUntilFinished(fixture, ServiceFixture.CreateThread<ScannerThreads>());

                Assert.Equal(typeof(TimeoutException).FullName, scan.Error.Type);
                // The timed-out scan is finished while its Stage still reads Aborting.
                Assert.Equal("Aborting", scan.Stage);
            }
        }

        private sealed class Status : IStepStatus
        {
            public int? ReturnCode { get; set; }

            /// <summary>
            /// Output defaults to empty here, unlike the remote-command tests' Status, where it
            /// stays null.
            /// </summary>
            public string Output { get; set; } = "";
        }

        [Fact]
        public void ScannerStepVerifyChecksCodeAndOutputThenCopiesResults()
        {
            using (var fixture = new ServiceFixture())
            using (var runner = new RunnerConfig("localhost", "test", TimeSpan.Zero).CreateRunner())
            {
                AddComputer(fixture, "localhost");
                using (var scan = new RunningScan(Scan(), ComputerServer.Current.Open(new ComputerId(1)), ScanProfileServer.Current.Open(new ScanProfileId(1)), null, null))
                {
                    foreach (var code in new[] { 0xE0434F4D, 0x80131700, 0xC0000135 })
                    {
                        // Each of these three return codes makes Verify throw NoStepsException.
                        Assert.Throws<NoStepsException>(() => new ScannerStep(scan).Verify(runner, new Status { ReturnCode = (int)code }));
                    }
                    var step = new ScannerStep(scan);
                    // Return code 3 is recorded in the step's Error rather than thrown.
                    step.Verify(runner, new Status { ReturnCode = 3 });
                    Assert.Equal(typeof(ScannerFailedException).FullName, step.Error.Type);
                    // An Error element in the output supplies the error message even when the
                    // return code is 0.
                    step.Verify(runner, new Status { ReturnCode = 0, Output = "<Error Type='X'>disk unreadable</Error>" });
                    Assert.Equal("disk unreadable", step.Error.Message);

                    // A scanner.db in the runner's exec folder is copied to the scan's
                    // FinishedDatabaseFilePath.
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(runner.ExecPath).FullName, "scanner.db"), "results");
                    step = new ScannerStep(scan);
                    step.Verify(runner, new Status { ReturnCode = 0 });
                    Assert.Equal("results", File.ReadAllText(Scan().FinishedDatabaseFilePath));
                }
            }
        }

        [Fact]
        public void DotNetInstallStepVerifyTellsRebootDiskSpaceAndFailure()
        {
            using (new ServiceFixture())
            using (var runner = new RunnerConfig("localhost", "test", TimeSpan.Zero).CreateRunner())
            {
                // An empty installer file is enough for the step to be built.
                File.WriteAllText(DotNetSettings.Current.InstallerPath, "");
                var step = new DotNetInstallStep(runner.TargetOsInfo);
                Action<int> verify = code => step.Verify(runner, new Status { ReturnCode = code });

                verify(0);
                // 3010 raises the reboot-required exception, 536870921 fails with a disk-space
                // message, and 1603 fails with a message naming the code.
                Assert.Throws<DotNetRequiresInstallationRequiresRebootException>(() => verify(3010));
                Assert.Contains("disk space", Assert.Throws<DotNetInstallFailedException>(() => verify(536870921)).Message);
                Assert.Contains("1603", Assert.Throws<DotNetInstallFailedException>(() => verify(1603)).Message);
            }
        }

        [Fact]
        public void TimeoutAgentScansFinishesAgentScansOlderThanTheirTimeout()
        {
            using (var fixture = new ServiceFixture())
            {
                // A 3-minute profile timeout counts as the 10-minute minimum.
                fixture.Execute("update ScanProfiles set ScanTimeoutMinutes = 3 where ScanProfileId = 1");
                // Scans 1 and 2 start 11 and 5 minutes ago, on both sides of the 10-minute
                // minimum.
                foreach (var minutes in new[] { 11, 5 })
                {
                    fixture.Execute("insert into ComputerScans (ComputerId, ScanProfileId, Created, Started, IsAgentScan) values (1, 1, @0, @0, 1)", DateTime.Now.AddMinutes(-minutes));
                }

                ServiceFixture.CreateThread<TimeoutAgentScansThread>().RunCycle();

                // Scan 1 is past 10 minutes, so it finishes with a TimeoutException, while scan 2
                // is left running.
                Assert.Equal(typeof(TimeoutException).FullName, Scan().Error.Type);
                Assert.True(Scan().IsFinished);
                Assert.False(ComputerScanServer.Current.Open(new ComputerScanId(2)).IsFinished);
            }
        }
    }
}
