/*
 * Builds and reads the byte image of a SQLite file exchanged with a scanner. Create writes a new
 * database holding a Scanners table with one row per name and an empty Results table, then returns
 * the file's bytes. ReadResults writes received bytes to a temporary file and collects Results
 * into a dictionary. Both work on a temporary file that the finally block removes whether or not
 * the work succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace QuabeNix.ZALVOTOInventory.Scans
{
    /// <summary>
    /// The SQLite database a scan hands to the scanner: the scanners to run and a Results table
    /// (Name, Value) that the scanner fills.
    /// </summary>
    internal static class ScanDatabase
    {
        internal static byte[] Create(IEnumerable<string> scannerNames)
        {
            // GetTempFileName creates an empty file, which SQLite opens as a new database.
            var path = Path.GetTempFileName();
            try
            {
                // The connection is disposed before ReadAllBytes, so the file is closed and holds
                // every insert when it is read.
                using (var connection = Open(path))
                {
                    Execute(connection, "create table Scanners (Name text not null)");
                    Execute(connection, "create table Results (Name text not null, Value text)");
                    foreach (var name in scannerNames)
                    {
                        // Each name is bound as parameter @0, so it is stored literally; a
                        // repeated name gets its own row.
                        Execute(connection, "insert into Scanners (Name) values (@0)", name);
                    }
                }
                return File.ReadAllBytes(path);
            }
            finally
            {
                // Cleanup runs even when building or reading throws.
                FileSystem.TryDeleteFile(path);
            }
        }

        internal static Dictionary<string, string> ReadResults(byte[] database)
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, database);
                var results = new Dictionary<string, string>();
                using (var connection = Open(path))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "select Name, Value from Results";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A later row with the same Name replaces an earlier one, so the last
                            // row read wins; a null Value stays null.
                            results[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
                        }
                    }
                }
                return results;
            }
            finally
            {
                FileSystem.TryDeleteFile(path);
            }
        }

        private static SqliteConnection Open(string path)
        {
            // The path is inserted into the connection string as is.
            var connection = new SqliteConnection("Data Source=" + path + ";Version=3;");
            connection.Open();
            return connection;
        }

        private static void Execute(SqliteConnection connection, string sql, params object[] args)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (var index = 0; index < args.Length; index++)
                {
                    // Parameters are named @0, @1 and so on by position, matching the placeholders
                    // in sql.
                    command.Parameters.AddWithValue("@" + index, args[index]);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
