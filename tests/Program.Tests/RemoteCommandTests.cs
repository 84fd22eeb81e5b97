using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.License;
using QuabeNix.Runner;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class RemoteCommandTests
    {
        private static readonly string NL = Environment.NewLine;

        [Fact]
        public void StartedCommandRecordsAResultForEachComputer()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Computers (ComputerId, Name, HostName) values (1, 'pc1', 'localhost'), (2, 'pc2', '127.0.0.1'), (3, 'pc3', 'localhost')");
                fixture.Execute("insert into Agents (ComputerId, Status) values (3, 'External')");
                fixture.Execute("insert into RemoteCommands (RemoteCommandId, Command) values (1, 'echo')");
                fixture.Execute("insert into RemoteCommandComputers (RemoteCommandId, ComputerId) values (1, 1), (1, 2), (1, 3)");
                var runner = ServiceFixture.CreateThread<RemoteCommandRunner>();

                RemoteCommandServer.Current.Start(new RemoteCommandId(1));
                runner.RunCycle();
                SpinWait.SpinUntil(() => Values(fixture, "select Finished from RemoteCommandComputers where Finished is not null").Count == 3, TimeSpan.FromSeconds(30));
                runner.RunCycle();

                var results = Values(fixture, "select IsSuccessful || ' ' || ReturnCode || ' ' || Output || coalesce(Error, '') from RemoteCommandComputers order by ComputerId");
                Assert.Equal(new[] { "1 0 Return code: 0" + NL + NL, "1 0 Return code: 0" + NL + NL }, results.Take(2));
                Assert.Contains(nameof(QuabeNix.Agent.AgentOperationNotSupportedException), results[2]);
            }
        }

        [Fact]
        public void PushedFilesHoldTheExpandedCommandAndInPowerShellModeTheWrapper()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Variables (Name, Value) values ('Site', 'north')");
                fixture.Execute("insert into RemoteCommands (RemoteCommandId, Mode, Command) values (1, 'CommandPrompt', 'echo $(Site)'), (2, 'PowerShell', 'Write-Output $(Site)')");
                var prompt = new RecordingCopy();
                Step(fixture, 1).PrepareCopy(prompt);
                SettingsTable.Set("PowerShellSettings.InstallZalvotoCertOnDemand", true);
                File.WriteAllText(Path.Combine(fixture.Folder, "ZALVOTO.cer"), "cert");
                var powerShell = new RecordingCopy();
                var step = Step(fixture, 2);
                step.PrepareCopy(powerShell);

                Assert.Equal("@echo off" + NL + "echo north", prompt.Files["command.cmd"]);
                Assert.EndsWith("&&  @command.cmd", prompt.Files["script.cmd"]);
                Assert.Equal("Write-Output north", powerShell.Files["command.ps1"]);
                Assert.Equal("command.ps1" + NL, powerShell.Files["parameters.txt"]);
                Assert.Equal(PowerShellErrorHandlingWrapper.Current.Script, powerShell.Files["Error Handling Wrapper.ps1"]);
                Assert.Equal("cert", powerShell.Files["ZALVOTO.cer"]);
                Assert.Contains(@"PowerShell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command ""& { Import-Certificate", powerShell.Files["script.cmd"]);
                Assert.Throws<PowerShellVersionUnsupportedException>(() => step.Test(new Target()));
            }
        }

        [Fact]
        public void VerifyAppliesSuccessCodesOutsideFreeModeAndHeadsEmptyOrFailedOutput()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into RemoteCommands (RemoteCommandId, Command, SuccessCodes) values (1, 'x', '0, 3010')");
                var free = Verified(fixture, 1, "x");
                ProductLicense.Current.Mode = LicenseMode.Professional;
                var refused = Verified(fixture, 1, "x");
                var passed = Verified(fixture, 0, "done");

                Assert.Equal("True Return code: 1" + NL + NL + "x", free);
                Assert.Equal("False Return code: 1" + NL + NL + "x", refused);
                Assert.Equal("True done", passed);
                Assert.Throws<PowerShellErrorPSSecurityException>(() => Verified(fixture, 37106, ""));
            }
        }

        [Fact]
        public void CredentialsAreTheCommandsThenTheScanUsersThenTheDefault()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Credentials (CredentialsId, UserName, IsDefault) values (1, 'default', 1), (2, 'scan', 0), (3, 'command', 0)");
                fixture.Execute("insert into Computers (ComputerId, Name, HostName, ScanUserId) values (1, 'pc1', 'localhost', 2), (2, 'pc2', 'localhost', null)");
                fixture.Execute("insert into RemoteCommands (RemoteCommandId, Command, CredentialsId) values (1, 'x', null), (2, 'x', 3)");
                fixture.Execute("insert into RemoteCommandComputers (RemoteCommandId, ComputerId) values (1, 1), (1, 2), (2, 1), (2, 2)");
                var runner = ServiceFixture.CreateThread<RemoteCommandRunner>();

                RemoteCommandServer.Current.Start(new RemoteCommandId(1));
                RemoteCommandServer.Current.Start(new RemoteCommandId(2));
                var queued = (IEnumerable<RemoteCommandStep>)typeof(RemoteCommandRunner).GetField("_queuedSteps", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var users = queued.Select(step => Private<Credentials>(step, "Credentials").UserName).ToList();
                RemoteCommandServer.Current.Abort(new RemoteCommandId(1));
                RemoteCommandServer.Current.Abort(new RemoteCommandId(2));
                runner.RunCycle();

                Assert.Equal(new[] { "scan", "default", "command", "command" }, users);
                Assert.Empty(queued);
            }
        }

        internal static List<string> Values(ServiceFixture fixture, string sql, params object[] args)
        {
            using (var connection = fixture.Connect())
            {
                return connection.QueryRows(sql, args).Select(row => row[0].AsString()).ToList();
            }
        }

        private static RemoteCommandStep Step(ServiceFixture fixture, long commandId)
        {
            fixture.Execute("insert into Computers (Name, HostName) values ('pc', 'localhost')");
            var command = RemoteCommandServer.Current.Open(new RemoteCommandId(commandId));
            return new RemoteCommandStep(command, null, ComputerServer.Current.OpenAll().Last(), null, null);
        }

        private static string Verified(ServiceFixture fixture, int returnCode, string output)
        {
            var step = Step(fixture, 1);
            step.Verify(null, new Status { ReturnCode = returnCode, Output = output });
            return Private<bool>(step, "_isSuccessful") + " " + Private<string>(step, "_output");
        }

        private static T Private<T>(object instance, string name)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var type = instance.GetType();
            return (T)(type.GetField(name, flags)?.GetValue(instance) ?? type.GetProperty(name, flags).GetValue(instance));
        }

        private sealed class Status : IStepStatus
        {
            public int? ReturnCode { get; set; }

            public string Output { get; set; }
        }

        private sealed class Target : ITargetInfo, IInstalledSoftware
        {
            public IInstalledSoftware InstalledSoftware => this;

            public PowerShellVersion PowerShellVersion => PowerShellVersion.None;

            public bool IsDotNetInstalled => true;
        }

        /// <summary>
        /// Keeps each pushed file's text under its target name.
        /// </summary>
        private sealed class RecordingCopy : IFileCopy
        {
            public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();

            public void AddFileToExec(string sourcePath, bool deleteAfter = false) => AddFileToExec(sourcePath, Path.GetFileName(sourcePath), deleteAfter, true);

            public void AddFileToExec(string sourcePath, string targetName, bool deleteAfter, bool overwrite) => Files[targetName] = File.ReadAllText(sourcePath);

            public void AddFileToPush(TempFile file, string targetName) => Files[targetName] = File.ReadAllText(file.FullName);
        }
    }
}
