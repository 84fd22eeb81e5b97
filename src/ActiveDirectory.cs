/*
 * Syncs directory containers into the inventory. ADSyncServer picks from the ADContainers table
 * the containers whose sync is due. ADSync.Sync walks each due container's computer names, creates
 * the computers the inventory lacks, writes the container path to each computer and queues its
 * collection refresh, then stamps the container's LastSync. The IsRunning setting is set while a
 * sync runs and is cleared even when the sync fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTOInventory
{
    internal sealed class ActiveDirectorySettings
    {
        public static ActiveDirectorySettings Current { get; } = new ActiveDirectorySettings();

        /// <summary>
        /// Reads the stored setting, which is false until it is stored otherwise.
        /// </summary>
        public bool IsSyncReady => SettingsTable.Get("ActiveDirectorySettings.IsSyncReady", false);

        /// <summary>
        /// Private, so ADSync reaches it by name through InvokeMethod; renaming it breaks that call
        /// at run time rather than at compile time.
        /// </summary>
        private void SetIsRunning(bool isRunning) => SettingsTable.Set("ActiveDirectorySettings.IsRunning", isRunning);
    }

    /// <summary>
    /// A directory container whose computers are synced into the inventory, as stored in the
    /// ADContainers table.
    /// </summary>
    internal sealed class ADContainer
    {
        internal ADContainer(IDataRow row)
        {
            Id = row["ADContainerId"].AsLong();
            Path = row["Path"].AsString();
        }

        public long Id { get; }

        public string Path { get; }
    }

    internal sealed class ADSyncServer
    {
        public static ADSyncServer Current { get; } = new ADSyncServer();

        /// <summary>
        /// Runs the whole container query each time it is read.
        /// </summary>
        public bool CanDoSync => GetSyncingContainers().Any();

        /// <summary>
        /// The containers never synced or synced longer ago than their interval.
        /// </summary>
        public IEnumerable<ADContainer> GetSyncingContainers()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // A null LastSync makes the comparison null, so a container that was never synced
                // is due. With LastSync at 10:00 and a 60-minute interval, the container is
                // skipped until 11:00 and is due from then on. ToList runs the query before the
                // connection is disposed.
                return connection.Query("select * from ADContainers order by ADContainerId")
                    .Where(row => !(row["LastSync"].Reflect().AsDateTime()?.AddMinutes(row["SyncIntervalMinutes"].AsLong()) > DateTime.Now))
                    .Select(row => new ADContainer(row)).ToList();
            }
        }
    }

    internal static class ADSync
    {
        /// <summary>
        /// Adds the containers' computers that the inventory lacks, records each computer's
        /// container and queues its collection refresh, then stores the container's sync time.
        /// </summary>
        public static void Sync(IEnumerable<ADContainer> containers)
        {
            var settings = ActiveDirectorySettings.Current.Reflect();
            settings.InvokeMethod("SetIsRunning", true);
            try
            {
                foreach (var container in containers)
                {
                    foreach (var name in DirectoryServer.GetComputerNames(container.Path))
                    {
                        var computerId = ComputerServer.Current.GetIdForName(name);
                        // A name with no computer becomes a computer added from the directory, and
                        // Save inserts it and sets its Id.
                        if (computerId == null)
                        {
                            var computer = new Computer(name, "", true) { AddedFrom = ComputerAddedFrom.ActiveDirectory };
                            computer.Save();
                            computerId = computer.Id;
                        }
                        using (var connection = DatabaseManager.Current.Connect())
                        {
                            // Directory collections match on the path written here. Each computer
                            // uses its own connection, so a failure partway through keeps the
                            // computers already written.
                            connection.Execute("update Computers set Container = @1 where ComputerId = @0", computerId, container.Path);
                            ComputerDataManager.QueueCollectionRefresh(connection, computerId);
                        }
                    }
                    using (var connection = DatabaseManager.Current.Connect())
                    {
                        // Stamped only after all of the container's names are handled. A failure
                        // leaves this container due for the next sync, while containers finished
                        // earlier keep their stamp.
                        connection.Execute("update ADContainers set LastSync = @1 where ADContainerId = @0", container.Id, DateTime.Now);
                    }
                }
            }
            finally
            {
                settings.InvokeMethod("SetIsRunning", false);
            }
        }
    }
}
