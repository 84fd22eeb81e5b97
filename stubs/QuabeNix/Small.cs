// Replacement of the maker's QuabeNix framework: the small services the inventory service calls
// (QA switches, integration, PowerShell preferences, version checks, external agents).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.QA
{
    public static class QAMode
    {
        public static bool IsRunningTest => false;
    }
}

namespace QuabeNix.Integration
{
    /// <summary>
    /// Stand-in for the integration server other products talk to: only its start is called.
    /// </summary>
    public sealed class IntegrationServer
    {
        private static readonly Lazy<IntegrationServer> Instance = new Lazy<IntegrationServer>(() => new IntegrationServer());

        private IntegrationServer()
        {
            Log.Current.Info("Integration server started");
        }

        public static IntegrationServer Current => Instance.Value;
    }

    /// <summary>
    /// A named map of values handed to another product.
    /// </summary>
    public sealed class TransferMap
    {
        public TransferMap(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public void Add(string key, object value) => Values[key] = value;

        public override string ToString() => Name + "(" + string.Join(", ", Values.Select(item => item.Key + "=" + item.Value)) + ")";
    }

    public sealed class TransferList
    {
        public List<TransferMap> ListItems { get; } = new List<TransferMap>();

        public void Add(TransferMap map) => ListItems.Add(map);
    }
}

namespace QuabeNix.VersionExtensions
{
    public static class VersionExtensions
    {
        public static bool IsOlderThan(this Version version, int major) => version == null || version.Major < major;
    }
}

namespace QuabeNix.Preferences
{
    public sealed class PowerShellSettings
    {
        public static PowerShellSettings Current { get; } = new PowerShellSettings();

        public bool InstallZalvotoCertOnDemand => SettingsTable.Get("PowerShellSettings.InstallZalvotoCertOnDemand", false);
    }
}

namespace QuabeNix.Agent
{
    public interface IExternalAgentServer
    {
    }

    /// <summary>
    /// Stand-in for the server external agents connect to: only its start is called.
    /// </summary>
    public sealed class ExternalAgentServer : IExternalAgentServer
    {
        public ExternalAgentServer()
        {
            Log.Current.Info("External agent server started");
        }
    }

    [Serializable]
    public sealed class AgentOperationNotSupportedException : Exception
    {
        public AgentOperationNotSupportedException(string message)
            : base(message)
        {
        }
    }
}
