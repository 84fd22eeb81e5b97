/*
 * Loads remote commands and their per-computer target rows from the database and writes back each
 * computer's result. RemoteCommandServer only publishes start and abort requests as ids, so
 * whatever subscribes to CommandStarted and CommandAborted does the running.
 * PowerShellErrorHandlingWrapper supplies the wrapper script, its certificate and the
 * PowerShell.exe argument line that runs them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Stored by member name in the Mode column, so renaming a member leaves rows with the old name
    /// unreadable.
    /// </summary>
    internal enum RemoteCommandMode
    {
        CommandPrompt,
        PowerShell
    }

    /// <summary>
    /// A command run on a set of computers, as stored in the RemoteCommands table.
    /// </summary>
    internal sealed class RemoteCommand
    {
        internal RemoteCommand(IDataRow row)
        {
            Id = row["RemoteCommandId"].AsRowId<RemoteCommandId>();
            CredentialsId = row["CredentialsId"].AsRowId<CredentialsId>();
            // Enum.Parse without ignoreCase is case-sensitive and throws on a name that matches no
            // member, so a row with a lower-case or unknown mode fails to load.
            Mode = (RemoteCommandMode)Enum.Parse(typeof(RemoteCommandMode), row["Mode"].AsString());
            Command = row["Command"].AsString();
            // A null column gives an empty list; "0, 3010" splits on the comma and the space,
            // drops the empty entry between them and yields [0, 3010]. Any non-numeric entry makes
            // int.Parse throw.
            SuccessCodes = (row["SuccessCodes"].AsString() ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            // Any non-zero value turns wake-on-LAN on, not just 1.
            WakeOnLan = row["WakeOnLan"].AsLong() != 0;
            // The column holds whole seconds; 300 gives five minutes.
            Timeout = TimeSpan.FromSeconds(row["TimeoutSeconds"].AsLong());
        }

        public RemoteCommandId Id { get; }

        public CredentialsId CredentialsId { get; }

        public RemoteCommandMode Mode { get; }

        public string Command { get; }

        public List<int> SuccessCodes { get; }

        public bool WakeOnLan { get; }

        public TimeSpan Timeout { get; }
    }

    /// <summary>
    /// One target computer of a command, from RemoteCommandComputers; its id is the key that Finish
    /// updates.
    /// </summary>
    internal sealed class RemoteCommandComputer
    {
        internal RemoteCommandComputer(IDataRow row)
        {
            Id = row["RemoteCommandComputerId"].AsRowId<RemoteCommandComputerId>();
            ComputerId = row["ComputerId"].AsRowId<ComputerId>();
        }

        public RemoteCommandComputerId Id { get; }

        public ComputerId ComputerId { get; }
    }

    internal sealed class RemoteCommandServer
    {
        public static RemoteCommandServer Current { get; } = new RemoteCommandServer();

        /// <summary>
        /// Start only publishes the id here, so the command runs in whichever subscriber receives
        /// it.
        /// </summary>
        public Publisher<RemoteCommandId> CommandStarted { get; } = new Publisher<RemoteCommandId>();

        /// <summary>
        /// Abort likewise only publishes the id; stopping the run is up to the subscriber.
        /// </summary>
        public Publisher<RemoteCommandId> CommandAborted { get; } = new Publisher<RemoteCommandId>();

        /// <summary>
        /// Null when the command is not stored.
        /// </summary>
        public RemoteCommand Open(RemoteCommandId id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // FirstOrDefault is null when the id matches no row, which Open passes on as a
                // null command.
                var row = connection.Query("select * from RemoteCommands where RemoteCommandId = @0", id).FirstOrDefault();
                return row == null ? null : new RemoteCommand(row);
            }
        }

        public void Start(RemoteCommandId id) => CommandStarted.Publish(id);

        public void Abort(RemoteCommandId id) => CommandAborted.Publish(id);
    }

    internal sealed class RemoteCommandComputerServer
    {
        public static RemoteCommandComputerServer Current { get; } = new RemoteCommandComputerServer();

        public IEnumerable<RemoteCommandComputer> OpenAllRemoteCommand(RemoteCommandId id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Ordered by RemoteCommandComputerId so targets come back in insert order; ToList
                // reads every row while the connection is still open.
                return connection.Query("select * from RemoteCommandComputers where RemoteCommandId = @0 order by RemoteCommandComputerId", id)
                    .Select(row => new RemoteCommandComputer(row)).ToList();
            }
        }

        /// <summary>
        /// Records one computer's result.
        /// </summary>
        public void Finish(RemoteCommandComputerId id, bool isSuccessful, string output, int returnCode, Error error)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // The stored IsSuccessful is false whenever the error is not empty, even if the
                // caller passed true; Finished is the local time, not UTC.
                connection.Execute("update RemoteCommandComputers set IsSuccessful = @1, Output = @2, ReturnCode = @3, Error = @4, Finished = @5 where RemoteCommandComputerId = @0",
                    id, isSuccessful && !error.IsNotEmpty, output, returnCode, error.EncodeAsString(), DateTime.Now);
            }
        }
    }

    /// <summary>
    /// The PowerShell script that runs a user's script and turns its errors into the return code.
    /// </summary>
    internal sealed class PowerShellErrorHandlingWrapper
    {
        /// <summary>
        /// The same name is the source file in the data folder, the name it is pushed under and the
        /// path Import-Certificate reads.
        /// </summary>
        private const string CertificateFile = "ZALVOTO.cer";
        /// <summary>
        /// The argument line runs the wrapper by this name from the working folder, so a pushed
        /// wrapper with another name would not be found.
        /// </summary>
        private const string WrapperFile = "Error Handling Wrapper.ps1";

        /// <summary>
        /// Holds no state, so the single shared instance can serve every command.
        /// </summary>
        public static PowerShellErrorHandlingWrapper Current { get; } = new PowerShellErrorHandlingWrapper();

        /// <summary>
        /// Runs the script named on the first line of parameters.txt; a script refused by the
        /// security policy exits 37106, any other error 1, else the script's own exit code.
        /// </summary>
        public string Script => string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "try",
            "{",
            "    $script = (Get-Content -LiteralPath (Join-Path $PSScriptRoot 'parameters.txt') | Select-Object -First 1).Trim()",
            "    & (Join-Path $PSScriptRoot $script)",
            "    exit $LASTEXITCODE",
            "}",
            "catch [System.Management.Automation.PSSecurityException]",
            "{",
            "    Write-Output $_.Exception.Message",
            "    exit 37106",
            "}",
            "catch",
            "{",
            "    Write-Output $_",
            "    exit 1",
            "}");

        /// <summary>
        /// Pushes the certificate the wrapper is signed with, ZALVOTO.cer in the data folder.
        /// </summary>
        public void PrepareCertFile(IFileCopy target) =>
            target.AddFileToExec(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, CertificateFile), CertificateFile, false, true);

        /// <summary>
        /// PowerShell.exe's arguments: run the wrapper, after trusting the pushed certificate when
        /// asked, and exit with its code.
        /// </summary>
        public string GetParametersWith_Command(bool installCertificate) =>
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"& { " +
            (installCertificate ? $"Import-Certificate -FilePath '.\\{CertificateFile}' -CertStoreLocation Cert:\\LocalMachine\\TrustedPublisher | Out-Null; " : "") +
            $"& '.\\{WrapperFile}'; exit $LASTEXITCODE }}\"";
    }
}
