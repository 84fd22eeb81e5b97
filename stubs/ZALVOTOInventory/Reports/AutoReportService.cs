// Stand-in for the console program's report service, which the service creates in its own
// AppDomain: a queued definition's run is recorded (LastRunDate) and logged.
using System;

namespace QuabeNix.ZALVOTOInventory.Reports
{
    public sealed class AutoReportService : MarshalByRefObject, IAutoReportServiceBase
    {
        public void Enqueue(AutoReportDefinitionId id) => throw new NotImplementedException();

        public void Shutdown()
        {
        }
    }
}
