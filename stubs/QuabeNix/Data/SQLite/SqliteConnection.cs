// Replacement of the maker's QuabeNix framework: a connection to the SQLite database, shared by
// the nested uses on one thread, over Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeNix.Data.SQLite
{
    public interface ISqliteTransaction : IDisposable
    {
        void Commit();
    }

    /// <summary>
    /// Connect() on a thread that already has an open connection to the same file returns that
    /// one, so nested transactions on one thread share one; only the outermost commits. Values
    /// bind to the positional parameters @0, @1, ...
    /// </summary>
    public sealed class SqliteConnection : IDisposable
    {
        [ThreadStatic]
        private static SqliteConnection _threadConnection;

        private readonly Mono.Data.Sqlite.SqliteConnection _connection;
        private readonly string _fileName;
        private int _references = 1;
        private int _transactionDepth;

        private SqliteConnection(string fileName)
        {
            _fileName = fileName;
            // Mono's Open sets the journal mode named here (its default is Delete, which would
            // switch the database out of WAL on every open).
            _connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + fileName + ";Version=3;Default Timeout=60;Journal Mode=WAL");
            _connection.Open();
            Execute("pragma busy_timeout = 60000");
        }

        internal static SqliteConnection Open(string fileName)
        {
            var current = _threadConnection;
            if (current != null && current._fileName == fileName)
            {
                current._references++;
                return current;
            }

            var connection = new SqliteConnection(fileName);
            if (current == null)
            {
                _threadConnection = connection;
            }
            return connection;
        }

        public ISqliteTransaction BeginTransaction(bool commitWhenDisposed = false)
        {
            if (_transactionDepth++ == 0)
            {
                Execute("begin immediate");
            }
            return new Transaction(this, commitWhenDisposed, _transactionDepth == 1);
        }

        private void EndTransaction(bool commit, bool outermost)
        {
            _transactionDepth--;
            if (outermost)
            {
                Execute(commit ? "commit" : "rollback");
            }
        }

        public void Execute(string sql, params object[] args)
        {
            using (var command = CreateCommand(sql, args))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs an insert and gives back the new row's key.
        /// </summary>
        internal long Insert(string sql, params object[] args)
        {
            Execute(sql, args);
            return QueryValue("select last_insert_rowid()").AsLong();
        }

        public IEnumerable<IDataRow> Query(string sql, params object[] args) => QueryRows(sql, args);

        internal List<DataRow> QueryRows(string sql, params object[] args)
        {
            var rows = new List<DataRow>();
            using (var command = CreateCommand(sql, args))
            using (var reader = command.ExecuteReader())
            {
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    for (var index = 0; index < values.Length; index++)
                    {
                        var value = reader.GetValue(index);
                        values[index] = value is DBNull ? null : value;
                    }
                    rows.Add(new DataRow(names, values));
                }
            }
            return rows;
        }

        internal object QueryValue(string sql, params object[] args)
        {
            using (var command = CreateCommand(sql, args))
            {
                var value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public IEnumerable<T> QueryIds<T>(string sql, params object[] args) where T : RowId =>
            QueryRows(sql, args).Select(row => row[0].AsRowId<T>()).Where(id => id != null).ToList();

        public bool QueryBoolean(string sql, params object[] args) => QueryRows(sql, args).Count > 0;

        public int QueryInt(string sql, params object[] args) => (int)QueryValue(sql, args).AsLong();

        private Mono.Data.Sqlite.SqliteCommand CreateCommand(string sql, object[] args)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            for (var index = 0; index < args.Length; index++)
            {
                command.Parameters.AddWithValue("@" + index, ToDatabaseValue(args[index]));
            }
            return command;
        }

        internal static object ToDatabaseValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case RowId id:
                    return id.Value;
                case DateTime date:
                    return date.ToString(ObjectExtensions.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                case Enum item:
                    return item.ToString();
                case bool flag:
                    return flag ? 1 : 0;
                default:
                    return value;
            }
        }

        public void Dispose()
        {
            if (--_references > 0)
            {
                return;
            }
            if (_transactionDepth > 0)
            {
                _transactionDepth = 0;
                Execute("rollback");
            }
            if (_threadConnection == this)
            {
                _threadConnection = null;
            }
            _connection.Dispose();
        }

        private sealed class Transaction : ISqliteTransaction
        {
            private readonly SqliteConnection _owner;
            private readonly bool _commitWhenDisposed;
            private readonly bool _outermost;
            private bool _ended;

            internal Transaction(SqliteConnection owner, bool commitWhenDisposed, bool outermost)
            {
                _owner = owner;
                _commitWhenDisposed = commitWhenDisposed;
                _outermost = outermost;
            }

            public void Commit() => End(true);

            public void Dispose() => End(_commitWhenDisposed);

            private void End(bool commit)
            {
                if (_ended)
                {
                    return;
                }
                _ended = true;
                _owner.EndTransaction(commit, _outermost);
            }
        }
    }
}
