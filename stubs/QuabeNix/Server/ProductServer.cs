// Replacement of the maker's QuabeNix framework: the server that opens the database and runs the
// registered service threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Service;

namespace QuabeNix.Server
{
    public abstract class ProductServer
    {
        private readonly DatabaseSchema _schema;
        private readonly ManualResetEventSlim _stop = new ManualResetEventSlim(false);

        protected ProductServer(DatabaseSchema schema)
        {
            _schema = schema;
        }

        protected virtual void AbortUnfinishedWork()
        {
        }

        /// <summary>
        /// Creates the data folder and the database with its schema.
        /// </summary>
        protected virtual void InitializeDatabase()
        {
            var folder = AppInfo.Entry.ProductCommonAppDataFolder;
            Directory.CreateDirectory(folder);
            DatabaseManager.Current = new SqliteDatabaseManager(Path.Combine(folder, "Database.db"));
            using (var connection = DatabaseManager.Current.Connect())
            {
                _schema.Create(connection);
            }
        }

        protected virtual void InitializeProtocolServer()
        {
        }

        protected virtual void StartQAApplication()
        {
        }

        public Task StopAsync()
        {
            _stop.Set();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs until Ctrl+C, Enter or StopAsync, then stops every thread; gives the exit code.
        /// </summary>
        public int StartOnCommandLine()
        {
            InitializeDatabase();
            if (_stop.IsSet)
            {
                return 0;
            }
            AbortUnfinishedWork();
            InitializeProtocolServer();
            if (AppInfo.IsQAMode)
            {
                StartQAApplication();
            }

            var threads = StartThreads();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                _stop.Set();
            };
            new Thread(() =>
            {
                // A closed standard input (no console) does not stop the service.
                if (Console.In.ReadLine() != null)
                {
                    _stop.Set();
                }
            }) { IsBackground = true }.Start();
            Log.Current.Info("Service running; press Enter or Ctrl+C to stop");
            _stop.Wait();

            threads.AsEnumerable().Reverse().ToList().ForEach(thread => thread.Stop());
            Log.Current.Info("Service stopped");
            return 0;
        }

        /// <summary>
        /// One instance of every registered thread, in registration order.
        /// </summary>
        private List<ServiceThread> StartThreads()
        {
            var threads = new List<ServiceThread>();
            foreach (var type in ProgramInfo.Instance.Registered(typeof(ServiceThread)))
            {
                var thread = (ServiceThread)Activator.CreateInstance(type, true);
                threads.Add(thread);
            }
            threads.ForEach(thread => thread.Start());
            return threads;
        }
    }
}
