using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Diagnostics;
using QuabeNix.Service;
using QuabeNix;

namespace QuabeNix.ZALVOTOInventory
{
	internal class DatabaseMaintenance : ServiceThread
	{
		/// <summary>
		/// Runs one plugin task once its interval has passed; the first run comes one interval
		/// after creation, not at startup.
		/// </summary>
		private sealed class MaintenanceTask
		{
			public MaintenanceTask(Plugin<DatabaseMaintenanceTaskAttribute, IDatabaseMaintenanceTask> plugin)
			{
				Task = plugin.Instance;
				Interval = plugin.Attribute.Interval;
				LastRun = DateTime.Now;
			}

			private TimeSpan Interval { get; set; }
			private DateTime LastRun { get; set; }
			private IDatabaseMaintenanceTask Task { get; set; }

			public void ProcessTask()
			{
				// Check if it has been more than [Interval] since the last time this method ran
				if (LastRun.Elapsed() > Interval)
				{
					// If it has, run the logic in IDatabaseMaintenanceTask
					Task.Process();

					// Then re-set the LastRun timer back to now
					LastRun = DateTime.Now;
				}
			}
		};

		/// <summary>
		/// Plugins are loaded once per process and shared by all instances.
		/// </summary>
		private static readonly List<MaintenanceTask> _tasks;
		static DatabaseMaintenance()
		{
			_tasks = new List<MaintenanceTask>();
			var plugins = Plugin<DatabaseMaintenanceTaskAttribute, IDatabaseMaintenanceTask>.GetAll();
			_tasks.AddRange(plugins.Select(item => new MaintenanceTask(item)));
		}

		public DatabaseMaintenance()
			: base(TimeSpan.FromSeconds(5),null)
		{
		}

		protected override void Execute()
		{
			// Run through each method with the [DatabaseMaintenanceTask] attribute
			foreach (var task in _tasks)
			{
				// Each task is guarded on its own so one failure does not stop the rest; a failed
				// task keeps its old LastRun and tries again on the next tick.
				try
				{
					task.ProcessTask();
				}
				catch (Exception e)
				{
					Log.Current.Warning(e);
				}
			}
		}
	}
}
