/*
 * Keeps each collection's computer membership up to date on a repeating service thread, and fills
 * in membership rows that are missing. Collection server events feed two queues and evict a shared
 * cache of opened collections. Each Execute drains the queues, rebuilds the cache every 15
 * minutes, and then works through pending refresh rows and outdated collections. All work after
 * the queues shares a time budget of 15 seconds, and every loop stops early once FinishExecute
 * reports it spent. A separate background pass walks all computers once to add membership rows
 * that are absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Extensions;
using QuabeNix.ZALVOTOInventory.Collections;
using QuabeNix.ZALVOTOInventory.Data;
using QuabeNix.ZALVOTOInventory.Library;
using QuabeNix.Service;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
    public class CollectionUpdateMembership : ServiceThread
    {
        #region Fields

        /// <summary>
        /// Shared by all instances and guarded by locking on the dictionary itself. Entries are
        /// removed on update or delete events so that the next lookup reopens a fresh copy.
        /// </summary>
        private static readonly Dictionary<CollectionId, Collection> CollectionCache = new Dictionary<CollectionId, Collection>();

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor subscribes to the collection server events before starting the member
        /// count refresh and the fire-and-forget gap-filling pass, so events raised during those
        /// runs are still queued.
        /// </summary>
        protected CollectionUpdateMembership()
            : base(TimeSpan.FromSeconds(10))
        {
            CollectionServer.Current.Updated.Published += CollectionUpdated;
            CollectionServer.Current.Deleted.Published += CollectionDeleted;
            CollectionServer.Current.Inserted.Published += CollectionInserted;

            // Refresh member count
            Tasks.Run(CollectionDataManager.Current.UpdateComputerCounts, allowMultipleSchedule: false);

            // Add mising collection membership records can take many minutes on a huge deployment
            Tasks.FireAndForget(AddMissingMemberRecordsAsync(), logWarnings: true);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Walks every computer once, 5 seconds apart. Only a computer that lacks a membership row
        /// for an existing collection gets the gap-filling insert; the rest are skipped with one
        /// query.
        /// </summary>
        private async Task AddMissingMemberRecordsAsync()
        {
            try
            {
                // The ids are materialized up front, so computers added during the walk are not
                // visited. With 1000 computers the 5 second pause alone stretches the walk to
                // about 83 minutes.
                var computerIds = ComputerDataManager.Current.GetAllIds().AsArray();
                foreach (var computerId in computerIds)
                {
                    using (var connection = DatabaseManager.Current.Connect())
                    {
                        // The left join yields a collection with a null CollectionComputers side
                        // only when this computer has no row for it, so the costlier transaction
                        // below runs only for computers with gaps.
                        if (connection.QueryBoolean("select 1 where exists (select * from Collections left join CollectionComputers on CollectionComputers.CollectionId = Collections.CollectionId and ComputerId = @0 where CollectionComputers.CollectionId is null)", computerId))
                        {
                            using (var transaction = connection.BeginTransaction(commitWhenDisposed: true))
                            {
                                var collectionIds = connection.QueryIds<CollectionId>("select CollectionId from Collections").AsList();
                                var memberIds = connection.QueryIds<CollectionId>("select CollectionId from CollectionComputers where ComputerId = @0", computerId).AsList();

                                // These are the collections the computer is missing. Example:
                                // collections 1, 2 and 3 with member rows for 1 and 3 leaves 2 to
                                // insert.
                                var membershipToAdd = collectionIds.Except(memberIds).AsList();
                                if (membershipToAdd.IsNotEmpty())
                                {
                                    // Each added row takes the computer id from the parameter and
                                    // zeroes in its two remaining columns.
                                    string sql = "insert into CollectionComputers select CollectionId, @0, 0, 0 from Collections where CollectionId in (" + membershipToAdd.JoinWith(",") + ")";
                                    connection.Execute(sql, computerId);
                                }
                                transaction.Commit();
                            }
                        }
                    }

                    // Delay between computer id checks to let executes run normally
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
            catch (ThreadAbortException)
            {
                // The abort is reset so that it does not keep propagating once the walk has been
                // abandoned.
                Thread.ResetAbort();
            }
            catch (Exception ex)
            {
                Log.Current.Warning(ex);
            }
        }

        /// <summary>
        /// A deleted collection is evicted from the cache at once, but its database records are
        /// cleaned up only in the next Execute.
        /// </summary>
        private void CollectionDeleted(CollectionId collectionId)
        {
            CollectionUpdated(collectionId);
            _deleted.Enqueue(collectionId);
        }

        /// <summary>
        /// Event handlers enqueue ids here and Execute drains them, which keeps the handlers cheap
        /// and safe to call from other threads.
        /// </summary>
        private readonly ConcurrentQueue<CollectionId> _deleted = new ConcurrentQueue<CollectionId>();
        private readonly ConcurrentQueue<CollectionId> _missingRecords = new ConcurrentQueue<CollectionId>();

        private void CollectionInserted(CollectionId id)
        {
            _missingRecords.Enqueue(id);
        }

        private void CollectionUpdated(CollectionId collectionId)
        {
            lock (CollectionCache)
            {
                CollectionCache.Remove(collectionId);
            }
        }

        /// <summary>
        /// New collections are handled before deletions, so a collection that is created and
        /// deleted between runs gets its records added and then cleaned up in the same pass.
        /// </summary>
        protected override void Execute()
        {
            // Work through new collection ids first
            {
                var newCollections = _missingRecords.DequeueAll().AsList();
                if (newCollections.Any())
                {
                    CollectionDataManager.Current.AddMissingCollectionIdRecords(newCollections);
                }
            }

            // Do deletions next so that need to do updates are not done
            {
                var deletedCollectionIds = _deleted.DequeueAll().AsList();
                if (deletedCollectionIds.Any())
                {
                    CollectionDataManager.Current.CleanupRecords(deletedCollectionIds);
                }
            }

            // The budget clock starts only after the queue work, so inserts and cleanups do not
            // consume the 15 seconds that FinishExecute allows.
            ExecuteStarted = DateTime.Now;
            // LastCollectionCacheRefresh starts at its default value, so the first Execute always
            // loads every collection into the cache.
            if (LastCollectionCacheRefresh.Elapsed().TotalMinutes > 15)
            {
                StoppingToken.TryThrowIfCancellationRequested();

                LastCollectionCacheRefresh = DateTime.Now;
                lock (CollectionCache)
                {
                    StoppingToken.TryThrowIfCancellationRequested();
                    CollectionCache.Clear();
                    // The cache is cleared and refilled inside a single lock, so GetCollection
                    // never sees it half built.
                    foreach (var collection in Collection.OpenAll())
                    {
                        CollectionCache[collection.Id] = collection;
                    }
                }
            }

            try
            {
                UpdatePendingRefresh();
                UpdateOutdatedCollections();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the service thread can stop, while any other failure
                // is only logged and the next run tries again.
                throw;
            }
            catch (Exception exception)
            {
                Log.Current.Warning(exception);
            }
        }

        /// <summary>
        /// This is a lazy cache lookup. On a miss the collection is opened and stored, and a null
        /// result from Open is stored as well.
        /// </summary>
        private Collection GetCollection(CollectionId collectionId)
        {
            Collection result;
            lock (CollectionCache)
            {
                result = CollectionCache.GetValue(collectionId);
                if (result == null)
                {
                    CollectionCache[collectionId] = result = CollectionServer.Current.Open(collectionId);
                }
            }
            return result;
        }

        private DateTime ExecuteStarted = default(DateTime);

        /// <summary>
        /// True when the thread is stopping or when more than 15 seconds have passed since the
        /// current Execute started. Each loop checks it between units of work.
        /// </summary>
        public bool FinishExecute => !IsRunning || ExecuteStarted.Elapsed().TotalSeconds > 15;

        private DateTime LastCollectionCacheRefresh = default(DateTime);

        /// <summary>
        /// Returns true if every computer needing an update was handled, also when nothing was
        /// pending. False when the collection could not be opened, the time budget ran out or an
        /// error was logged; callers stop their loop on false.
        /// </summary>
        private bool UpdateMembership([NotNull] CollectionId collectionId, ComputerId computerId)
        {
            try
            {
                StoppingToken.TryThrowIfCancellationRequested();
                // When no computer is given, an empty id array is passed rather than null.
                var needsUpdate = CollectionDataManager.Current.GetComputersNeedingMembershipUpdate(collectionId, computerId != null ? new[] { computerId } : new ComputerId[0]).AsList();
                if (needsUpdate.IsEmpty()) return true;

                StoppingToken.TryThrowIfCancellationRequested();
                var collection = GetCollection(collectionId);
                // A false result here makes the callers stop, which leaves the remaining pending
                // work for a later run.
                if (collection == null) return false;

                while (needsUpdate.IsNotEmpty())
                {
                    if (FinishExecute) return false;

                    StoppingToken.TryThrowIfCancellationRequested();
                    // Only do a few at a time for certain collections that could have large quantities of members
                    var computerIds = (collection is DynamicCollection || collection is LibraryCollection) ? needsUpdate.Take(100).ToList() : needsUpdate.ToList();
                    collection.UpdateMembership(computerIds);
                    // Removing the ids just processed shrinks the list each pass, so the loop ends
                    // once every computer has been handled.
                    needsUpdate = needsUpdate.Except(computerIds).ToList();
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                Log.Current.Warning(exception);
                return false;
            }
        }

        /// <summary>
        /// Takes collections one by one from the server's outdated list until none are left, an
        /// update fails or the time budget runs out.
        /// </summary>
        private void UpdateOutdatedCollections()
        {
            if (FinishExecute) return;
            do
            {
                if (FinishExecute) break;

                StoppingToken.TryThrowIfCancellationRequested();
                var collectionId = CollectionServer.Current.GetNextIdForMembershipUpdate();
                StoppingToken.TryThrowIfCancellationRequested();

                if (collectionId == null || !UpdateMembership(collectionId, null)) break;
            } while (true);
        }

        /// <summary>
        /// Each refresh row names a collection, a computer or both. The row is deleted only after
        /// it has been handled, so a failed collection update returns early and leaves the row to
        /// be retried.
        /// </summary>
        private void UpdatePendingRefresh()
        {
            if (FinishExecute) return;
            do
            {
                StoppingToken.TryThrowIfCancellationRequested();
                var refreshRow = CollectionDataManager.Current.GetCollectionComputersRefresh();
                if (refreshRow == null) break;

                var collectionId = refreshRow["CollectionId"].AsRowId<CollectionId>();
                var computerId = refreshRow["ComputerId"].AsRowId<ComputerId>();
                if (collectionId != null)
                {
                    StoppingToken.TryThrowIfCancellationRequested();
                    // When both ids are set, only that computer is updated in that collection.
                    if (!UpdateMembership(collectionId, computerId)) return;
                }
                else if (computerId != null)
                {
                    StoppingToken.TryThrowIfCancellationRequested();
                    // When only a computer is given, its directory-based memberships are refreshed
                    // first, and then every collection flagged for that computer is updated.
                    // Failures in this branch are logged inside UpdateMembership, and the row is
                    // still deleted.
                    ActiveDirectoryCollectionDataManager.Current.UpdateComputerMembers(computerId);
                    foreach (var cid in CollectionServer.Current.GetCollectionsNeedingMembershipUpdate(computerId).AsList())
                    {
                        StoppingToken.TryThrowIfCancellationRequested();
                        UpdateMembership(cid, computerId);
                    }
                }
                StoppingToken.TryThrowIfCancellationRequested();
                // The row's key is read from its first column.
                CollectionDataManager.Current.DeleteCollectionComputersRefresh(refreshRow.Reflect()[0].AsLong());
            } while (!FinishExecute);
        }

        #endregion
    }
}
