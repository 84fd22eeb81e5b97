/*
 * Tests the collection library update. RunUpdate writes the given Collection elements into
 * Subscriptions/CollectionLibrary.xml under the fixture folder and runs one
 * UpdateCollectionLibraryThread cycle. Library renders each LibraryCollection as Name:members,
 * joined by spaces, for comparison. The tests check that an update adds, changes and removes
 * collections to match the file. They also check that a file naming an unknown column sets
 * UpdateError while keeping the collections already there, and that a later valid update clears
 * the error.
 */
using System.IO;
using System.Linq;
using QuabeNix.ZALVOTOInventory.Collections;
using QuabeNix.ZALVOTOInventory.Library;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class LibraryTests
    {
        private static void RunUpdate(ServiceFixture fixture, string collections)
        {
            // The Subscriptions folder may not exist yet in a new fixture.
            Directory.CreateDirectory(Path.Combine(fixture.Folder, "Subscriptions"));
            File.WriteAllText(Path.Combine(fixture.Folder, "Subscriptions", "CollectionLibrary.xml"), "<CollectionLibrary>" + collections + "</CollectionLibrary>");
            ServiceFixture.CreateThread<UpdateCollectionLibraryThread>().RunCycle();
        }

        private static string Library() =>
            string.Join(" ", Collection.OpenAll().OfType<LibraryCollection>().Select(collection => collection.Name + ":" + CollectionTests.Members(collection.Id)));

        [Fact]
        public void UpdateAddsChangesAndRemovesLibraryCollections()
        {
            using (var fixture = new ServiceFixture())
            {
                CollectionTests.AddComputer("lab1");
                CollectionTests.AddComputer("pc2");
                // Lab matches lab1 through Like 'lab%', and PCs matches pc2 through 'pc%'.
                Assert.True(CollectionTests.RunMembership(() => RunUpdate(fixture,
                    "<Collection Name='Lab' Path='Library' Column='Name' Comparison='Like' Value='lab%'/><Collection Name='PCs' Path='Library' Column='Name' Comparison='Like' Value='pc%'/>"),
                    () => Library() == "Lab:lab1 PCs:pc2"));

                // The new file drops PCs and redefines Lab as Equals 'PC2'. Its expected member is
                // pc2, whose case differs from the value.
                Assert.True(CollectionTests.RunMembership(() => RunUpdate(fixture, "<Collection Name='Lab' Path='Library' Column='Name' Comparison='Equals' Value='PC2'/>"),
                    () => Library() == "Lab:pc2"));
            }
        }

        [Fact]
        public void MalformedLibrarySetsUpdateErrorAndKeepsTheCollections()
        {
            using (var fixture = new ServiceFixture())
            {
                RunUpdate(fixture, "<Collection Name='Lab' Path='Library' Column='Name' Comparison='Like' Value='lab%'/>");

                // 'Nope' is not a Computers column, so this file cannot be applied.
                RunUpdate(fixture, "<Collection Name='PCs' Path='Library' Column='Nope' Comparison='Like' Value='pc%'/>");

                Assert.True(LibrarySettings.Current.UpdateError.IsNotEmpty);
                Assert.True(LibrarySettings.Current.ConsolePerformUpdate);
                // Lab survives, and PCs from the rejected file is not added.
                Assert.Equal("Lab", Collection.OpenAll().Single().Name);

                // An empty but well-formed library clears the error.
                RunUpdate(fixture, "");
                Assert.False(LibrarySettings.Current.UpdateError.IsNotEmpty);
            }
        }
    }
}
