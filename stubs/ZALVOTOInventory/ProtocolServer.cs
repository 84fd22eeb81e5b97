// Stand-in for the console protocol server and its importer protocol, which the console program
// talks to: only its start is called, so it starts and logs.
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTOInventory
{
    internal static class InventoryProtocolServer
    {
        public static void Initialize() => Log.Current.Info("Console protocol server started");
    }

    /// <summary>
    /// The importer protocol of the console protocol server; its assembly is a plugin assembly.
    /// </summary>
    internal sealed class ImporterProtocol
    {
    }
}
