/*
 * Deletes scan database files from the scan root that no longer belong to a known scan, checking
 * every 15 minutes. The constructor takes a one-time snapshot of the files under that root, and
 * the first Execute deletes the snapshot entries matching the start or finished naming pattern. It
 * then discards the list so that deletion is not repeated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTOInventory.Scans;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
    internal sealed class ScanDatabaseCleanupThread : ServiceThread
    {
        #region Constructors

        public ScanDatabaseCleanupThread()
           : base(TimeSpan.FromMinutes(15))
        {
            try
            {
                if (FileSystem.SafeDirectoryExists(ComputerScan.ScanDatabaseRootPath))
                {
                    // The snapshot is taken only when the directory exists. If listing fails, the
                    // error is logged and the list stays null, so the one-time cleanup is skipped.
                    this._filesToDelete = new List<string>(FileSystem.GetAllFiles(ComputerScan.ScanDatabaseRootPath));
                }
            }
            catch (Exception exception)
            {
                Log.Current.Error(exception, "ScanDatabaseCleanupThread could not find files to cleanup");
            }
        }

        #region Private references to files that are no longer used
        [CanBeNull]
        private List<string> _filesToDelete;
        #endregion

        #endregion

        #region Methods

        protected override void Execute()
        {
            try
            {
                if (Directory.Exists(ComputerScan.ScanDatabaseRootPath))
                {
                    var scanIds = ComputerScanDataManager.Current.GetAllIds().ToHashSet();

                    foreach (var file in Directory.GetFiles(ComputerScan.ScanDatabaseRootPath, "*.db*"))
                    {
                        var filename = Path.GetFileNameWithoutExtension(file).AsString();
                        // Extensions are stripped one at a time until no dot remains. For example,
                        // 42.finished.db.gz becomes 42.finished.db, then 42.finished, then 42.
                        for (; filename.Contains("."); filename = Path.GetFileNameWithoutExtension(filename).AsString())
                        {
                        }
                        var scanId = filename.AsLong().AsRowId<ComputerScanId>();
                        // Only files whose name yields a scan id are considered, and a file is
                        // deleted when no scan with that id exists.
                        if (scanId != null && !scanIds.Contains(scanId))
                        {
                            FileSystem.TryDeleteFile(file);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures in the per-scan pass are logged at debug level only, and the snapshot
                // cleanup below still runs.
                Log.Current.Debug(exception);
            }

            if (_filesToDelete != null)
            {
                // Matches paths ending in digits followed by .start.db or .finished.db, with an
                // optional gz or gzip suffix, such as 17.finished.db.gz.
                var reg = new Regex(@".*\d+\.(?:start|finished)\.db\.?(?:gz|gzip)?$");
                foreach (var file in _filesToDelete.Where(item => reg.IsMatch(item)))
                {
                    FileSystem.TryDeleteFile(file);
                }
                _filesToDelete = null;
            }
        }

        #endregion
    }
}
