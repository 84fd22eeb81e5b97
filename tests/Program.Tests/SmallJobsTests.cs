/*
 * Tests three periodic service threads, each run for a single cycle against the fixture database:
 * renaming console users by SID, weekly operating-system statistics, and refreshing stored file
 * details.
 */
using System;
using System.IO;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class SmallJobsTests
    {
        [Fact]
        public void UpdateServiceUserNamesGivesEachSidItsAccountName()
        {
            using (var fixture = new ServiceFixture())
            {
                // The test expects the first SID's name to become root and the second's to stay
                // unchanged.
                fixture.Execute("insert into ConsoleUsers (Sid, Name) values ('S-1-5-21-7-0', 'old'), ('S-1-5-21-7-987654', 'kept')");

                // RunCycle is expected to report true for this job.
                Assert.True(ServiceFixture.CreateThread<UpdateServiceUserNames>().RunCycle());

                Assert.Equal(new[] { "root", "kept" }, RemoteCommandTests.Values(fixture, "select Name from ConsoleUsers order by Sid"));
            }
        }

        [Fact]
        public void UpdateStatsSavesOneRowPerOperatingSystemOncePerWeek()
        {
            using (var fixture = new ServiceFixture())
            {
                // Two 64-bit rows and one 32-bit row of the same system group into two stats rows,
                // with counts 2 and 1.
                fixture.Execute(@"insert into Computers (Name, OSName, OSVersion, OSArchitecture) values
                    ('a', 'Windows 10', '10.0', 64), ('b', 'Windows 10', '10.0', 64), ('c', 'Windows 10', '10.0', 32)");
                var thread = ServiceFixture.CreateThread<UpdateStats>();

                thread.RunCycle();
                // The second cycle in the same week must add no rows, so only two rows remain.
                thread.RunCycle();

                Assert.Equal(new[] { "OSD Windows 10 10.0 64 2", "OSD Windows 10 10.0 32 1" },
                    RemoteCommandTests.Values(fixture, "select Category || ' ' || Name || ' ' || Version || ' ' || Architecture || ' ' || Count from Stats order by StatsId"));
            }
        }

        [Fact]
        public void FileDetailRefreshRereadsStaleRowsAndMarksGoneFilesMissing()
        {
            using (var fixture = new ServiceFixture())
            {
                var path = Path.Combine(fixture.Folder, "file.txt");
                File.WriteAllText(path, "abc");
                // The real file and '/gone' were refreshed two days ago and count as stale;
                // '/fresh' was refreshed now and is left alone.
                fixture.Execute("insert into FileDetails (FilePath, Refreshed) values (@0, @1), ('/gone', @1), ('/fresh', @2)", path, DateTime.Now.AddDays(-2), DateTime.Now);

                ServiceFixture.CreateThread<FileDetailRefresh>().RunCycle();

                var time = File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Ordered by path: '/fresh' is untouched (not missing, size 0), '/gone' is marked
                // missing, and the real file gets size 3 for "abc" and its last write time.
                Assert.Equal(new[] { "0 0 ", "1 0 ", $"0 3 {time}" },
                    RemoteCommandTests.Values(fixture, "select IsMissing || ' ' || coalesce(Size, 0) || ' ' || coalesce(LastWriteTime, '') from FileDetails order by FilePath"));
            }
        }
    }
}
