// Replacement of the maker's QuabeNix framework: one row read from the database.
using System;
using System.Collections.Generic;

namespace QuabeNix.Data
{
    public interface IDataRow
    {
        object this[string column] { get; }
    }

    /// <summary>
    /// Column values by name and by position; SQL nulls read as null.
    /// </summary>
    internal sealed class DataRow : IDataRow
    {
        private readonly string[] _names;
        private readonly object[] _values;

        internal DataRow(string[] names, object[] values)
        {
            _names = names;
            _values = values;
        }

        public object this[int index] => _values[index];

        public object this[string column]
        {
            get
            {
                var index = Array.FindIndex(_names, name => string.Equals(name, column, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    throw new KeyNotFoundException("Column not found: " + column);
                }
                return _values[index];
            }
        }
    }

    public sealed class InstanceChangedEventArgs<TInstance, TId>
    {
        public InstanceChangedEventArgs(TId id, TInstance instance, bool isUpdated)
        {
            Id = id;
            Instance = instance;
            IsUpdated = isUpdated;
        }

        public TId Id { get; }

        public TInstance Instance { get; }

        public bool IsUpdated { get; }
    }

    /// <summary>
    /// The statements that create a product's tables; run at every start.
    /// </summary>
    public abstract class DatabaseSchema
    {
        protected abstract IEnumerable<string> Statements { get; }

        internal void Create(SQLite.SqliteConnection connection)
        {
            foreach (var statement in Statements)
            {
                connection.Execute(statement);
            }
        }
    }
}
