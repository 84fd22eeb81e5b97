/*
 * Checks the Active Directory sync thread and the due-container query against a ServiceFixture
 * database. The first test writes a directory XML into the fixture folder and registers its
 * container. It then expects a sync cycle to return false in the starting license mode, and to
 * fill a collection in Professional mode. Once LastSync is cleared, a further cycle still leaves
 * each computer recorded once with its container. The second test checks which containers are due
 * by interval, and that CanDoSync turns false once none are.
 */
using System;
using System.IO;
using System.Linq;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Collections;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class DirectorySyncTests
    {
        [Fact]
        public void SyncAddsTheContainersComputersOnceWithTheirContainer()
        {
            using (var fixture = new ServiceFixture())
            {
                File.WriteAllText(Path.Combine(fixture.Folder, "ActiveDirectory.xml"),
                    "<Directory><Container Path='OU=Lab,DC=corp'><Computer Name='localhost'/><Computer Name='pc2'/></Container></Directory>");
                fixture.Execute("insert into ADContainers (Path) values ('OU=Lab,DC=corp')");
                // The collection is rooted at DC=corp, and the Lab container lies under it, so
                // both of Lab's computers are expected as members.
                var collection = CollectionDataManager.Current.Save(null, "ActiveDirectory", "Corp", "Corp", container: "DC=corp");
                var thread = ServiceFixture.CreateThread<ActiveDirectorySyncThread>();
                // Before the license switch below, a cycle returns false.
                Assert.False(thread.RunCycle());

                ProductLicense.Current.Mode = LicenseMode.Professional;
                Assert.True(CollectionTests.RunMembership(() => thread.RunCycle(), () => CollectionTests.Members(collection) == "localhost,pc2"));
                // Clearing LastSync makes the container due again, so the next cycle returns true.
                fixture.Execute("update ADContainers set LastSync = null");
                Assert.True(thread.RunCycle());

                using (var connection = fixture.Connect())
                {
                    // Two syncs have run, yet there is one row per computer, each tagged
                    // ActiveDirectory with its container path.
                    Assert.Equal(new[] { "localhost ActiveDirectory OU=Lab,DC=corp", "pc2 ActiveDirectory OU=Lab,DC=corp" },
                        connection.Query("select Name, AddedFrom, Container from Computers order by Name").Select(row => $"{row["Name"]} {row["AddedFrom"]} {row["Container"]}"));
                }
            }
        }

        [Fact]
        public void OnlyContainersWhoseIntervalHasPassedAreDue()
        {
            using (var fixture = new ServiceFixture())
            {
                // Both have a 60-minute interval. Recent synced 10 minutes ago and is not due,
                // while Old synced 2 hours ago and is.
                fixture.Execute("insert into ADContainers (Path, SyncIntervalMinutes, LastSync) values ('Recent', 60, @0), ('Old', 60, @1)", DateTime.Now.AddMinutes(-10), DateTime.Now.AddHours(-2));
                Assert.Equal("Old", ADSyncServer.Current.GetSyncingContainers().Single().Path);

                fixture.Execute("delete from ADContainers where Path = 'Old'");
                // With only Recent left, nothing is due.
                Assert.False(ADSyncServer.Current.CanDoSync);
            }
        }
    }
}
