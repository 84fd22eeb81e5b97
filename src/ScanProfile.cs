/*
 * Reads scan profiles and the data attached to them. ScanProfileServer loads ScanProfiles rows;
 * each ScanProfile queries its collection ids on demand; ScannerServer lists a profile's scanners
 * by name. ScanAgeTrigger is a schedule trigger that selects computers due for a rescan with a
 * profile. GetFreeModeScanProfile chains GetDefaultId into Open, so it yields null when the chosen
 * id has no stored row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.ScheduleTriggers;
using QuabeNix.ZALVOTOInventory.Collections;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// What a scan runs and when: its scanners, timeout, schedule and collections.
    /// </summary>
    internal sealed class ScanProfile
    {
        internal ScanProfile(IDataRow row)
        {
            Id = row["ScanProfileId"].AsRowId<ScanProfileId>();
            Name = row["Name"].AsString();
            // A null cell gives a null timeout; otherwise the stored long is narrowed to int.
            ScanTimeoutMinutes = row["ScanTimeoutMinutes"] == null ? (int?)null : (int)row["ScanTimeoutMinutes"].AsLong();
            ScheduleTriggers = ScheduleTriggerCollection.Parse(row["ScheduleTriggers"].AsString());
        }

        public ScanProfileId Id { get; }

        public string Name { get; }

        public int? ScanTimeoutMinutes { get; }

        public ScheduleTriggerCollection ScheduleTriggers { get; }

        /// <summary>
        /// Runs a new query on each read and builds the list before the connection closes, so it
        /// reflects the current ScanProfileCollections rows.
        /// </summary>
        public IEnumerable<ScanProfileCollection> Collections
        {
            get
            {
                using (var connection = DatabaseManager.Current.Connect())
                {
                    return connection.QueryIds<CollectionId>("select CollectionId from ScanProfileCollections where ScanProfileId = @0", Id)
                        .Select(id => new ScanProfileCollection(id)).ToList();
                }
            }
        }

        /// <summary>
        /// Free mode always scans with the default profile.
        /// </summary>
        public static ScanProfile GetFreeModeScanProfile() => ScanProfileServer.Current.Open(ScanProfileServer.Current.GetDefaultId());
    }

    internal sealed class ScanProfileCollection
    {
        public ScanProfileCollection(CollectionId collectionId)
        {
            CollectionId = collectionId;
        }

        public CollectionId CollectionId { get; }
    }

    internal sealed class ScanProfileServer
    {
        public static ScanProfileServer Current { get; } = new ScanProfileServer();

        /// <summary>
        /// Null when the profile is not stored.
        /// </summary>
        public ScanProfile Open(ScanProfileId id) => OpenWhere("ScanProfileId = @0", id).FirstOrDefault();

        /// <summary>
        /// "1 = 1" lets OpenWhere run with no filter.
        /// </summary>
        public IEnumerable<ScanProfile> OpenAll() => OpenWhere("1 = 1");

        /// <summary>
        /// The profile marked default, else the first one.
        /// </summary>
        public ScanProfileId GetDefaultId()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Sorting IsDefault descending puts a marked profile first, and ties go to the
                // lowest id; with an empty table, FirstOrDefault gives the default of
                // ScanProfileId.
                return connection.QueryIds<ScanProfileId>("select ScanProfileId from ScanProfiles order by IsDefault desc, ScanProfileId limit 1").FirstOrDefault();
            }
        }

        private static List<ScanProfile> OpenWhere(string condition, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // condition is pasted into the SQL text and values travel in args; rows are
                // ordered by id.
                return connection.Query("select * from ScanProfiles where " + condition + " order by ScanProfileId", args).Select(row => new ScanProfile(row)).ToList();
            }
        }
    }

    [Serializable]
    internal sealed class ScanProfileNotFoundException : Exception
    {
        public ScanProfileNotFoundException(ScanProfileId id)
            : base("Scan profile " + id + " not found")
        {
        }
    }

    /// <summary>
    /// Fires for computers whose last finished scan with the profile is older than Age.
    /// </summary>
    internal sealed class ScanAgeTrigger : ScheduleTrigger
    {
        /// <summary>
        /// Zero when the trigger XML has no Age.
        /// </summary>
        public TimeSpan Age { get; set; }

        /// <summary>
        /// Computers that may be scanned, with no unfinished scan and no scan with the profile
        /// finished within Age before to.
        /// </summary>
        public IEnumerable<ComputerId> GetPendingComputerIds(ScanProfileId scanProfileId, DateTime from, DateTime to)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // The cutoff is to - Age. For example, with to at 12:00 and Age 24 hours, a
                // computer whose last scan with this profile finished at 11:00 the previous day is
                // pending, while one finished at 13:00 is not. A computer with an unfinished scan
                // under any profile is left out, as is any computer whose AllowScan is not 1. from
                // is not part of the query.
                return connection.QueryIds<ComputerId>(
                    @"select ComputerId from Computers c where AllowScan = 1
                        and not exists (select 1 from ComputerScans s where s.ComputerId = c.ComputerId and s.Finished is null)
                        and not exists (select 1 from ComputerScans s where s.ComputerId = c.ComputerId and s.ScanProfileId = @0 and s.Finished >= @1)
                        order by ComputerId",
                    scanProfileId, to - Age).ToList();
            }
        }

        internal override void Read(System.Xml.Linq.XElement element)
        {
            base.Read(element);
            // With Age at zero the cutoff equals to, so only scans finished at or after to hold a
            // computer back.
            Age = ReadTimeSpan(element, "Age") ?? TimeSpan.Zero;
        }
    }

    internal sealed class Scanner
    {
        public Scanner(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    internal sealed class ScannerServer
    {
        public static ScannerServer Current { get; } = new ScannerServer();

        public IEnumerable<Scanner> OpenAll(ScanProfileId scanProfileId)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                // Ordered by ScannerId so scanners keep their stored order.
                return connection.Query("select Name from Scanners where ScanProfileId = @0 order by ScannerId", scanProfileId)
                    .Select(row => new Scanner(row["Name"].AsString())).ToList();
            }
        }
    }
}
