/*
 * Tests how collection membership follows changes to computers, filters, variables and the refresh
 * table, mostly through the CollectionUpdateMembership thread. RunMembership creates that thread,
 * applies a change, starts the thread and polls until the expected state holds, then stops it;
 * AddComputer and Members build and read the state the tests compare. Other tests call
 * CollectionDataManager and CollectionServer directly to see which collection and computer pairs a
 * refresh row marks outdated, that filters on unknown columns are refused, and what the Server
 * timing helpers produce.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.ZALVOTOInventory.Collections;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class CollectionTests
    {
        internal static ComputerId AddComputer(string name)
        {
            var computer = new Computer(name, "", true);
            computer.Save();
            return computer.Id;
        }

        /// <summary>
        /// Member names in the order GetComputerIds gives them, joined with commas; the tests
        /// compare against a single name.
        /// </summary>
        internal static string Members(CollectionId id) =>
            string.Join(",", CollectionDataManager.Current.GetComputerIds(id).Select(computerId => ComputerServer.Current.Open(computerId).Name));

        /// <summary>
        /// Runs the membership thread, created before the change, until done holds.
        /// </summary>
        internal static bool RunMembership(Action change, Func<bool> done)
        {
            // Created before the change is made and started only after it.
            var thread = ServiceFixture.CreateThread<CollectionUpdateMembership>();
            change();
            thread.Start();
            try
            {
                // Polls every 100 ms at most 300 times, about 30 seconds, then checks done once
                // more for the result.
                for (var wait = 0; wait < 300 && !done(); wait++)
                {
                    Thread.Sleep(100);
                }
                return done();
            }
            finally
            {
                // Stopped in finally so a failing or throwing check does not leave the thread
                // running.
                thread.Stop();
            }
        }

        [Fact]
        public void MembersFollowComputersFilterChangesAndDeletes()
        {
            using (var fixture = new ServiceFixture())
            {
                CollectionId id = null;
                Assert.True(RunMembership(() =>
                {
                    AddComputer("lab1");
                    AddComputer("pc2");
                    // The filter keeps names like lab%, so of lab1 and pc2 only lab1 is a member.
                    id = CollectionDataManager.Current.Save(null, "Dynamic", "Lab", "Lab", "Name", "Like", "lab%");
                }, () => Members(id) == "lab1"));
                // Adding lab3 and renaming lab1 to x1 should swap the members to lab3.
                Assert.True(RunMembership(() =>
                {
                    AddComputer("lab3");
                    var computer = ComputerServer.Current.Open(ComputerServer.Current.GetIdForName("lab1"));
                    computer.Name = "x1";
                    computer.Save();
                }, () => Members(id) == "lab3"));
                // The test expects Name Equals PC2 to match pc2, so the comparison ignores case.
                Assert.True(RunMembership(() => CollectionDataManager.Current.Save(id, "Dynamic", "Lab", "Lab", "Name", "Equals", "PC2"), () => Members(id) == "pc2"));
                using (var connection = fixture.Connect())
                {
                    // The collection row's ComputerCount is expected to track its single member.
                    Assert.Equal(1, connection.QueryInt("select ComputerCount from Collections"));
                }
                // After the delete the thread is expected to remove every membership row.
                Assert.True(RunMembership(() => CollectionDataManager.Current.Delete(id), () =>
                {
                    using (var connection = fixture.Connect())
                    {
                        return connection.QueryInt("select count(*) from CollectionComputers") == 0;
                    }
                }));
            }
        }

        [Fact]
        public void ChangedVariableRefreshesTheCollectionsThatUseIt()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Variables (Name, Value) values ('Site', 'lab')");
                CollectionId id = null;
                Assert.True(RunMembership(() =>
                {
                    AddComputer("lab1");
                    AddComputer("pc2");
                    // $(Site) takes the Variables row's value, so with Site = lab the filter works
                    // as lab%.
                    id = CollectionDataManager.Current.Save(null, "Dynamic", "Site", "Site", "Name", "Like", "$(Site)%");
                }, () => Members(id) == "lab1"));
                var watcher = ServiceFixture.CreateThread<VariableChangeUpdateCollectionMembership>();
                // This first cycle runs before the value changes; the next, run as RunMembership's
                // change, sees lab become pc and the members turn to pc2.
                watcher.RunCycle();

                fixture.Execute("update Variables set Value = 'pc'");
                Assert.True(RunMembership(() => watcher.RunCycle(), () => Members(id) == "pc2"));
            }
        }

        [Fact]
        public void RefreshRowsNameACollectionAComputerOrBoth()
        {
            using (var fixture = new ServiceFixture())
            {
                var computers = new[] { AddComputer("pc1"), AddComputer("pc2") };
                // A and B get ids 1 and 2, as pc1 and pc2 do, which the pairs below rely on.
                var collections = new[] { "A", "B" }.Select(name => CollectionDataManager.Current.Save(null, "Static", name, name)).ToArray();
                Collection.OpenAll().ToList().ForEach(collection => collection.UpdateMembership());
                // With the rows left by the saves cleared, nothing is due for update.
                fixture.Execute("delete from CollectionComputersRefresh");
                Assert.Null(CollectionServer.Current.GetNextIdForMembershipUpdate());
                fixture.Execute("insert into CollectionComputersRefresh (CollectionId, ComputerId, Timestamp) values (1, 0, 1)");
                // A row stamped with timestamp 1 is expected to be ignored, unlike the rows below
                // stamped a second in the future.
                Assert.Null(CollectionDataManager.Current.GetCollectionComputersRefresh());

                // Replaces the refresh table with one row stamped one second ahead as a UTC file
                // time and lists, per collection, the computers it marks, as collection:computer.
                string Outdated(long collectionId, long computerId)
                {
                    fixture.Execute("delete from CollectionComputersRefresh");
                    fixture.Execute("insert into CollectionComputersRefresh (CollectionId, ComputerId, Timestamp) values (@0, @1, @2)", collectionId, computerId, DateTime.UtcNow.AddSeconds(1).ToFileTimeUtc());
                    return string.Join(" ", from collection in collections
                                            from computer in CollectionDataManager.Current.GetComputersNeedingMembershipUpdate(collection, new ComputerId[0])
                                            select collection + ":" + computer);
                }

                // Computer 0 stands for every computer of collection 1, giving 1:1 1:2; collection
                // 0 for computer 2 in every collection, giving 1:2 2:2; a full pair names only
                // itself.
                Assert.Equal("1:1 1:2", Outdated(1, 0));
                Assert.Equal("1:2 2:2", Outdated(0, 2));
                Assert.Equal("2:1", Outdated(2, 1));
                // The row left by the last call, collection 2 with computer 1, makes B the only
                // collection to update for pc1 and the next one in line.
                Assert.Equal(new[] { collections[1] }, CollectionServer.Current.GetCollectionsNeedingMembershipUpdate(computers[0]));
                Assert.Equal(collections[1], CollectionServer.Current.GetNextIdForMembershipUpdate());
            }
        }

        [Fact]
        public void AComputerLackingAMembershipRowGetsOneAtStart()
        {
            using (var fixture = new ServiceFixture())
            {
                AddComputer("pc1");
                CollectionDataManager.Current.Save(null, "Static", "A", "A");
                // With the refresh rows gone, the test expects the started thread to add pc1's
                // missing row in A.
                fixture.Execute("delete from CollectionComputersRefresh");

                Assert.True(RunMembership(() => { }, () =>
                {
                    using (var connection = fixture.Connect())
                    {
                        return connection.QueryBoolean("select 1 from CollectionComputers where CollectionId = 1 and ComputerId = 1");
                    }
                }));
            }
        }

        [Fact]
        public void FilterOnAMissingColumnIsRefused()
        {
            using (var fixture = new ServiceFixture())
            {
                // Save checks the filter column and refuses the unknown column Nope.
                Assert.Throws<ArgumentException>(() => CollectionDataManager.Current.Save(null, "Dynamic", "Bad", "Bad", "Nope", "Equals", "x"));
                // A row inserted directly bypasses that check; updating its membership is expected
                // to throw the same exception type.
                fixture.Execute("insert into Collections (CollectionId, Name, Path, Type, FilterColumn, FilterComparison) values (1, 'Bad', 'Bad', 'Dynamic', 'Nope', 'Equals')");
                Assert.Throws<ArgumentException>(() => CollectionServer.Current.Open(new CollectionId(1)).UpdateMembership());
            }
        }

        [Fact]
        public void TimingRunsUpdateEveryCollectionAndWriteTheMembers()
        {
            using (var fixture = new ServiceFixture())
            {
                AddComputer("lab1");
                AddComputer("pc2");
                var id = CollectionDataManager.Current.Save(null, "Dynamic", "Lab", "Lab", "Name", "Like", "lab%");

                new Server().RunCollectionFilterTests();
                Assert.Equal("lab1", Members(id));

                // The private TestCollectionMembership writes one report file into the fixture
                // folder; the expected lines are the collection's name and its member count, three
                // times.
                typeof(Server).GetMethod("TestCollectionMembership", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Server(), null);
                var report = Directory.GetFiles(fixture.Folder, "TestCollectionMembership.*.txt").Single();
                Assert.Equal(new[] { "Lab", "1", "Lab", "1", "Lab", "1" }, File.ReadAllLines(report));
            }
        }
    }
}
