/*
 * Checks three parts of scheduled scanning: the pass that starts scans for triggered computers,
 * how a trigger collection finds its next run time, and which computers the scan-age trigger
 * picks. Each database test opens a fresh ServiceFixture, seeds tables with SQL, runs the code
 * under test and compares the rows it reads back.
 */
using System;
using System.Linq;
using QuabeNix.License;
using QuabeNix.ScheduleTriggers;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class ScheduledScanTests
    {
        [Fact]
        public void ScheduledPassStartsScansForTheTriggeredComputers()
        {
            using (var fixture = new ServiceFixture())
            {
                // Computer 2 has AllowScan 0, so no scan is expected for it even though profile 3
                // fires.
                fixture.Execute("insert into Computers (ComputerId, Name, AllowScan) values (1, 'a', 1), (2, 'b', 0), (3, 'c', 1)");
                // A separate instance runs each cycle: the first under the Free mode the fixture
                // sets, the second after the switch to Professional.
                var freeThread = ServiceFixture.CreateThread<StartScheduledScans>();
                var thread = ServiceFixture.CreateThread<StartScheduledScans>();
                // Profile 3 fires on time; profile 2 on heartbeat and scan age, for collection 5 only.
                fixture.Execute(@"insert into ScanProfiles (ScanProfileId, ScheduleTriggers) values
                    (3, @0), (2, '<ScheduleTriggers><HeartbeatTrigger/><ScanAgeTrigger Age=""1.00:00:00""/></ScheduleTriggers>')",
                    $"<ScheduleTriggers><TimeTrigger Start=\"{DateTime.Now:o}\"/></ScheduleTriggers>");
                fixture.Execute("insert into ScanProfileCollections (ScanProfileId, CollectionId) values (2, 5)");
                fixture.Execute("insert into CollectionComputers (CollectionId, ComputerId, IsMember) values (5, 3, 1)");
                // Only computers 1 and 3 get a heartbeat; computer 3 is also the only member of
                // collection 5, so it is the only computer profile 2 can reach.
                ComputerDataManager.Current.SetHeartbeat(new ComputerId(1), true, DateTime.Now);
                ComputerDataManager.Current.SetHeartbeat(new ComputerId(3), true, DateTime.Now);

                freeThread.RunCycle();
                ProductLicense.Current.Mode = LicenseMode.Professional;
                thread.RunCycle();

                using (var connection = fixture.Connect())
                {
                    var scans = connection.Query("select * from ComputerScans order by ComputerScanId").Select(row => $"{row["ComputerId"]}:{row["ScanProfileId"]}:{row["Source"]}");
                    // Rows read as ComputerId:ScanProfileId:Source. Profile 2 reaches only
                    // computer 3 through collection 5, profile 3 reaches the allowed computers 1
                    // and 3, and both cycles together yield just these three rows, with no pair
                    // repeated.
                    Assert.Equal(new[] { "3:2:Scheduled", "1:3:Scheduled", "3:3:Scheduled" }, scans);
                }
            }
        }

        /// <summary>
        /// 23:00 falls before the start and gives 00:00; 02:00 gives itself, so an exact run time
        /// counts; 00:05 gives 01:00 because the disabled 00:10 trigger is skipped; after 04:01 the
        /// next hourly run, 05:00, lies past the 04:30 end, so the result is null.
        /// </summary>
        [Theory]
        [InlineData("2029-12-31 23:00", "2030-01-01 00:00")]
        [InlineData("2030-01-01 01:30", "2030-01-01 02:00")]
        [InlineData("2030-01-01 02:00", "2030-01-01 02:00")]
        [InlineData("2030-01-01 00:05", "2030-01-01 01:00")]
        [InlineData("2030-01-01 04:01", null)]
        public void GetNextRunTimeSkipsDisabledTriggersAndEndsAtTheEndDate(string after, string expected)
        {
            // Hourly until 04:30; the trigger at 00:10 is disabled.
            var triggers = ScheduleTriggerCollection.Parse(@"<ScheduleTriggers>
                <TimeTrigger Start=""2030-01-01T00:00:00"" Interval=""01:00:00"" End=""2030-01-01T04:30:00""/>
                <TimeTrigger Start=""2030-01-01T00:10:00"" IsEnabled=""false""/><HeartbeatTrigger/></ScheduleTriggers>");

            // The expected string becomes a nullable DateTime so the null case compares against
            // the method's result.
            Assert.Equal(expected == null ? (DateTime?)null : DateTime.Parse(expected), triggers.GetNextRunTime(DateTime.Parse(after)));
        }

        [Fact]
        public void ScanAgeTriggerPicksComputersWithoutARecentFinishedScanWithTheProfile()
        {
            using (var fixture = new ServiceFixture())
            {
                // 1: old scan with profile 1, recent with profile 2; 2: recent; 3: none; 4: old and
                // one unfinished; 5: may not be scanned.
                fixture.Execute("insert into Computers (ComputerId, Name, AllowScan) values (1, 'a', 1), (2, 'b', 1), (3, 'c', 1), (4, 'd', 1), (5, 'e', 0)");
                // @0 is two days old, past the one-day Age; @1 is an hour old and counts as
                // recent.
                fixture.Execute(@"insert into ComputerScans (ComputerId, ScanProfileId, Created, Finished) values
                    (1, 1, @0, @0), (1, 2, @1, @1), (2, 1, @1, @1), (4, 1, @0, @0), (4, 2, @1, null)", DateTime.Now.AddDays(-2), DateTime.Now.AddHours(-1));

                var ids = new ScanAgeTrigger { Age = TimeSpan.FromDays(1) }.GetPendingComputerIds(new ScanProfileId(1), DateTime.Now.AddSeconds(-5), DateTime.Now);

                // Computer 1 counts because its recent scan used profile 2, and computer 3 because
                // it has no scans. Computer 2 has a recent profile-1 scan, computer 4 is left out
                // despite an old profile-1 scan because it has an unfinished scan, and computer 5
                // may not be scanned.
                Assert.Equal(new[] { new ComputerId(1), new ComputerId(3) }, ids);
            }
        }
    }
}
