/*
 * Hosts the inventory product server. It registers plugin assemblies, starts the protocol and QA
 * listeners, and at startup closes out scans left running by logging each one as aborted and
 * finished. It also holds two console diagnostics for collection membership.
 * TestCollectionMembership runs during database initialization when the command line asks for it,
 * then stops the server. RunCollectionFilterTests stops the installed service, initializes the
 * database, clears memberships and times each dynamic collection's membership update.
 */
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.ZALVOTOInventory.Collections;
using QuabeNix.ZALVOTOInventory.Integration;
using QuabeNix.ZALVOTOInventory.QA;
using QuabeNix.Runner;
using QuabeNix.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// The main server instance of the service.
    /// </summary>
    internal sealed class Server : ProductServer
    {
        #region Overrides of ProductServer

        /// <summary>
        /// Aborts any scans that were still running, logs them as aborted in the error log and marks them as finished.
        /// </summary>
        protected override void AbortUnfinishedWork()
        {
            // The try wraps the whole loop, so an exception on one scan stops the remaining scans
            // from being aborted and is logged as an error.
            try
            {
                foreach (var scan in ComputerScan.GetRunningScans())
                {
                    Log.Current.Debug($"Aborting unfinished scan {scan.Id}");
                    // Each scan gets its own connection and transaction, so its error entry and
                    // finished mark commit together. If either call throws, Commit is skipped.
                    using (var connection = DatabaseManager.Current.Connect())
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Log the scan error to the errorlog
                        ComputerScan.LogScanError(scan, new AbortedException());
                        // Mark the scan as finished
                        scan.LogFinished();
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Current.Error(e);
            }
        }

        protected override void InitializeDatabase()
        {
            base.InitializeDatabase();

            // The check is a case-insensitive substring match on the whole command line, so any
            // argument containing this text triggers the test.
            if (Environment.CommandLine.Contains("TestCollectionMembership", StringComparison.OrdinalIgnoreCase))
            {
                TestCollectionMembership();
            }
        }

        void TestCollectionMembership()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                var collections = CollectionDataManager.Current.OpenAll().OrderBy(item => item.Path).ToArray();

                // current and totalElapsed are shared by the local function across all three
                // passes. So current climbs to collections.Length * 3, and totalElapsed sums every
                // pass.
                var current = 0;
                var totalElapsed = TimeSpan.Zero;

                // The report file is written beside the database file and named with a file-safe
                // timestamp. The cast throws if the current manager is not a
                // SqliteDatabaseManager.
                var filePath = System.IO.Path.Combine(
                    Assertion.NotNull(System.IO.Path.GetDirectoryName(((SqliteDatabaseManager)DatabaseManager.Current).FileName)),
                    "TestCollectionMembership." + FileSystem.MakeSafeFileName(DateTime.Now.ToSortableString()) + ".txt"
                );
                using (var outputFile = new System.IO.StreamWriter(System.IO.File.OpenWrite(filePath)))
                {
                    void UpdateMemberships()
                    {
                        foreach (var collection in collections)
                        {
                            const string UpdateTemplate = "{0:#,##0} of {1:#,##0} {2}";
                            Console.Write(string.Format(UpdateTemplate, ++current, collections.Length * 3, collection.Name));

                            var sw = Stopwatch.StartNew();
                            collection.UpdateMembership();
                            sw.Stop();

                            totalElapsed += sw.Elapsed;

                            // The progress text was written without a newline. Here it is
                            // overwritten by returning the carriage, blanking 100 characters and
                            // returning again before the timing line is printed.
                            Console.WriteLine(string.Format("\r{0}\r{1} total:{2} {3}", " ".Repeat(100), sw.Elapsed, totalElapsed, collection.Name));

                            outputFile.WriteLine(collection.Path);
                            // Member ids are sorted, so the listing does not depend on the order
                            // the query returns them in.
                            outputFile.WriteLine(collection.GetComputerIds().OrderBy(item => item).ToStringList().JoinLines());
                        }
                    }

                    // The first pass starts from a reset state. Every membership row is cleared to
                    // non-member with a zero timestamp, and all queued refresh rows are deleted.
                    connection.Execute("update CollectionComputers set IsMember = 0, Timestamp = 0 where IsMember or Timestamp");
                    connection.Execute("delete from CollectionComputersRefresh");
                    UpdateMemberships();

                    var prevElapsed = totalElapsed;

                    UpdateMemberships();

                    // Before the third pass, refresh rows are queued for every computer (with
                    // collection id 0) and for every collection (with computer id 0), all stamped
                    // with the current UTC file time.
                    connection.Execute($"insert into CollectionComputersRefresh (CollectionId, ComputerId, Timestamp) select 0, ComputerId, {DateTime.UtcNow.ToFileTimeUtc()} from Computers");

                    connection.Execute($"insert into CollectionComputersRefresh (CollectionId, ComputerId, Timestamp) select CollectionId, 0, {DateTime.UtcNow.ToFileTimeUtc()} from Collections");

                    var secondPass = totalElapsed - prevElapsed;

                    UpdateMemberships();

                    // Pass times come from the running total. Example: the first pass takes 10 s.
                    // A total of 25 s after pass two gives secondPass 15 s. A total of 32 s after
                    // pass three gives 32 - 15 - 10 = 7 s.
                    var thirdPass = totalElapsed - secondPass - prevElapsed;

                    Console.WriteLine($"First  pass: {prevElapsed}");
                    Console.WriteLine($"Second pass: {secondPass}");
                    Console.WriteLine($"Third  pass: {thirdPass}");
                    Console.WriteLine($"Total      : {prevElapsed + secondPass + thirdPass}");
                }
            }

            Console.WriteLine("Finished");
            // Stops the server once the report is written and blocks until stopping completes.
            base.StopAsync().Wait();
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Server"/> class.
        /// </summary>
        public Server() : base(new InventorySchema())
        {
            ReflectCache.IncludePluginAssembly(typeof(ImporterProtocol).Assembly);
            ReflectCache.IncludePluginAssembly(typeof(InventorySchema).Assembly);
        }

        #region Overrides of ProductServer

        protected override void InitializeProtocolServer()
        {
            ZALVOTODeployInstallation.Initialize();
            InventoryProtocolServer.Initialize();
            // Only the side effect of evaluating IntegrationServer.Current matters here; the
            // returned string is discarded.
            IntegrationServer.Current.AsString();
        }

        protected override void StartQAApplication()
        {
            QAInventoryServiceApplication.Current.StartListening();
        }

        #endregion

        internal void RunCollectionFilterTests()
        {
            // Stops the installed service first, waiting up to 30 seconds, before the tests touch
            // its database.
            if (ServiceManager.IsRunning(Program.Info.ProductCode.ToString()))
            {
                Console.WriteLine("Stopping background service...");
                ServiceManager.Stop(Program.Info.ProductCode.ToString(), TimeSpan.FromSeconds(30));
            }

            Console.WriteLine("Running tests");

            // This goes through the InitializeDatabase override above. So a command line
            // containing TestCollectionMembership would also run that test here.
            new Server().InitializeDatabase();

            using (var connection = DatabaseManager.Current.Connect())
            {
                Console.WriteLine("Cleaning memberships");
                connection.Execute(@"update collectioncomputers set ismember = 0, timestamp = 0 where ismember != 0 or timestamp != 0");
            }

            // Only dynamic collections are timed. Ordering by the upper-cased path makes the order
            // case-insensitive.
            var collections = Collection.OpenAll()
                .OfType<DynamicCollection>()
                .OrderBy(item => item.Path.ToUpper())
                .AsArray();

            var collectionById = collections.ToDictionary(item => item.Id);

            var elapsedCollections = new Dictionary<CollectionId, TimeSpan>();
            var totalElapsed = TimeSpan.Zero;

            for (var index = 0; index < collections.Length; index++)
            {
                var item = collections[index];
                Console.WriteLine($"Updating {index + 1:#,##0} of {collections.Length:#,##0} - {item.Path}");
                var time = Stopwatch.StartNew();
                item.UpdateMembership();
                time.Stop();

                totalElapsed += time.Elapsed;

                Console.WriteLine($"\t{time.Elapsed} of {totalElapsed}");

                elapsedCollections[item.Id] = time.Elapsed;
            }

            using (var connection = DatabaseManager.Current.Connect())
            {
                var members = connection.QueryInt("select count(*) from CollectionComputers where IsMember");
                var excludes = connection.QueryInt("select count(*) from CollectionComputers where not IsMember");

                Console.WriteLine($"+Member: {members:#,##0}");
                Console.WriteLine($"-Member: {excludes:#,##0}");
            }

            Console.WriteLine("10 slowest");
            // Prints at most ten collections, slowest first, and fewer if there are fewer dynamic
            // collections.
            foreach (var item in elapsedCollections.OrderByDescending(item => item.Value).Take(10))
            {
                Console.WriteLine($"{item.Value} - {item.Key} {collectionById[item.Key].Path}");
            }

            Console.WriteLine(totalElapsed);
        }
    }
}
