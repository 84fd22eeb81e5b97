/*
 * Polls cached auto report definitions every quarter second in enterprise mode. Each definition
 * that is due, or flagged to run now, is handed to an auto report service hosted in a separate
 * AppDomain loaded from the console executable. Insert, update and delete events refresh single
 * cache entries, under the same lock that reads use. The service is created lazily under its own
 * lock. After a remoting failure it is torn down and recreated once, and it is shut down and
 * unloaded when the thread stops or the stopping token fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Security.Policy;
using QuabeNix;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Reports;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
	internal class AutoReportRun : ServiceThread
	{
		AppDomain _autoReportServiceDomain;
		readonly object AutoReportServiceLock = new object();
		IAutoReportServiceBase _autoReportService;
		/// <summary>
		/// Set after a remoting failure tears the service down. A second remoting failure in a row
		/// is rethrown instead of retried, and a successful enqueue clears the flag.
		/// </summary>
		bool _alreadyTried;

		readonly OnDemand<Dictionary<AutoReportDefinitionId, AutoReportDefinition>> AutoReportDefinitions = new OnDemand<Dictionary<AutoReportDefinitionId, AutoReportDefinition>>(() => AutoReportDefinitionServer.Current.OpenAll().ToDictionary(item => item.Id));
		/// <summary>
		/// Base time for schedules of definitions that have no last run date; reset after each full
		/// pass.
		/// </summary>
		DateTime _lastScheduleRun = DateTime.Now;

		IAutoReportServiceBase AutoReportService
		{
			get
			{
				if (ProductLicense.Current.IsFreeMode)
				{
					return null;
				}

				lock (AutoReportServiceLock)
				{
					if (_autoReportService == null)
					{
						// Yields QuabeNix.ZALVOTOInventory.Reports.AutoReportService; the last
						// segment comes from this property's own name.
						var typeName = $"{nameof(QuabeNix)}.{nameof(ZALVOTOInventory)}.{nameof(Reports)}.{nameof(AutoReportService)}";
						var assemblyFile = Program.Info.ConsoleExecutable;
						if (!File.Exists(assemblyFile)) throw new InvalidOperationException($"Cannot load {typeName}, console executable missing");

						var appSetup = new AppDomainSetup
						{
							ApplicationBase = Path.GetDirectoryName(assemblyFile),
							ConfigurationFile = assemblyFile + ".config",
							ApplicationName = AppDomain.CurrentDomain.SetupInformation.ApplicationName,
							LoaderOptimization = LoaderOptimization.MultiDomainHost
						};

						StoppingToken.TryThrowIfCancellationRequested();
						_autoReportServiceDomain = AppDomain.CreateDomain("Auto Report Service", null, appSetup).NotNull();

						try
						{
							StoppingToken.TryThrowIfCancellationRequested();
							// On failure the new domain is unloaded before rethrowing and the
							// field stays null, so the next access builds a fresh domain.
							_autoReportService = (IAutoReportServiceBase) _autoReportServiceDomain.CreateInstanceFromAndUnwrap(assemblyFile, typeName);
						}
						catch (Exception)
						{
							_autoReportServiceDomain.SafeUnload();
							throw;
						}
					}

					return _autoReportService;
				}
			}
		}

		AutoReportRun()
			: base(TimeSpan.FromSeconds(0.25))
		{
			AutoReportDefinitionServer.Current.Deleted.Published += AutoReportDefinitionChanged;
			AutoReportDefinitionServer.Current.Inserted.Published += AutoReportDefinitionChanged;
			AutoReportDefinitionServer.Current.Updated.Published += AutoReportDefinitionChanged;
		}

		/// <summary>
		/// The entry is removed and then reloaded, so a definition that Open no longer finds stays
		/// out of the cache.
		/// </summary>
		private void AutoReportDefinitionChanged(AutoReportDefinitionId id)
		{
			lock (AutoReportDefinitions)
			{
				AutoReportDefinitions.Value.Remove(id);
				var def = AutoReportDefinitionServer.Current.Open(id);
				if (def != null)
				{
					AutoReportDefinitions.Value[id] = def;
				}
			}
		}

		protected override void Execute()
		{
			if (!ProductLicense.Current.IsEnterpriseMode)
			{
				return;
			}

			var now = DateTime.Now;

			// Register a hook for when the service is terminating. This will
			// signal to the auto report service to cancel whatever it's doing.
			using (StoppingToken.Register(ShutdownAutoReportService))
			{
				foreach (var def in GetDefinitions())
				{
					try
					{
						StoppingToken.TryThrowIfCancellationRequested();

						// A definition is due when its next run time is at or before now, or when
						// RunNow is set. For example, with a last run of 08:00, an hourly trigger
						// gives 09:00, which is due on a pass at 09:00:10.
						var nextRunTime = def.ScheduleTriggers.GetNextRunTime(def.LastRunDate ?? _lastScheduleRun);
						if (!(nextRunTime != null && nextRunTime.Value <= now) && !def.RunNow)
							continue;

						StoppingToken.TryThrowIfCancellationRequested();

						// RunNow and the last run date are cleared and saved before enqueuing. If
						// the enqueue throws, the old date comes back with RunNow set, so the next
						// pass retries the definition.
						var prevLastRunDate = def.LastRunDate;
						def.LastRunDate = null;
						def.RunNow = false;
						def.Save();

						try
						{
							StoppingToken.TryThrowIfCancellationRequested();
							AutoReportService.Enqueue(def.Id);

							_alreadyTried = false;
						}
						catch
						{
							def.LastRunDate = prevLastRunDate;
							def.RunNow = true;
							def.Save();

							throw;
						}
					}
					catch (RemotingException)
					{
						// Only the first remoting failure is absorbed: it shuts down and unloads
						// the remote service so the getter rebuilds it on the next enqueue.
						if (_alreadyTried)
						{
							throw;
						}

						try
						{
							_autoReportService?.Shutdown();
						}
						catch (Exception)
						{
						}

						_autoReportService = null;
						_autoReportServiceDomain.SafeUnload();
						_alreadyTried = true;
					}
					catch (Exception e)
					{
						Log.Current.Warning(e);
					}
				}
			}

			_lastScheduleRun = DateTime.Now;
		}

		IEnumerable<AutoReportDefinition> GetDefinitions()
		{
			lock (AutoReportDefinitions)
			{
				// Copies the values under the lock, so the loop in Execute is unaffected by change
				// events that edit the dictionary.
				return AutoReportDefinitions.Value.Values.ToList();
			}
		}

		protected override void Stopping()
		{
			// Shuts down the remote service, then unloads its domain; failures are logged so
			// stopping continues.
			lock (AutoReportServiceLock)
			{
				if (_autoReportService != null)
				{
					try
					{
						ShutdownAutoReportService();
						_autoReportServiceDomain.SafeUnload();
					}
					catch (Exception e)
					{
						Log.Current.Error(e);
					}
				}
			}
		}

		/// <summary>
		/// Called both by Stopping and by the stopping token registration. Remoting and
		/// unloaded-domain errors are expected once the domain is gone, so only other errors are
		/// logged.
		/// </summary>
		void ShutdownAutoReportService()
		{
			try
			{
				lock (AutoReportServiceLock)
				{
					_autoReportService?.Shutdown();
					_autoReportService = null;
				}
			}
			catch (RemotingException)
			{
				// ignore
			}
			catch (AppDomainUnloadedException)
			{
				// ignore
			}
			catch (Exception e)
			{
				Log.Current.Error(e);
			}
		}
	}
}
