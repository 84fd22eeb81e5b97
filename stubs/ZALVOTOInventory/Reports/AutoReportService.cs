// Stand-in for the console program's report service, which the service creates in its own
// AppDomain: a queued definition's run is recorded (LastRunDate) and logged.
using System;
using System.IO;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTOInventory.Reports
{
    public sealed class AutoReportService : MarshalByRefObject, IAutoReportServiceBase
    {
        /// <summary>
        /// Statics are per AppDomain, so this domain opens the product's database itself.
        /// </summary>
        public AutoReportService()
        {
            DatabaseManager.Current = new SqliteDatabaseManager(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "Database.db"));
        }

        public void Enqueue(AutoReportDefinitionId id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("update AutoReportDefinitions set LastRunDate = @1 where AutoReportDefinitionId = @0", id, DateTime.Now);
            }
            Log.Current.Info("Report definition " + id + " run");
        }

        public void Shutdown() => Log.Current.Info("Report service shut down");
    }
}
