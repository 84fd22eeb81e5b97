using System.IO;
using QuabeNix.Agent;

namespace QuabeNix.ZALVOTOInventory
{
    internal interface IInventoryProgramInfo : IProgramInfo
    {
        string AgentServiceName { get; }
    }

    /// <summary>
    /// The inventory service's program info; the console program's report service is compiled
    /// into this assembly, so the console executable is this program's own file.
    /// </summary>
    internal sealed class InventoryProgramInfo : ProgramInfo, IInventoryProgramInfo
    {
        public static IInventoryProgramInfo Root => (IInventoryProgramInfo)Current;

        public override ProductCode ProductCode => ProductCode.ZALVOTOInventory;

        public override string ConsoleExecutable => typeof(InventoryProgramInfo).Assembly.Location;

        public string AgentServiceName => "ZALVOTOInventoryAgent";
    }

    /// <summary>
    /// Registers the services of the inventory server assembly.
    /// </summary>
    internal sealed class ZALVOTOInventoryServerAssembly : IAssemblyRegistrar
    {
        public void Register(IApplicationRegistrar registrar)
        {
            Program.Info.Register<IExternalAgentServer, ExternalAgentServer>();
            Program.Info.Register<Agent.IAgentDataManager, Agent.AgentDataManager>();
        }
    }
}
