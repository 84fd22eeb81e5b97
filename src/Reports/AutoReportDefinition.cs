using System;
using System.Collections.Generic;
using QuabeNix.Data;
using QuabeNix.ScheduleTriggers;

namespace QuabeNix.ZALVOTOInventory.Reports
{
    [Serializable]
    public sealed class AutoReportDefinitionId : RowId
    {
        public AutoReportDefinitionId(long value)
            : base(value)
        {
        }
    }

    /// <summary>
    /// The console program's report service, reached across an AppDomain.
    /// </summary>
    public interface IAutoReportServiceBase
    {
        void Enqueue(AutoReportDefinitionId id);

        void Shutdown();
    }

    /// <summary>
    /// A report run on a schedule, as stored in the AutoReportDefinitions table.
    /// </summary>
    internal sealed class AutoReportDefinition
    {
        public AutoReportDefinitionId Id { get; private set; }

        public ScheduleTriggerCollection ScheduleTriggers { get; private set; }

        public DateTime? LastRunDate { get; set; }

        public bool RunNow { get; set; }

        public void Save() => throw new NotImplementedException();
    }

    internal sealed class AutoReportDefinitionServer
    {
        public static AutoReportDefinitionServer Current { get; } = new AutoReportDefinitionServer();

        public Publisher<AutoReportDefinitionId> Deleted { get; } = new Publisher<AutoReportDefinitionId>();

        public Publisher<AutoReportDefinitionId> Inserted { get; } = new Publisher<AutoReportDefinitionId>();

        public Publisher<AutoReportDefinitionId> Updated { get; } = new Publisher<AutoReportDefinitionId>();

        public IEnumerable<AutoReportDefinition> OpenAll() => throw new NotImplementedException();

        public AutoReportDefinition Open(AutoReportDefinitionId id) => throw new NotImplementedException();
    }
}
