using System;
using QuabeNix.Data;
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

        public void Update(string source, string xml) => throw new NotImplementedException();
    }

    internal sealed class LibrarySettings
    {
        public static LibrarySettings Current { get; } = new LibrarySettings();

        public Error UpdateError => Error.Create(SettingsTable.Get("LibrarySettings.UpdateError", ""));

        public bool ConsolePerformUpdate
        {
            get => SettingsTable.Get("LibrarySettings.ConsolePerformUpdate", false);
            set => SettingsTable.Set("LibrarySettings.ConsolePerformUpdate", value);
        }
    }
}
