/*
 * Tests the cleanup and maintenance threads against a ServiceFixture database and folder:
 * CleanupScans removing old finished scans, ScanDatabaseCleanupThread removing scan database
 * files, DatabaseCleanupThread shrinking the database and DatabaseMaintenance running its analyze
 * step. Where a thread keeps its timing in private state, the tests reach it by reflection and
 * move it back so the work is due at once. Most tests run single cycles; the scan cleanup test
 * starts the thread and waits a bounded time instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.Data;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class CleanupTests
    {
        /// <summary>
        /// Covers static and instance members, since the members read here are of either kind.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Opens a connection per call; with the select 1 queries used here, QueryBoolean's result
        /// tells whether any row matches.
        /// </summary>
        private static bool Any(string sql, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryBoolean(sql, args);
            }
        }

        [Fact]
        public void CleanupScansDeletesOldFinishedScansOnceTheSettingAllows()
        {
            using (var fixture = new ServiceFixture())
            {
                Func<long, bool> exists = id => Any("select 1 from ComputerScans where ComputerScanId = @0", id);
                // Read and written with a null target, so it is static and carries over between
                // the two thread instances of the loop.
                var lastCleanup = typeof(CleanupScans).GetField("_lastScanCleanup", Private);
                // A stray database file named after an exception, which the cleanup is expected to
                // delete.
                var debugFile = Path.Combine(fixture.Folder, "SqliteTableNotFoundException.1.db");
                File.WriteAllText(debugFile, "");
                // Scan 1 was created and finished three days ago, scan 2 three days ago but never
                // finished, scan 3 finished now; with one day allowed, only scan 1 is both
                // finished and old enough.
                fixture.Execute("insert into ComputerScans (ComputerId, Created, Finished) values (1, @0, @0), (1, @0, null), (1, @1, @1)", DateTime.Now.AddDays(-3), DateTime.Now);
                var scanFile = ComputerScanServer.Current.Open(new ComputerScanId(1)).FinishedDatabaseFilePath;
                File.WriteAllText(scanFile, "");
                foreach (var days in new[] { 0, 1 })
                {
                    // The loop expects 0 to keep every scan and 1 to delete scan 1.
                    SettingsTable.Set("ScanSettings.CleanupLogDays", days);
                    var thread = ServiceFixture.CreateThread<CleanupScans>();
                    thread.RunCycle();
                    if (days == 1)
                    {
                        // The first cycle after a change schedules the cleanup 15 seconds later.
                        Assert.InRange((DateTime.Now - (DateTime)lastCleanup.GetValue(null)).TotalSeconds, 884, 886);
                    }
                    // DateTime.MinValue makes a cleanup due at once instead of after the scheduled
                    // wait.
                    lastCleanup.SetValue(null, DateTime.MinValue);
                    thread.Start();
                    // Waits up to two seconds for scan 1 to go; with 0 days it never goes, so that
                    // pass waits the full time.
                    SpinWait.SpinUntil(() => !exists(1), 2000);
                    thread.Stop();
                    Assert.Equal(days == 0, exists(1));
                }
                Assert.False(File.Exists(debugFile));
                Assert.True(exists(2) && exists(3));
                Assert.False(File.Exists(scanFile));
            }
        }

        [Fact]
        public void ScanDatabaseCleanupDeletesFilesOfScansThatAreGone()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into ComputerScans (ComputerId, Created) values (1, @0)", DateTime.Now);
                var folder = Directory.CreateDirectory(ComputerScan.ScanDatabaseRootPath).FullName;
                // Scan files found at start are deleted once.
                File.WriteAllText(Path.Combine(folder, "1.start.db"), "");
                var thread = ServiceFixture.CreateThread<ScanDatabaseCleanupThread>();
                foreach (var name in new[] { "1.finished.db", "2.finished.db", "notes.db" })
                {
                    File.WriteAllText(Path.Combine(folder, name), "");
                }

                thread.RunCycle();

                // Sorted so the check ignores file-system order: 1.start.db went although scan 1
                // exists, 2.finished.db went because scan 2 does not, and notes.db, which names no
                // scan, stays.
                Assert.Equal(new[] { "1.finished.db", "notes.db" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            }
        }

        [Fact]
        public void DatabaseCleanupShrinksTheDatabaseFile()
        {
            using (var fixture = new ServiceFixture())
            {
                // Writes 500 rows of 4000 characters, about 2 MB, then deletes them, leaving that
                // space free inside the file.
                fixture.Execute("with recursive n(i) as (select 1 union all select i + 1 from n where i < 500) insert into Variables select 'v' || i, @0 from n", new string('x', 4000));
                fixture.Execute("delete from Variables");
                // Sums Database.db and every file starting with that name, such as a SQLite
                // journal or write-ahead log.
                Func<long> size = () => Directory.GetFiles(fixture.Folder, "Database.db*").Sum(file => new FileInfo(file).Length);
                var before = size();

                ServiceFixture.CreateThread<DatabaseCleanupThread>().RunCycle();

                Assert.True(size() < before / 10);
            }
        }

        /// <summary>
        /// SQLite creates sqlite_stat1 when ANALYZE runs, so its presence shows the analyze step
        /// ran.
        /// </summary>
        private const string Stat1 = "select 1 from sqlite_master where name = 'sqlite_stat1'";

        [Fact]
        public void DatabaseMaintenanceAnalyzesOnceTheIntervalHasPassed()
        {
            using (new ServiceFixture())
            {
                var thread = ServiceFixture.CreateThread<DatabaseMaintenance>();
                thread.RunCycle();
                // A new thread's first cycle is expected not to analyze yet.
                Assert.False(Any(Stat1));

                foreach (var task in (System.Collections.IEnumerable)typeof(DatabaseMaintenance).GetField("_tasks", Private).GetValue(null))
                {
                    // Every entry of the private static _tasks gets its non-public LastRun 25
                    // hours back, which the test expects to be past the analyze interval.
                    task.GetType().GetProperty("LastRun", Private).SetValue(task, DateTime.Now.AddHours(-25));
                }
                thread.RunCycle();

                Assert.True(Any(Stat1));
            }
        }
    }
}
