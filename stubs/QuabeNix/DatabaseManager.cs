// Replacement of the maker's QuabeNix framework: the process-wide database of the product.
using QuabeNix.Data.SQLite;

namespace QuabeNix
{
    public abstract class DatabaseManager
    {
        /// <summary>
        /// Set when the server opens its database at start.
        /// </summary>
        public static DatabaseManager Current { get; internal set; }

        public abstract SqliteConnection Connect();

        /// <summary>
        /// Gives back the space of deleted rows.
        /// </summary>
        public abstract void Cleanup();
    }
}
