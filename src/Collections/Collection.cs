using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Data;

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
    /// A named group of computers, as stored in the Collections table.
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

        public void UpdateMembership() => throw new NotImplementedException();

        public void UpdateMembership(List<ComputerId> computerIds) => throw new NotImplementedException();

        public IEnumerable<ComputerId> GetComputerIds() => CollectionDataManager.Current.GetComputerIds(Id);

        public static IEnumerable<Collection> OpenAll() => CollectionDataManager.Current.OpenAll();
    }

    /// <summary>
    /// A collection whose members are the computers that match its filter.
    /// </summary>
    internal class DynamicCollection : Collection
    {
        internal DynamicCollection(IDataRow row)
            : base(row)
        {
        }
    }

    internal sealed class CollectionServer
    {
        public static CollectionServer Current { get; } = new CollectionServer();

        public Publisher<CollectionId> Updated { get; } = new Publisher<CollectionId>();

        public Publisher<CollectionId> Deleted { get; } = new Publisher<CollectionId>();

        public Publisher<CollectionId> Inserted { get; } = new Publisher<CollectionId>();

        public Collection Open(CollectionId id) => throw new NotImplementedException();

        public CollectionId GetNextIdForMembershipUpdate() => throw new NotImplementedException();

        public IEnumerable<CollectionId> GetCollectionsNeedingMembershipUpdate(ComputerId computerId) => throw new NotImplementedException();
    }

    internal sealed class CollectionDataManager
    {
        public static CollectionDataManager Current { get; } = new CollectionDataManager();

        public IEnumerable<Collection> OpenAll() => throw new NotImplementedException();

        public void UpdateComputerCounts() => throw new NotImplementedException();

        public void AddMissingCollectionIdRecords(IEnumerable<CollectionId> ids) => throw new NotImplementedException();

        public void CleanupRecords(IEnumerable<CollectionId> ids) => throw new NotImplementedException();

        public IEnumerable<ComputerId> GetComputersNeedingMembershipUpdate(CollectionId collectionId, ComputerId[] computerIds) => throw new NotImplementedException();

        public IDataRow GetCollectionComputersRefresh() => throw new NotImplementedException();

        public void DeleteCollectionComputersRefresh(long id) => throw new NotImplementedException();

        public IEnumerable<ComputerId> GetComputerIds(CollectionId collectionId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                return connection.QueryIds<ComputerId>("select ComputerId from CollectionComputers where CollectionId = @0 and IsMember order by ComputerId", collectionId).ToList();
            }
        }
    }

    internal sealed class ActiveDirectoryCollectionDataManager
    {
        public static ActiveDirectoryCollectionDataManager Current { get; } = new ActiveDirectoryCollectionDataManager();

        public void UpdateComputerMembers(ComputerId computerId) => throw new NotImplementedException();
    }
}
