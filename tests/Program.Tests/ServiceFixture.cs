using System;
using System.IO;
using System.Reflection;
using QuabeNix.Data.SQLite;
using QuabeNix.License;
using QuabeNix.Server;
using QuabeNix.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeNix.ZALVOTOInventory.Tests
{
    /// <summary>
    /// A temporary data folder with the product's database, created as the server creates it.
    /// </summary>
    internal sealed class ServiceFixture : IDisposable
    {
        private static bool _registered;

        public ServiceFixture()
        {
            // As Main does: the static constructor registers the threads, the entry assembly its
            // services.
            if (!_registered)
            {
                ApplicationRegistrar.RegisterEntryAssembly<WelnoRexAssembly>();
                _registered = true;
            }
            Folder = Path.Combine(Path.GetTempPath(), "inventory-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            AppInfo.Entry.ProductCommonAppDataFolder = Folder;
            ProductLicense.Current.Mode = LicenseMode.Free;
            typeof(ProductServer).GetMethod("InitializeDatabase", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Server(), null);
        }

        public string Folder { get; }

        public SqliteConnection Connect() => DatabaseManager.Current.Connect();

        public void Execute(string sql, params object[] args)
        {
            using (var connection = Connect())
            {
                connection.Execute(sql, args);
            }
        }

        /// <summary>
        /// A thread created the way the server creates it.
        /// </summary>
        public static T CreateThread<T>() where T : ServiceThread => (T)Activator.CreateInstance(typeof(T), true);

        public void Dispose()
        {
            ProductLicense.Current.Mode = LicenseMode.Free;
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
