using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.ZALVOTOInventory.Library;

namespace QuabeNix.ZALVOTOInventory.Collections
{
    [Serializable]
    public sealed class CollectionId : RowId
    {
        public CollectionId(long value)
            : base(value)
        {
        }
    }

    /// <summary>
    /// A named group of computers, as stored in the Collections table. The console sets a static
    /// collection's members, so updating one only marks them current.
    /// </summary>
    internal class Collection
    {
        internal Collection(IDataRow row)
        {
            Id = row["CollectionId"].AsRowId<CollectionId>();
            Name = row["Name"].AsString();
            Path = row["Path"].AsString();
        }

        public CollectionId Id { get; }

        public string Name { get; }

        public string Path { get; }

        public void UpdateMembership() => Update(new ComputerId[] { null });

        public void UpdateMembership(List<ComputerId> computerIds) => Update(computerIds);

        public IEnumerable<ComputerId> GetComputerIds() => CollectionDataManager.Current.GetComputerIds(Id);

        public static IEnumerable<Collection> OpenAll() => CollectionDataManager.Current.OpenAll();

        internal static Collection Create(IDataRow row)
        {
            switch (row["Type"].AsString())
            {
                case "Dynamic":
                    return new DynamicCollection(row);
                case "Library":
                    return new LibraryCollection(row);
                case "ActiveDirectory":
                    return new ActiveDirectoryCollection(row);
                default:
                    return new Collection(row);
            }
        }

        /// <summary>
        /// SQL over a row of Computers that tells whether it is a member, and the value it binds as @3.
        /// </summary>
        protected virtual (string Sql, object Value) GetMemberCondition(SqliteConnection connection) =>
            ("(select IsMember from CollectionComputers where CollectionId = @0 and ComputerId = Computers.ComputerId)", null);

