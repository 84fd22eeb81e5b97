/*
 * Keeps the stored library collections in step with an XML list. It parses every Collection
 * element, checks that each filter can be built as SQL, saves new or changed entries by name, then
 * deletes stored library collections the list no longer names. Parsing and validation finish
 * before anything is written, so a failure there leaves the database unchanged. A failure inside
 * the save or delete loops keeps the writes already made. In every case the result is recorded in
 * LibrarySettings.UpdateError, which lives in the settings table beside a console flag.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTOInventory.Collections;

namespace QuabeNix.ZALVOTOInventory.Library
{
    /// <summary>
    /// A dynamic collection that comes from the collection library.
    /// </summary>
    internal sealed class LibraryCollection : DynamicCollection
    {
        internal LibraryCollection(IDataRow row)
            : base(row)
        {
        }
    }

    internal sealed class LibraryServer
    {
        public static LibraryServer Current { get; } = new LibraryServer();

        /// <summary>
        /// Brings the library's collections into the database:
        /// &lt;CollectionLibrary&gt;&lt;Collection Name=".." Path=".." Column=".." Comparison=".." Value=".."/&gt;&lt;/CollectionLibrary&gt;.
        /// Collections are matched by name. A library that can't be read or holds a filter that
        /// can't be evaluated is recorded in UpdateError and changes nothing.
        /// </summary>
        public void Update(string source, string xml)
        {
            try
            {
                // ToList reads every element now, so a missing required attribute throws
                // FormatException before any connection is opened; Value is optional and stays
                // null when absent.
                var items = XElement.Parse(xml).Elements("Collection").Select(item => new
                {
                    Name = Required(item, "Name"),
                    Path = Required(item, "Path"),
                    Column = Required(item, "Column"),
                    Comparison = Required(item, "Comparison"),
                    Value = (string)item.Attribute("Value")
                }).ToList();
                using (var connection = DatabaseManager.Current.Connect())
                {
                    // The SQL text is discarded; the call is made only for any exception it
                    // raises, so one bad column or comparison aborts the whole update before
                    // anything is saved.
                    items.ForEach(item => DynamicCollection.GetFilterSql(connection, item.Column, item.Comparison));
                }

                var existing = CollectionDataManager.Current.OpenAll().OfType<LibraryCollection>().ToList();
                foreach (var item in items)
                {
                    var collection = existing.FirstOrDefault(stored => stored.Name == item.Name);
                    // Only new or differing entries are written, so an unchanged library causes no
                    // saves; collection?.Id passes a null Id when the name is not stored yet.
                    if (collection == null || collection.Path != item.Path || collection.FilterColumn != item.Column || collection.FilterComparison != item.Comparison || collection.FilterValue != item.Value)
                    {
                        CollectionDataManager.Current.Save(collection?.Id, "Library", item.Name, item.Path, item.Column, item.Comparison, item.Value);
                    }
                }
                // Removal compares names only and uses the list read before the saves.
                foreach (var collection in existing.Where(stored => items.All(item => item.Name != stored.Name)))
                {
                    CollectionDataManager.Current.Delete(collection.Id);
                }
                // Cleared only after every save and delete has run without throwing.
                LibrarySettings.Current.UpdateError = Error.Empty;
            }
            catch (Exception exception)
            {
                Log.Current.Warning($"The collection library update from {source} failed: {exception.Message}");
                LibrarySettings.Current.UpdateError = Error.Create(exception);
            }
        }

        /// <summary>
        /// Only an absent attribute is rejected; an empty attribute value passes.
        /// </summary>
        private static string Required(XElement item, string name) =>
            (string)item.Attribute(name) ?? throw new FormatException("A library collection has no " + name);
    }

    internal sealed class LibrarySettings
    {
        public static LibrarySettings Current { get; } = new LibrarySettings();

        public Error UpdateError
        {
            get => Error.Create(SettingsTable.Get("LibrarySettings.UpdateError", ""));
            set => SettingsTable.Set("LibrarySettings.UpdateError", value.EncodeAsString());
        }

        public bool ConsolePerformUpdate
        {
            get => SettingsTable.Get("LibrarySettings.ConsolePerformUpdate", false);
            set => SettingsTable.Set("LibrarySettings.ConsolePerformUpdate", value);
        }
    }
}
