// Stand-in for the QA listener that test tools connect to: only its start is called, so it
// starts and logs.
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTOInventory.QA
{
    internal sealed class QAInventoryServiceApplication
    {
        public static QAInventoryServiceApplication Current { get; } = new QAInventoryServiceApplication();

        public void StartListening() => Log.Current.Info("QA listener started");
    }
}
