using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTOInventory.Agent
{
    internal enum AgentStatus
    {
        None,
        Internal,
        External,
        Unavailable
    }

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

        public void UpdateUnavailableStatus() => throw new NotImplementedException();

        /// <summary>
        /// Null when the computer has no agent.
        /// </summary>
        public Agent Open(ComputerId computerId) => throw new NotImplementedException();

        public void SetAllowPublicKeyUpdate(ComputerId computerId, TimeSpan window) => throw new NotImplementedException();

        public void SetUninstalled(Agent agent) => throw new NotImplementedException();

        public AgentStatus GetAgentStatus(ComputerId computerId) => throw new NotImplementedException();
    }

    internal sealed class AgentServer
    {
        public static AgentServer Current { get; } = new AgentServer();

        public bool AreAgentsEnabled => SettingsTable.Get("AgentServer.AreAgentsEnabled", false);

        public bool IsAgentAutoHeartbeatEnabled => SettingsTable.Get("AgentServer.IsAgentAutoHeartbeatEnabled", false);

        public ConcurrentQueue<InstallAgentStep> InstallAgentQueue { get; } = new ConcurrentQueue<InstallAgentStep>();

        public IServerOutboundMessageQueue OutboundMessageQueue => throw new NotImplementedException();

        public void PublishAgentInstallAction(ComputerId computerId, AgentInstallerState state, Exception error = null) => throw new NotImplementedException();

        public XDocument GetConfigFile(ComputerId computerId) => throw new NotImplementedException();
    }

    /// <summary>
    /// Installs or uninstalls the agent on a computer through the runner.
    /// </summary>
    internal sealed class InstallAgentStep : IRemoteStep
    {
        public InstallAgentStep(ComputerId computerId, AgentInstallerState installerState)
        {
            ComputerId = computerId;
            InstallerState = installerState;
        }

        public ComputerId ComputerId { get; }

        public AgentInstallerState InstallerState { get; }

        public FileInfo ConfigFile { get; set; }

        IEnumerable<ICondition> IStep.Conditions { get { yield break; } }

        INestingStep IStep.NestedStepContainer { get; set; }

        public string Title => "Agent " + InstallerState;

        public bool IsEnabled => true;

        public StepErrorMode ErrorMode
        {
            get => StepErrorMode.CancelStep;
            set => throw new NotSupportedException();
        }

        public int? CodePage => null;

        public RunAsUser? RunAs => null;

        public bool IgnoreOutput => false;

        public bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog)
        {
            reasonForFailure = outputLog = string.Empty;
            return true;
        }

        public string GetCommandText(ITargetInfo target) => throw new NotImplementedException();

        public void PrepareCopy(IFileCopy target) => throw new NotImplementedException();

        public void Verify(IRunner runner, IStepStatus output) => throw new NotImplementedException();
    }
}
