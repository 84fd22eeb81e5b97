/*
 * Tests remote commands. It covers starting a command and letting RemoteCommandRunner run it per
 * computer, and the files a RemoteCommandStep pushes in CommandPrompt and PowerShell modes. It
 * also covers how Verify turns a return code and output into the step's success flag and output,
 * and which credentials each queued step picks. Several assertions read private state by
 * reflection through Private and the runner's static _queuedSteps, so those field names must match
 * the runner's. Copy records each pushed file's text by target name, while Status and Target
 * supply fixed step results and target information.
 */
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
        public void StartedCommandRecordsAResultPerComputer()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Credentials (UserName, IsDefault) values ('admin', 1)");
                fixture.Execute("insert into Computers (Name, HostName) values ('pc1', 'localhost'), ('pc2', '127.0.0.1'), ('pc3', 'localhost')");
                // Only pc3 is reached through an External agent.
                fixture.Execute("insert into Agents (ComputerId, Status) values (3, 'External')");
                fixture.Execute("insert into RemoteCommands (RemoteCommandId, Command) values (1, 'echo')");
                fixture.Execute("insert into RemoteCommandComputers (RemoteCommandId, ComputerId) values (1, 1), (1, 2), (1, 3)");
                var runner = ServiceFixture.CreateThread<RemoteCommandRunner>();

                // The first cycle starts the per-computer runs. The wait lets all three finish,
                // and the second cycle then handles the finished results.
                RemoteCommandServer.Current.Start(new RemoteCommandId(1));
                runner.RunCycle();
                SpinWait.SpinUntil(() => Values(fixture, "select 1 from RemoteCommandComputers where Finished is not null").Count == 3, 30000);
                runner.RunCycle();

                // Each row concatenates IsSuccessful, ReturnCode, Output and Error: "1", "0", then
                // the output, and no error.
                var results = Values(fixture, "select IsSuccessful || ReturnCode || Output || coalesce(Error, '') from RemoteCommandComputers order by ComputerId");
                // pc1 and pc2 succeed with code 0 and an output that is only the return-code
                // header.
                Assert.Equal(new[] { "10Return code: 0" + NL + NL, "10Return code: 0" + NL + NL }, results.Take(2));
                // pc3's result names the agent exception instead.
                Assert.Contains(nameof(QuabeNix.Agent.AgentOperationNotSupportedException), results[2]);
            }
        }

        [Fact]
        public void PushedFilesHoldTheExpandedCommandAndInPowerShellModeTheWrapper()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Variables (Name, Value) values ('Site', 'north')");
                // Command 1 runs in CommandPrompt mode and command 2 in PowerShell mode, and both
                // reference the Site variable.
                fixture.Execute("insert into RemoteCommands (Mode, Command) values ('CommandPrompt', 'echo $(Site)'), ('PowerShell', 'Write-Output $(Site)')");
                var prompt = new Copy();
                var powerShell = new Copy();
                Step(1).PrepareCopy(prompt);
                var step = Step(2);
                step.PrepareCopy(powerShell);

                // The variable is expanded into the command file after an @echo off line.
                Assert.Equal("@echo off" + NL + "echo north", prompt["command.cmd"]);
                Assert.EndsWith("&&  @command.cmd", prompt["script.cmd"]);
                // parameters.txt names the script that the wrapper runs.
                Assert.Equal("Write-Output north|command.ps1" + NL, powerShell["command.ps1"] + "|" + powerShell["parameters.txt"]);
                Assert.Equal(PowerShellErrorHandlingWrapper.Current.Script, powerShell["Error Handling Wrapper.ps1"]);
                Assert.Contains(@"PowerShell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command ""& { & '.\Error Handling Wrapper.ps1'; exit $LASTEXITCODE }""", powerShell["script.cmd"]);
                // Target reports PowerShellVersion.None, so the PowerShell step's Test throws.
                Assert.Throws<PowerShellVersionUnsupportedException>(() => step.Test(new Target()));
            }
        }

        [Fact]
        public void VerifyAppliesSuccessCodesOutsideFreeModeAndHeadsEmptyOrFailedOutput()
        {
            using (var fixture = new ServiceFixture())
            {
                // The command lists 0 and 3010 as success codes.
                fixture.Execute("insert into RemoteCommands (Command, SuccessCodes) values ('x', '0, 3010')");
                // This runs under the starting license mode, before the switch to Professional.
                var free = Verified(1, "x");
                ProductLicense.Current.Mode = LicenseMode.Professional;

                // In that mode, return code 1 still counts as success, and the failing output is
                // headed by its return code.
                Assert.Equal("True Return code: 1" + NL + NL + "x", free);
                // In Professional mode, 1 is not among 0 and 3010, so the step fails.
                Assert.Equal("False Return code: 1" + NL + NL + "x", Verified(1, "x"));
                // A successful code with output leaves the output unheaded.
                Assert.Equal("True done", Verified(0, "done"));
                // Code 37106 with empty output raises a PowerShell security exception.
                Assert.Throws<PowerShellErrorPSSecurityException>(() => Verified(37106, ""));
            }
        }

        [Fact]
        public void CredentialsAreTheCommandsThenTheScanUsersThenTheDefault()
        {
            using (var fixture = new ServiceFixture())
            {
                // Credential ids are 1 for default, 2 for scan and 3 for command.
                fixture.Execute("insert into Credentials (UserName, IsDefault) values ('default', 1), ('scan', 0), ('command', 0)");
                fixture.Execute("insert into Computers (Name, HostName, ScanUserId) values ('pc1', 'localhost', 2), ('pc2', 'localhost', null)");
                // Command 1 names credential 3, and command 2 names none.
                fixture.Execute("insert into RemoteCommands (Command, CredentialsId) values ('x', 3), ('x', null)");
                fixture.Execute("insert into RemoteCommandComputers (RemoteCommandId, ComputerId) values (1, 1), (2, 1), (2, 2)");
                var runner = ServiceFixture.CreateThread<RemoteCommandRunner>();

                RemoteCommandServer.Current.Start(new RemoteCommandId(1));
                RemoteCommandServer.Current.Start(new RemoteCommandId(2));
                // The steps are read from the static queue before the aborts empty it.
                var queued = (IEnumerable<RemoteCommandStep>)typeof(RemoteCommandRunner).GetField("_queuedSteps", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var users = queued.Select(step => Private<Credentials>(step, "<Credentials>k__BackingField").UserName).ToList();
                // Both commands are aborted and a cycle is run, so none of the queued steps goes
                // on to run.
                RemoteCommandServer.Current.Abort(new RemoteCommandId(1));
                RemoteCommandServer.Current.Abort(new RemoteCommandId(2));
                runner.RunCycle();

                // Command 1 on pc1 uses the command's credential. Command 2 on pc1 falls back to
                // pc1's scan user, and command 2 on pc2 has neither, so it gets the default.
                Assert.Equal(new[] { "command", "scan", "default" }, users);
            }
        }

        internal static List<string> Values(ServiceFixture fixture, string sql, params object[] args)
        {
            using (var connection = fixture.Connect())
            {
                // Returns the first column of every row as strings.
                return connection.QueryRows(sql, args).Select(row => row[0].AsString()).ToList();
            }
        }

        /// <summary>
        /// The step for a stored command, with its remaining constructor arguments left null.
        /// </summary>
        private static RemoteCommandStep Step(long commandId) => new RemoteCommandStep(RemoteCommandServer.Current.Open(new RemoteCommandId(commandId)), null, null, null, null);

        private static string Verified(int returnCode, string output)
        {
            var step = Step(1);
            step.Verify(null, new Status { ReturnCode = returnCode, Output = output });
            // Renders the step's private success flag and output as "flag output".
            return Private<bool>(step, "_isSuccessful") + " " + Private<string>(step, "_output");
        }

        private static T Private<T>(object instance, string field) =>
            (T)instance.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);

        private sealed class Status : IStepStatus
        {
            public int? ReturnCode { get; set; }

            public string Output { get; set; }
        }

        /// <summary>
        /// A target that reports no PowerShell and .NET installed, and serves as its own
        /// installed-software source.
        /// </summary>
        private sealed class Target : ITargetInfo, IInstalledSoftware
        {
            public IInstalledSoftware InstalledSoftware => this;

            public PowerShellVersion PowerShellVersion => PowerShellVersion.None;

            public bool IsDotNetInstalled => true;
        }

        /// <summary>
        /// Each pushed file's text by its target name.
        /// </summary>
        private sealed class Copy : Dictionary<string, string>, IFileCopy
        {
            public void AddFileToExec(string sourcePath, bool deleteAfter = false) => throw new NotSupportedException();

            public void AddFileToExec(string sourcePath, string targetName, bool deleteAfter, bool overwrite) => this[targetName] = File.ReadAllText(sourcePath);

            public void AddFileToPush(TempFile file, string targetName) => this[targetName] = File.ReadAllText(file.FullName);
        }
    }
}
