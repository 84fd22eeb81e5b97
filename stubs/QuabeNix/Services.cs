// Replacement of the maker's QuabeNix framework: statistics, the collection library web service
// (stand-in: files in the data folder), console users (stand-in for Windows accounts: /etc/passwd),
// variables and file details.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuabeNix.Data;
using QuabeNix.Service;

namespace QuabeNix.Stats
{
    public sealed class StatsServer
    {
        public static StatsServer Current { get; } = new StatsServer();

        public void Save(string category, DateTime timestamp, string name, string version, int architecture, int count)
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Execute("insert into Stats (Category, Timestamp, Name, Version, Architecture, Count) values (@0, @1, @2, @3, @4, @5)",
                    category, timestamp, name, version, architecture, count);
            }
        }
    }
}

namespace QuabeNix.Subscription
{
    /// <summary>
    /// Stand-in for the maker's subscription web service: reads Subscriptions/&lt;name&gt;.xml in
    /// the data folder; a missing file throws.
    /// </summary>
    public sealed class SubscriptionServer
    {
        public static SubscriptionServer Current { get; } = new SubscriptionServer();

        public string GetXml(string name, string parameters) =>
            File.ReadAllText(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "Subscriptions", name + ".xml"));
    }
}

namespace QuabeNix.Protocol
{
    public static class ConsoleUser
    {
        /// <summary>
        /// Gives every console user the current name of its SID. Stand-in for Windows accounts:
        /// the SID's last number is looked up as a uid in /etc/passwd; a SID that resolves to
        /// nothing keeps its name.
        /// </summary>
        public static void UpdateUserNames()
        {
            var accounts = File.Exists("/etc/passwd")
                ? File.ReadAllLines("/etc/passwd").Select(line => line.Split(':')).Where(fields => fields.Length > 2).ToList()
                : new System.Collections.Generic.List<string[]>();
            using (var connection = DatabaseManager.Current.Connect())
            {
                foreach (var row in connection.Query("select Sid, Name from ConsoleUsers").ToList())
                {
                    var sid = row["Sid"].AsString();
                    var uid = sid.Substring(sid.LastIndexOf('-') + 1);
                    var account = accounts.FirstOrDefault(fields => fields[2] == uid);
                    if (account != null && account[0] != row["Name"].AsString())
                    {
                        connection.Execute("update ConsoleUsers set Name = @1 where Sid = @0", sid, account[0]);
                    }
                }
            }
        }
    }
}

namespace QuabeNix.Variables
{
    public sealed class Variables
    {
        public static Variables Current { get; } = new Variables();

        /// <summary>
        /// Replaces each $(Name) with the value of that variable; unknown names stay as written.
        /// </summary>
        public string Expand(string text, bool flag, object context)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            using (var connection = DatabaseManager.Current.Connect())
            {
                return Regex.Replace(text, @"\$\((\w+)\)", match =>
                    connection.QueryValue("select Value from Variables where Name = @0", match.Groups[1].Value).AsString() ?? match.Value);
            }
        }
    }
}

namespace QuabeNix.FileDetail
{
    /// <summary>
    /// Keeps the inventory's file details current: rows refreshed longer ago than a day are read
    /// again from disk; a file that is gone is marked missing.
    /// </summary>
    public abstract class FileDetailRefreshThreadBase : ServiceThread
    {
        private bool _initialized;

        protected FileDetailRefreshThreadBase()
            : base(TimeSpan.FromMinutes(5))
        {
        }

        protected abstract void PostInitialize();

        protected override void Execute()
        {
            if (!_initialized)
            {
                PostInitialize();
                _initialized = true;
            }

            using (var connection = DatabaseManager.Current.Connect())
            {
                var stale = connection.Query("select FilePath from FileDetails where Refreshed is null or Refreshed < @0", DateTime.Now.AddDays(-1))
                    .Select(row => row["FilePath"].AsString()).ToList();
                foreach (var path in stale)
                {
                    var file = new FileInfo(path);
                    if (file.Exists)
                    {
                        connection.Execute("update FileDetails set Size = @1, LastWriteTime = @2, IsMissing = 0, Refreshed = @3 where FilePath = @0",
                            path, file.Length, file.LastWriteTime, DateTime.Now);
                    }
                    else
                    {
                        connection.Execute("update FileDetails set IsMissing = 1, Refreshed = @1 where FilePath = @0", path, DateTime.Now);
                    }
                }
            }
        }
    }
}