        /// <summary>
        /// Writes IsMember and the time the update started for each computer; a null id is every
        /// computer.
        /// </summary>
        private void Update(IEnumerable<ComputerId> computerIds)
        {
            var timestamp = DateTime.UtcNow.ToFileTimeUtc();
            using (var connection = DatabaseManager.Current.Connect())
            using (var transaction = connection.BeginTransaction())
            {
                var condition = GetMemberCondition(connection);
                var sql = "insert or replace into CollectionComputers (CollectionId, ComputerId, IsMember, Timestamp) select @0, ComputerId, coalesce(" + condition.Sql +
                    ", 0), @1 from Computers where @2 is null or ComputerId = @2";
                foreach (var computerId in computerIds)
                {
                    connection.Execute(sql, Id, timestamp, computerId, condition.Value);
                }
                connection.Execute(CollectionDataManager.CountSql + " where CollectionId = @0", Id);
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// A collection whose members are the computers that match its filter.
    /// </summary>
    internal class DynamicCollection : Collection
    {
        private static readonly Dictionary<string, string> Comparisons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Equals", " = @3 collate nocase" },
            { "NotEquals", " <> @3 collate nocase" },
            { "Like", " like @3" }
        };

        internal DynamicCollection(IDataRow row)
            : base(row)
        {
            FilterColumn = row["FilterColumn"].AsString();
            FilterComparison = row["FilterComparison"].AsString();
            FilterValue = row["FilterValue"].AsString();
        }

        public string FilterColumn { get; }

        public string FilterComparison { get; }

        /// <summary>
        /// May hold $(Name) variables, expanded at every update.
        /// </summary>
        public string FilterValue { get; }

        protected override (string Sql, object Value) GetMemberCondition(SqliteConnection connection) =>
            (GetFilterSql(connection, FilterColumn, FilterComparison), QuabeNix.Variables.Variables.Current.Expand(FilterValue, false, null));

        /// <summary>
        /// The filter as SQL over the Computers table; a column the table lacks or an unknown
        /// comparison is refused.
        /// </summary>
        internal static string GetFilterSql(SqliteConnection connection, string column, string comparison)
        {
            var name = connection.Query("pragma table_info(Computers)").Select(row => row["name"].AsString())
                .FirstOrDefault(item => string.Equals(item, column, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("The Computers table has no column " + column);
            if (!Comparisons.TryGetValue(comparison ?? "", out var sql))
            {
                throw new ArgumentException("Unknown comparison " + comparison);
            }
            return "\"" + name + "\"" + sql;
        }
    }

    /// <summary>
    /// The computers that the directory sync found in the collection's container or below it.
    /// </summary>
    internal sealed class ActiveDirectoryCollection : Collection
    {
        internal ActiveDirectoryCollection(IDataRow row)
            : base(row)
        {
            Container = row["Container"].AsString();
        }

        public string Container { get; }

        protected override (string Sql, object Value) GetMemberCondition(SqliteConnection connection) =>
            ("(Container = @3 collate nocase or substr(Container, -length(@3) - 1) = (',' || @3) collate nocase)", Container);
    }

    internal sealed class CollectionServer
    {
        public static CollectionServer Current { get; } = new CollectionServer();

        public Publisher<CollectionId> Updated { get; } = new Publisher<CollectionId>();

        public Publisher<CollectionId> Deleted { get; } = new Publisher<CollectionId>();

        public Publisher<CollectionId> Inserted { get; } = new Publisher<CollectionId>();

        /// <summary>
        /// Null when the collection is not stored.
        /// </summary>
        public Collection Open(CollectionId id) => CollectionDataManager.Current.OpenWhere("where CollectionId = @0", id).FirstOrDefault();

        /// <summary>
        /// Null when no collection has a computer to update.
        /// </summary>
        public CollectionId GetNextIdForMembershipUpdate() =>
            CollectionDataManager.QueryIds<CollectionId>("select c.CollectionId " + CollectionDataManager.OutdatedPairs + " order by c.CollectionId limit 1").FirstOrDefault();

        public IEnumerable<CollectionId> GetCollectionsNeedingMembershipUpdate(ComputerId computerId) =>
            CollectionDataManager.QueryIds<CollectionId>("select distinct c.CollectionId " + CollectionDataManager.OutdatedPairs + " and p.ComputerId = @0 order by c.CollectionId", computerId);
    }

    internal sealed class CollectionDataManager
    {
        /// <summary>
        /// The (collection, computer) pairs whose update is older than a refresh row that names
        /// them: CollectionId 0 names every collection, ComputerId 0 every computer. A pair without
        /// a row was never updated.
        /// </summary>
        internal const string OutdatedPairs = "from Collections c join Computers p left join CollectionComputers cc on cc.CollectionId = c.CollectionId and cc.ComputerId = p.ComputerId " +
            "where exists (select * from CollectionComputersRefresh r where r.Timestamp > coalesce(cc.Timestamp, 0) and r.CollectionId in (0, c.CollectionId) and r.ComputerId in (0, p.ComputerId))";

        internal const string CountSql = "update Collections set ComputerCount = (select count(*) from CollectionComputers where CollectionId = Collections.CollectionId and IsMember)";

        public static CollectionDataManager Current { get; } = new CollectionDataManager();

        public IEnumerable<Collection> OpenAll() => OpenWhere("");

        public void UpdateComputerCounts()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute(CountSql);
            }
        }

        public void AddMissingCollectionIdRecords(IEnumerable<CollectionId> ids) =>
            ExecuteEach(ids, "insert or ignore into CollectionComputers (CollectionId, ComputerId, IsMember, Timestamp) select CollectionId, ComputerId, 0, 0 from Collections join Computers where CollectionId = @0");

        public void CleanupRecords(IEnumerable<CollectionId> ids) =>
            ExecuteEach(ids, "delete from CollectionComputers where CollectionId = @0", "delete from CollectionComputersRefresh where CollectionId = @0");

        /// <summary>
        /// No computer ids means every computer of the collection.
        /// </summary>
        public IEnumerable<ComputerId> GetComputersNeedingMembershipUpdate(CollectionId collectionId, ComputerId[] computerIds) =>
            (computerIds.Length == 0 ? new ComputerId[] { null } : computerIds).SelectMany(computerId =>
                QueryIds<ComputerId>("select p.ComputerId " + OutdatedPairs + " and c.CollectionId = @0 and (@1 is null or p.ComputerId = @1) order by p.ComputerId", collectionId, computerId)).ToList();

        /// <summary>
        /// The oldest refresh row, key first, or null. A row that names a collection whose pairs
        /// are all current (or that is gone) is dropped first, as there is nothing to update for it.
        /// </summary>
        public IDataRow GetCollectionComputersRefresh()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("delete from CollectionComputersRefresh where CollectionId <> 0 and not exists (select * from Collections c join Computers p " +
                    "left join CollectionComputers cc on cc.CollectionId = c.CollectionId and cc.ComputerId = p.ComputerId where c.CollectionId = CollectionComputersRefresh.CollectionId " +
                    "and CollectionComputersRefresh.ComputerId in (0, p.ComputerId) and CollectionComputersRefresh.Timestamp > coalesce(cc.Timestamp, 0))");
                return connection.Query("select CollectionComputersRefreshId, CollectionId, ComputerId from CollectionComputersRefresh order by CollectionComputersRefreshId limit 1").FirstOrDefault();
            }
        }

