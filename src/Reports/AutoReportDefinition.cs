/*
 * Loads scheduled-report rows from AutoReportDefinitions and writes back their run state.
 * AutoReportDefinitionServer reads rows through one query helper that sorts them by id.
 * AutoReportDefinition holds the schedule, the last run date and the run-now flag. Its Save writes
 * only the last two and then announces the id on Updated. IAutoReportServiceBase declares queuing
 * a definition by id and shutting the service down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        internal AutoReportDefinition(IDataRow row)
        {
            Id = row["AutoReportDefinitionId"].AsRowId<AutoReportDefinitionId>();
            ScheduleTriggers = ScheduleTriggerCollection.Parse(row["ScheduleTriggers"].AsString());
            LastRunDate = row["LastRunDate"].Reflect().AsDateTime();
            // Any nonzero stored value counts as true.
            RunNow = row["RunNow"].AsLong() != 0;
        }

        public AutoReportDefinitionId Id { get; }

        public ScheduleTriggerCollection ScheduleTriggers { get; }

        public DateTime? LastRunDate { get; set; }

        public bool RunNow { get; set; }

        public void Save()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Only LastRunDate and RunNow are written; changes made to the ScheduleTriggers
                // object are not stored by Save.
                connection.Execute("update AutoReportDefinitions set LastRunDate = @1, RunNow = @2 where AutoReportDefinitionId = @0", Id, LastRunDate, RunNow);
            }
            // Published after the update statement has run and its connection is disposed.
            AutoReportDefinitionServer.Current.Updated.Publish(Id);
        }
    }

    internal sealed class AutoReportDefinitionServer
    {
        public static AutoReportDefinitionServer Current { get; } = new AutoReportDefinitionServer();

        public Publisher<AutoReportDefinitionId> Deleted { get; } = new Publisher<AutoReportDefinitionId>();

        public Publisher<AutoReportDefinitionId> Inserted { get; } = new Publisher<AutoReportDefinitionId>();

        public Publisher<AutoReportDefinitionId> Updated { get; } = new Publisher<AutoReportDefinitionId>();

        /// <summary>
        /// "1 = 1" keeps the where clause valid when no filter is wanted.
        /// </summary>
        public IEnumerable<AutoReportDefinition> OpenAll() => OpenWhere("1 = 1");

        /// <summary>
        /// Null when the definition is not stored.
        /// </summary>
        public AutoReportDefinition Open(AutoReportDefinitionId id) => OpenWhere("AutoReportDefinitionId = @0", id).FirstOrDefault();

        private static List<AutoReportDefinition> OpenWhere(string condition, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // condition is pasted into the SQL text while values travel in args as @0, @1 and
                // so on; ordering by id gives a stable order, so Open's FirstOrDefault takes the
                // lowest id.
                return connection.Query("select * from AutoReportDefinitions where " + condition + " order by AutoReportDefinitionId", args)
                    .Select(row => new AutoReportDefinition(row)).ToList();
            }
        }
    }
}
