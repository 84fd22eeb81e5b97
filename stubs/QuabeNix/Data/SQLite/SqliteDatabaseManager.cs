// Replacement of the maker's QuabeNix framework: the SQLite database file of the product.
namespace QuabeNix.Data.SQLite
{
    public sealed class SqliteDatabaseManager : DatabaseManager
    {
        public SqliteDatabaseManager(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public override SqliteConnection Connect() => SqliteConnection.Open(FileName);

        public override void Cleanup()
        {
            using (var connection = Connect())
            {
                connection.Execute("vacuum");
                connection.Execute("pragma wal_checkpoint(TRUNCATE)");
            }
        }
    }
}