        public void DeleteCollectionComputersRefresh(long id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("delete from CollectionComputersRefresh where CollectionComputersRefreshId = @0", id);
            }
        }

        public IEnumerable<ComputerId> GetComputerIds(CollectionId collectionId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryIds<ComputerId>("select ComputerId from CollectionComputers where CollectionId = @0 and IsMember order by ComputerId", collectionId).ToList();
            }
        }

        /// <summary>
        /// Inserts the collection when the id is null, else updates it, then queues the refresh
        /// of its members. A filter that can't be evaluated is refused.
        /// </summary>
        internal CollectionId Save(CollectionId id, string type, string name, string path, string filterColumn = null, string filterComparison = null, string filterValue = null, string container = null)
        {
            var inserted = id == null;
            using (var connection = DatabaseManager.Current.Connect())
            {
                if (type == "Dynamic" || type == "Library")
                {
                    DynamicCollection.GetFilterSql(connection, filterColumn, filterComparison);
                }
                var args = new object[] { id, type, name, path, filterColumn, filterComparison, filterValue, container };
                if (inserted)
                {
                    id = new CollectionId(connection.Insert("insert into Collections (CollectionId, Type, Name, Path, FilterColumn, FilterComparison, FilterValue, Container) values (@0, @1, @2, @3, @4, @5, @6, @7)", args));
                }
                else
                {
                    connection.Execute("update Collections set Type = @1, Name = @2, Path = @3, FilterColumn = @4, FilterComparison = @5, FilterValue = @6, Container = @7 where CollectionId = @0", args);
                }
            }
            (inserted ? CollectionServer.Current.Inserted : CollectionServer.Current.Updated).Publish(id);

            // Queued after the publish has dropped the cached collection, so the refresh reads the
            // saved one.
            QueueRefresh(id);
            return id;
        }

        internal void Delete(CollectionId id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("delete from Collections where CollectionId = @0", id);
            }
            CollectionServer.Current.Deleted.Publish(id);
        }

        /// <summary>
        /// Asks for the update of every computer of the collection.
        /// </summary>
        internal void QueueRefresh(CollectionId id)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("insert into CollectionComputersRefresh (CollectionId, ComputerId, Timestamp) values (@0, 0, @1)", id, DateTime.UtcNow.ToFileTimeUtc());
            }
        }

        internal IEnumerable<Collection> OpenWhere(string condition, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.Query("select * from Collections " + condition + " order by CollectionId", args).Select(Collection.Create).ToList();
            }
        }

        internal static List<T> QueryIds<T>(string sql, params object[] args) where T : RowId
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryIds<T>(sql, args).ToList();
            }
        }

        private static void ExecuteEach(IEnumerable<CollectionId> ids, params string[] statements)
        {
            using (var connection = DatabaseManager.Current.Connect())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var id in ids)
                {
                    foreach (var sql in statements)
                    {
                        connection.Execute(sql, id);
                    }
                }
                transaction.Commit();
            }
        }
    }

    internal sealed class ActiveDirectoryCollectionDataManager
    {
        public static ActiveDirectoryCollectionDataManager Current { get; } = new ActiveDirectoryCollectionDataManager();

        /// <summary>
        /// Places the computer in the directory collections of its container.
        /// </summary>
        public void UpdateComputerMembers(ComputerId computerId)
        {
            foreach (var collection in CollectionDataManager.Current.OpenAll().OfType<ActiveDirectoryCollection>())
            {
                collection.UpdateMembership(new List<ComputerId> { computerId });
            }
        }
    }
}
