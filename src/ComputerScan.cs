/*
 * Maps one row of the ComputerScans table and performs every write to it. ComputerScan reads a row
 * into read-only properties, except ScanProfileId, and its helpers issue targeted updates keyed by
 * the scan id. Each write is followed by a change notice that opens the row again, so subscribers
 * see the stored state; the object itself is not refreshed. ComputerScanServer opens and saves
 * single scans and owns the change publisher. ComputerScanDataManager runs the queries, deletes
 * rows together with their scan database files, and carries the abort and insert events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Extensions;
using QuabeNix.ZALVOTOInventory.Scans;
using QuabeNix.ZALVOTOInventory.SystemSettings;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// One scan of a computer, as stored in the ComputerScans table: queued, started, finished,
    /// with the stage text the scan reports on its way.
    /// </summary>
    internal sealed class ComputerScan
    {
        internal ComputerScan(IDataRow row)
        {
            Id = row["ComputerScanId"].AsRowId<ComputerScanId>();
            ComputerId = row["ComputerId"].AsRowId<ComputerId>();
            ScanProfileId = row["ScanProfileId"].AsRowId<ScanProfileId>();
            // A null Source falls back to Manual, but text that names no ComputerScanSource member
            // makes Enum.Parse throw, so the row cannot be opened.
            Source = (ComputerScanSource)Enum.Parse(typeof(ComputerScanSource), row["Source"].AsString() ?? nameof(ComputerScanSource.Manual));
            // Created is never null on the object: a missing value becomes DateTime.MinValue.
            Created = row["Created"].Reflect().AsDateTime() ?? DateTime.MinValue;
            Started = row["Started"].Reflect().AsDateTime();
            Finished = row["Finished"].Reflect().AsDateTime();
            Stage = row["Stage"].AsString();
            // Integer columns arrive as long. StagePercent is narrowed to int, and each flag
            // column counts as true when it is non-zero.
            StagePercent = (int)row["StagePercent"].AsLong();
            InstallingDotNet = row["InstallingDotNet"].AsLong() != 0;
            PriorityTimestamp = row["PriorityTimestamp"].Reflect().AsDateTime();
            IsAgentScan = row["IsAgentScan"].AsLong() != 0;
            OverrideInstallDotNet = row["OverrideInstallDotNet"].AsLong() != 0;
            Error = Error.Create(row["Error"].AsString() ?? "");
        }

        public ComputerScanId Id { get; }

        public ComputerId ComputerId { get; }

        /// <summary>
        /// The only settable property, and the only one Save writes back.
        /// </summary>
        public ScanProfileId ScanProfileId { get; set; }

        public ComputerScanSource Source { get; }

        public DateTime Created { get; }

        public DateTime? Started { get; }

        public DateTime? Finished { get; }

        public string Stage { get; }

        public int StagePercent { get; }

        public bool InstallingDotNet { get; }

        public DateTime? PriorityTimestamp { get; }

        public bool IsAgentScan { get; }

        public bool OverrideInstallDotNet { get; }

        public Error Error { get; }

        public bool IsFinished => Finished.HasValue;

        /// <summary>
        /// The scan profile's timeout, else the performance setting.
        /// </summary>
        public TimeSpan ActualScanTimeout =>
            TimeSpan.FromMinutes(ScanProfileServer.Current.Open(ScanProfileId)?.ScanTimeoutMinutes ?? PerformanceSettings.Current.ScanTimeoutMinutes);

        /// <summary>
        /// Folder for the database files handed to and returned from scanners. Their names begin
        /// with the scan id and a dot, which Delete relies on to find them.
        /// </summary>
        public static string ScanDatabaseRootPath => Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "ScanDatabases");

        public string StartDatabaseFilePath => ScanDatabaseFilePath("start");

        public string FinishedDatabaseFilePath => ScanDatabaseFilePath("finished");

        /// <summary>
        /// Creates the folder on every call, so reading either path property has that side effect.
        /// The name is the id's text, then the kind, then .db.
        /// </summary>
        private string ScanDatabaseFilePath(string kind)
        {
            Directory.CreateDirectory(ScanDatabaseRootPath);
            return Path.Combine(ScanDatabaseRootPath, $"{Id}.{kind}.db");
        }

        /// <summary>
        /// Server-side scans in progress: started, not finished, and not agent scans.
        /// OpenAllRunningAgentScans selects the agent ones.
        /// </summary>
        public static IEnumerable<ComputerScan> GetRunningScans() =>
            ComputerScanDataManager.Current.OpenWhere("Finished is null and Started is not null and IsAgentScan = 0");

        /// <summary>
        /// Sets Stage too, so a scan that has just started shows Starting until its first status
        /// update.
        /// </summary>
        public void LogStarted() => Update("Started = @1, Stage = 'Starting'", DateTime.Now);

        public void LogFinished() => Update("Finished = @1", DateTime.Now);

        public void UpdateUser(Credentials credentials) => Update("UserName = @1", credentials?.UserName);

        /// <summary>
        /// The short form resets the percent to 0 and the installing flag to false.
        /// </summary>
        public void UpdateStatus(string stage) => UpdateStatus(stage, 0, false);

        public void UpdateStatus(string stage, int stagePercent, bool installingDotNet) =>
            Update("Stage = @1, StagePercent = @2, InstallingDotNet = @3", stage, stagePercent, installingDotNet);

        /// <summary>
        /// The server gave up on the scan: the error and the end are recorded and the abort
        /// announced.
        /// </summary>
        public void ServerAbort(Error error)
        {
            // Setting Finished ends the scan, so it no longer counts as running. Update publishes
            // its change notice before ScanAborted is published.
            Update("Error = @1, Stage = 'Aborting', Finished = @2", error.EncodeAsString(), DateTime.Now);
            ComputerScanDataManager.Current.ScanAborted.Publish(this);
        }

        /// <summary>
        /// Records only the error and leaves Finished untouched, so a running scan stays running.
        /// </summary>
        public static void LogScanError(ComputerScan scan, Exception error)
        {
            Log.Current.Warning($"Scan {scan.Id} failed: {error.Message}");
            scan.Update("Error = @1", Error.Create(error).EncodeAsString());
        }

        /// <summary>
        /// A scan that ends before the scanner ran: the computer's state is recorded and, when
        /// asked, the offline error.
        /// </summary>
        public static void LogScanFinished(ComputerScan scan, bool isOnline, bool logOfflineError)
        {
            // Passes null as the heartbeat date, unlike the heartbeat check, which passes the time
            // of its ping.
            ComputerDataManager.Current.SetHeartbeat(scan.ComputerId, isOnline, null);
            // No error is recorded for an online computer, or when logOfflineError is false.
            if (logOfflineError && !isOnline)
            {
                LogScanError(scan, new InvalidOperationException("The computer is offline"));
            }
        }

        public void Delete() => ComputerScanDataManager.Current.Delete(new[] { Id });

        /// <summary>
        /// The database the scanner gets: the profile's scanners and an empty results table.
        /// </summary>
        public byte[] CreateScanDatabase(IEnumerable<Scanner> scanners) => ScanDatabase.Create(scanners.Select(item => item.Name));

        /// <summary>
        /// Stores the scanner's results on the computer.
        /// </summary>
        public void ProcessScanResults(byte[] finishedDatabase)
        {
            var results = ScanDatabase.ReadResults(finishedDatabase);
            using (var connection = DatabaseManager.Current.Connect())
            {
                // coalesce keeps the stored name when the results carry none, while the OS columns
                // are overwritten even with null. The architecture is converted with AsLong.
                connection.Execute("update Computers set Name = coalesce(@1, Name), OSName = @2, OSVersion = @3, OSArchitecture = @4 where ComputerId = @0",
                    ComputerId, results.GetValue("Name"), results.GetValue("OSName"), results.GetValue("OSVersion"), results.GetValue("OSArchitecture").AsLong());
            }
        }

        private void Update(string assignments, params object[] values)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("update ComputerScans set " + assignments + " where ComputerScanId = @0", new object[] { Id }.Concat(values).ToArray());
            }
            ComputerScanServer.Current.PublishChanged(Id, true);
        }
    }

    internal sealed class ComputerScanServer
    {
        /// <summary>
        /// Single instance shared by the whole process.
        /// </summary>
        public static ComputerScanServer Current { get; } = new ComputerScanServer();

        public Publisher<InstanceChangedEventArgs<ComputerScan, ComputerScanId>> Changed { get; } = new Publisher<InstanceChangedEventArgs<ComputerScan, ComputerScanId>>();

        /// <summary>
        /// Null when the scan is not stored.
        /// </summary>
        public ComputerScan Open(ComputerScanId id) => ComputerScanDataManager.Current.OpenWhere("ComputerScanId = @0", id).FirstOrDefault();

        public void Save(ComputerScan scan)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("update ComputerScans set ScanProfileId = @1 where ComputerScanId = @0", scan.Id, scan.ScanProfileId);
            }
            PublishChanged(scan.Id, true);
        }

        /// <summary>
        /// For an update the scan is opened again, so subscribers get the stored row, or null if it
        /// has been deleted meanwhile. For a removal no scan is attached.
        /// </summary>
        internal void PublishChanged(ComputerScanId id, bool isUpdated) =>
            Changed.Publish(new InstanceChangedEventArgs<ComputerScan, ComputerScanId>(id, isUpdated ? Open(id) : null, isUpdated));
    }

    internal sealed class ComputerScanDataManager
    {
        public static ComputerScanDataManager Current { get; } = new ComputerScanDataManager();

        public Publisher<ComputerScan> ScanAborted { get; } = new Publisher<ComputerScan>();

        public event EventHandler<ComputerScanId> ComputerScanIdInserted;

        public event EventHandler<IEnumerable<Tuple<ComputerScanId, DateTime>>> ScansMarkedAsPriority;

        /// <summary>
        /// Removes the scans and their scan database files.
        /// </summary>
        public void Delete(IEnumerable<ComputerScanId> ids)
        {
            // Materialised once, because the ids are walked twice: first for the rows, then for
            // the files and notices.
            var list = ids.ToList();
            using (var connection = DatabaseManager.Current.Connect())
            {
                foreach (var id in list)
                {
                    connection.Execute("delete from ComputerScans where ComputerScanId = @0", id);
                }
            }
            foreach (var id in list)
            {
                // Matches every file named after the id followed by a dot, which covers both the
                // start and the finished databases. A missing folder means there is nothing to
                // delete.
                foreach (var file in Directory.Exists(ComputerScan.ScanDatabaseRootPath) ? Directory.GetFiles(ComputerScan.ScanDatabaseRootPath, id + ".*") : new string[0])
                {
                    FileSystem.TryDeleteFile(file);
                }
                // Published with isUpdated false, so subscribers receive the id without a scan
                // object.
                ComputerScanServer.Current.PublishChanged(id, false);
            }
        }

        public IEnumerable<ComputerScanId> GetAllIds()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryIds<ComputerScanId>("select ComputerScanId from ComputerScans").ToList();
            }
        }

        public IEnumerable<ComputerScan> OpenAllRunningAgentScans() => OpenWhere("IsAgentScan = 1 and Started is not null and Finished is null");

        public bool GetIsRunning(ComputerScanId id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // The query yields a row only while the scan exists and has no Finished date.
                return connection.QueryBoolean("select 1 from ComputerScans where ComputerScanId = @0 and Finished is null", id);
            }
        }

        internal void RaiseComputerScanIdInserted(ComputerScanId id) => ComputerScanIdInserted?.Invoke(this, id);

        internal List<ComputerScan> OpenWhere(string condition, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // ToList reads all rows before the connection is disposed, and the results come in
                // id order.
                return connection.Query("select * from ComputerScans where " + condition + " order by ComputerScanId", args).Select(row => new ComputerScan(row)).ToList();
            }
        }
    }
}
