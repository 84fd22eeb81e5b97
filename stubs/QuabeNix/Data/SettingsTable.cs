// Replacement of the maker's QuabeNix framework: named settings kept in the Settings table and
// read on every access.
using System;
using System.Globalization;

namespace QuabeNix.Data
{
    public static class SettingsTable
    {
        /// <summary>
        /// The stored value, or the default when it is not set or there is no database yet.
        /// </summary>
        public static T Get<T>(string name, T defaultValue)
        {
            if (DatabaseManager.Current == null)
            {
                return defaultValue;
            }
            using (var connection = DatabaseManager.Current.Connect())
            {
                var text = connection.QueryValue("select Value from Settings where Name = @0", name).AsString();
                if (text == null)
                {
                    return defaultValue;
                }
                if (typeof(T) == typeof(bool))
                {
                    return (T)(object)(text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase));
                }
                if (typeof(T) == typeof(TimeSpan))
                {
                    return (T)(object)TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                }
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        public static void Set(string name, object value)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("insert or replace into Settings (Name, Value) values (@0, @1)", name,
                    Convert.ToString(SQLite.SqliteConnection.ToDatabaseValue(value), CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// A setting's name and default value.
    /// </summary>
    public sealed class SettingDefinition<T>
    {
        public SettingDefinition(string name, T defaultValue)
        {
            Name = name;
            Property = new SettingProperty<T>(defaultValue);
        }

        public string Name { get; }

        public SettingProperty<T> Property { get; }

        public T Value => SettingsTable.Get(Name, Property.DefaultValue);
    }

    public sealed class SettingProperty<T>
    {
        internal SettingProperty(T defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public T DefaultValue { get; }
    }
}
