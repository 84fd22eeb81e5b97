/*
 * Tracks the agents installed on computers and installs or removes them. AgentDataManager reads
 * and updates agent rows: it marks agents unavailable once their last contact is too old and
 * reports each computer's agent status. AgentServer holds the agent settings, the queue of pending
 * install steps, an outbound message queue backed by the AgentMessages table, and the publisher
 * that reports install progress. InstallAgentStep is the runner step that copies the installer and
 * a configuration file to the target, runs msiexec quietly and fails on a nonzero return code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTOInventory.Agent
{
    /// <summary>
    /// GetAgentStatus parses the stored text by member name, so renaming a member makes older rows
    /// fail to parse.
    /// </summary>
    internal enum AgentStatus
    {
        None,
        Internal,
        External,
        Unavailable
    }

    /// <summary>
    /// The member's name becomes part of the step title, and only Uninstalling switches the
    /// installer command to removal.
    /// </summary>
    internal enum AgentInstallerState
    {
        None,
        Installing,
        Uninstalling
    }

    [Serializable]
    public sealed class AgentId : RowId
    {
        public AgentId(long value)
            : base(value)
        {
        }
    }

    /// <summary>
    /// The agent installed on a computer, as stored in the Agents table.
    /// </summary>
    internal sealed class Agent
    {
        /// <summary>
        /// PublicKey is null when the column does not hold a byte array, as with a null column.
        /// </summary>
        internal Agent(IDataRow row)
        {
            AgentId = row["AgentId"].AsRowId<AgentId>();
            ComputerId = row["ComputerId"].AsRowId<ComputerId>();
            PublicKey = row["PublicKey"] as byte[];
        }

        public AgentId AgentId { get; }

        public ComputerId ComputerId { get; }

        public byte[] PublicKey { get; }
    }

    /// <summary>
    /// A message the server sends to an agent.
    /// </summary>
    internal abstract class AgentMessage
    {
    }

    internal sealed class AgentUninstallRequest : AgentMessage
    {
        public AgentUninstallRequest(AgentId agentId)
        {
            AgentId = agentId;
        }

        public AgentId AgentId { get; }
    }

    internal sealed class AgentUninstallAbort : AgentMessage
    {
    }

    internal interface IServerOutboundMessageQueue
    {
        void Enqueue(AgentMessage message, Agent agent);
    }

    internal interface IAgentDataManager
    {
        void UpdateUnavailableStatus();
    }

    internal sealed class AgentDataManager : IAgentDataManager
    {
        public static AgentDataManager Current { get; } = new AgentDataManager();

        /// <summary>
        /// Agents whose last contact is older than AgentServer.UnavailableMinutes become
        /// unavailable.
        /// </summary>
        public void UpdateUnavailableStatus()
        {
            // With the default of 15 minutes and a time of 12:00, the limit is 11:45.
            var limit = DateTime.Now.AddMinutes(-SettingsTable.Get("AgentServer.UnavailableMinutes", 15));
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Agents whose LastContact is null are left as they are, since a comparison with
                // null in SQL is never true.
                connection.Execute("update Agents set Status = @1 where LastContact < @0", limit, AgentStatus.Unavailable);
            }
        }

        /// <summary>
        /// Null when the computer has no agent.
        /// </summary>
        public Agent Open(ComputerId computerId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Only the first matching row is used.
                var row = connection.Query("select * from Agents where ComputerId = @0", computerId).FirstOrDefault();
                return row == null ? null : new Agent(row);
            }
        }

        /// <summary>
        /// The agent may replace its public key until the window ends.
        /// </summary>
        public void SetAllowPublicKeyUpdate(ComputerId computerId, TimeSpan window)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // The end is fixed from the server's local clock: a 10-minute window set at 9:00
                // allows updates until 9:10.
                connection.Execute("update Agents set AllowPublicKeyUpdateUntil = @1 where ComputerId = @0", computerId, DateTime.Now + window);
            }
        }

        public void SetUninstalled(Agent agent)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // The row is kept and only its flag is set.
                connection.Execute("update Agents set IsUninstalled = 1 where AgentId = @0", agent.AgentId);
            }
        }

        /// <summary>
        /// None when the computer has no agent.
        /// </summary>
        public AgentStatus GetAgentStatus(ComputerId computerId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                var status = connection.QueryValue("select Status from Agents where ComputerId = @0", computerId).AsString();
                // Null text gives None, whether there is no row or the Status column is null; text
                // that matches no member makes Enum.Parse throw.
                return status == null ? AgentStatus.None : (AgentStatus)Enum.Parse(typeof(AgentStatus), status);
            }
        }
    }

    internal sealed class AgentServer
    {
        public static AgentServer Current { get; } = new AgentServer();

        /// <summary>
        /// This setting and the next are false until they are stored otherwise.
        /// </summary>
        public bool AreAgentsEnabled => SettingsTable.Get("AgentServer.AreAgentsEnabled", false);

        public bool IsAgentAutoHeartbeatEnabled => SettingsTable.Get("AgentServer.IsAgentAutoHeartbeatEnabled", false);

        /// <summary>
        /// A ConcurrentQueue, so steps can be added and taken from several threads without a lock.
        /// </summary>
        public ConcurrentQueue<InstallAgentStep> InstallAgentQueue { get; } = new ConcurrentQueue<InstallAgentStep>();

        public IServerOutboundMessageQueue OutboundMessageQueue { get; } = new MessageTable();

        /// <summary>
        /// What the console shows of agent installs: the computer, its install state and the
        /// error of a failed install.
        /// </summary>
        public Publisher<(ComputerId ComputerId, AgentInstallerState State, Exception Error)> InstallActionPublished { get; } =
            new Publisher<(ComputerId ComputerId, AgentInstallerState State, Exception Error)>();

        /// <summary>
        /// Logs before publishing and adds the error's message when there is one, e.g. "Agent
        /// install state of computer 7: Installing, failed: ...".
        /// </summary>
        public void PublishAgentInstallAction(ComputerId computerId, AgentInstallerState state, Exception error = null)
        {
            Log.Current.Info($"Agent install state of computer {computerId}: {state}" + (error == null ? "" : ", failed: " + error.Message));
            InstallActionPublished.Publish((computerId, state, error));
        }

        /// <summary>
        /// The agent's configuration: the server it reports to and its computer.
        /// </summary>
        public XDocument GetConfigFile(ComputerId computerId) =>
            new XDocument(new XElement("AgentConfiguration", new XElement("ServerName", Environment.MachineName), new XElement("ComputerId", computerId)));

        /// <summary>
        /// Messages wait in the AgentMessages table until their agent picks them up.
        /// </summary>
        private sealed class MessageTable : IServerOutboundMessageQueue
        {
            public void Enqueue(AgentMessage message, Agent agent)
            {
                using (var connection = DatabaseManager.Current.Connect())
                {
                    // Only the message's type name, such as AgentUninstallRequest, goes into the
                    // Message column, so renaming a message class changes the stored text.
                    connection.Execute("insert into AgentMessages (AgentId, Message, Created) values (@0, @1, @2)", agent.AgentId, message.GetType().Name, DateTime.Now);
                }
            }
        }
    }

    /// <summary>
    /// Installs or uninstalls the agent on a computer through the runner.
    /// </summary>
    internal sealed class InstallAgentStep : IRemoteStep
    {
        /// <summary>
        /// The name the copied configuration takes at the target. PrepareCopy gives ConfigFile this
        /// name and the install command passes it as CONFIGFILE, so both places must use this
        /// constant.
        /// </summary>
        private const string ConfigFileName = "Agent.Config.xml";

        /// <summary>
        /// The setting overrides where the installer is read from, and only its file name reaches
        /// the command line.
        /// </summary>
        private static string InstallerPath =>
            SettingsTable.Get("AgentServer.InstallerPath", Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "ZALVOTOInventoryAgent.msi"));

        public InstallAgentStep(ComputerId computerId, AgentInstallerState installerState)
        {
            ComputerId = computerId;
            InstallerState = installerState;
        }

        public ComputerId ComputerId { get; }

        public AgentInstallerState InstallerState { get; }

        /// <summary>
        /// Must be set before PrepareCopy, which reads its full name.
        /// </summary>
        public FileInfo ConfigFile { get; set; }

        IEnumerable<ICondition> IStep.Conditions { get { yield break; } }

        INestingStep IStep.NestedStepContainer { get; set; }

        public string Title => "Agent " + InstallerState;

        public bool IsEnabled => true;

        /// <summary>
        /// Errors always cancel the step, and setting any mode throws NotSupportedException.
        /// </summary>
        public StepErrorMode ErrorMode
        {
            get => StepErrorMode.CancelStep;
            set => throw new NotSupportedException();
        }

        public int? CodePage => null;

        public RunAsUser? RunAs => null;

        public bool IgnoreOutput => false;

        /// <summary>
        /// Never refuses to run, and gives an empty reason and an empty log.
        /// </summary>
        public bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog)
        {
            reasonForFailure = outputLog = string.Empty;
            return true;
        }

        /// <summary>
        /// For an installer named ZALVOTOInventoryAgent.msi, installing runs msiexec.exe /i
        /// "ZALVOTOInventoryAgent.msi" /qn CONFIGFILE="Agent.Config.xml", and uninstalling runs
        /// msiexec.exe /x "ZALVOTOInventoryAgent.msi" /qn.
        /// </summary>
        public string GetCommandText(ITargetInfo target) =>
            InstallerState == AgentInstallerState.Uninstalling
                ? $"msiexec.exe /x \"{Path.GetFileName(InstallerPath)}\" /qn"
                : $"msiexec.exe /i \"{Path.GetFileName(InstallerPath)}\" /qn CONFIGFILE=\"{ConfigFileName}\"";

        public void PrepareCopy(IFileCopy target)
        {
            // Checked first, so a missing installer fails with its path before anything is added
            // to the copy.
            if (!File.Exists(InstallerPath))
            {
                throw new FileNotFoundException("The agent installer is missing", InstallerPath);
            }
            target.AddFileToExec(InstallerPath);
            // The configuration file is added under ConfigFileName, whatever its local name is.
            target.AddFileToExec(ConfigFile.FullName, ConfigFileName, false, true);
        }

        public void Verify(IRunner runner, IStepStatus output)
        {
            // Any nonzero code fails the step: a return code of 5 while installing gives "Agent
            // Installing failed with return code 5".
            if (output.ReturnCode != 0)
            {
                throw new RunnerException($"Agent {InstallerState} failed with return code {output.ReturnCode}");
            }
        }
    }
}
