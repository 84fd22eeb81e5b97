/*
 * Deletes finished computer scans older than the configured number of days, in batches and at most
 * once every 15 minutes. On construction it also starts a one-off background task that deletes
 * leftover SQLite debug database files. The schedule lives in two static fields, so every instance
 * shares one timer, and a change to CleanupLogDays schedules a run about 15 seconds later.
 */
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.ZALVOTOInventory
{
    internal class CleanupScans : Service.ServiceThread
    {
        public CleanupScans()
            : base(TimeSpan.FromSeconds(5))
        {
            Threading.Tasks.FireAndForget(Task.Run(CleanUpObsoleteTableNotFoundDebugFiles));
        }

        private static DateTime _lastScanCleanup = DateTime.MinValue;
        private static int _lastScanCleanupDays = 0;

        protected override void Execute()
        {
            if (_lastScanCleanupDays != ScanSettings.Current.CleanupLogDays)
            {
                // Backdating by 14 minutes 45 seconds makes the elapsed check below pass about 15
                // seconds later. For example, a change seen at 10:00:00 stores 09:45:15, and the
                // cleanup runs at 10:00:15.
                _lastScanCleanup = DateTime.Now.AddMinutes(-15).AddSeconds(15);
                _lastScanCleanupDays = ScanSettings.Current.CleanupLogDays;
            }

            if (_lastScanCleanup.Elapsed().TotalMinutes > 15)
            {
                try
                {
                    // Stamped before the work starts, so a failing query or delete waits another
                    // 15 minutes instead of retrying on every call. A value of zero days skips
                    // deletion entirely.
                    _lastScanCleanup = DateTime.Now;
                    if (_lastScanCleanupDays > 0)
                    {
                        using (var connection = Data.DatabaseManager.Current.Connect())
                        {
                            HashSet<ComputerScanId> toCleanUp = connection.QueryIds<ComputerScanId>(
                                "select ComputerScanId from ComputerScans where Finished is not null and Created < @0",
                                DateTime.Now.AddDays(-_lastScanCleanupDays)).ToHashSet();

                            while (toCleanUp.Count > 0)
                            {
                                if (!IsRunning)
                                {
                                    return;
                                }

                                // Deletes in batches of 100 with a 100 ms pause, checking
                                // IsRunning between batches so that a stopping service leaves the
                                // rest of the list.
                                var items = toCleanUp.Take(100).ToList();
                                toCleanUp.RemoveItems(items);
                                ComputerScanDataManager.Current.Delete(items);

                                Thread.Sleep(100);
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    Log.Current.Error(error);
                }
            }
        }

        private void CleanUpObsoleteTableNotFoundDebugFiles()
        {
            string filePattern = "SqliteTableNotFoundException.*.db";

            var files = System.IO.Directory.GetFiles(AppInfo.Entry.ProductCommonAppDataFolder, filePattern);
            foreach (var file in files)
            {
                FileSystem.TryDeleteFile(file);
            }
        }
    }
}
