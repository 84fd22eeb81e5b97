// Replacement of the maker's QuabeNix framework: the stored credentials used to log on to
// computers.
using System;
using System.Linq;
using QuabeNix.Data;

namespace QuabeNix.Authentication
{
    [Serializable]
    public sealed class CredentialsId : RowId
    {
        public CredentialsId(long value)
            : base(value)
        {
        }
    }

    public sealed class Credentials
    {
        internal Credentials(IDataRow row)
        {
            Id = row["CredentialsId"].AsRowId<CredentialsId>();
            UserName = row["UserName"].AsString();
            Password = row["Password"].AsString();
            UsesLaps = row["UsesLaps"].AsLong() != 0;
        }

        public CredentialsId Id { get; }

        public string UserName { get; }

        public string Password { get; }

        public bool UsesLaps { get; }
    }

    public sealed class CredentialsDataManager
    {
        public static CredentialsDataManager Current { get; } = new CredentialsDataManager();

        /// <summary>
        /// Null for a null id or one that is not stored.
        /// </summary>
        public Credentials Open(CredentialsId id) => id == null ? null : OpenWhere("CredentialsId = @0", id);

        public Credentials OpenDefault() => OpenWhere("IsDefault = 1");

        private static Credentials OpenWhere(string condition, params object[] args)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                var row = connection.Query("select * from Credentials where " + condition + " order by CredentialsId limit 1", args).FirstOrDefault();
                return row == null ? null : new Credentials(row);
            }
        }
    }

    public sealed class CredentialsServer
    {
        public static CredentialsServer Current { get; } = new CredentialsServer();

        public Credentials Open(CredentialsId id) => CredentialsDataManager.Current.Open(id);

        public Credentials OpenDefault() => CredentialsDataManager.Current.OpenDefault();
    }
}
