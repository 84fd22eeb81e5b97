namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Refreshes SQLite's query planner statistics once a day.
    /// </summary>
    [DatabaseMaintenanceTask(24)]
    internal sealed class AnalyzeDatabaseTask : IDatabaseMaintenanceTask
    {
        public void Process()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("analyze");
            }
        }
    }
}
