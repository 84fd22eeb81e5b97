/*
 * Sends computer ids to the deploy database for refresh, in batches. Ids come from newly inserted
 * computers, from refresh requests listing names or host names one per line, and from full
 * refreshes that queue every known computer. All of them go into one static list guarded by a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuabeNix.Integration;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Integration;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
	internal class ZALVOTODeploymentIntegrationThread : ServiceThread
	{
		private static readonly List<ComputerId> PendingComputers = new List<ComputerId>();

		public ZALVOTODeploymentIntegrationThread()
			: base(TimeSpan.FromSeconds(5),null)
		{
			ZALVOTODeploySettings.Current.Init();
			ProductLicense.Current.PropertyChanged.Published += LicenseChanged;
			ComputerServer.Current.Inserted.Published += ComputerInserted;

			RefreshAll();

			ZALVOTODeployServer.Current.BeginDeploymentRefresh.Published += RefreshAll;
			ZALVOTODeployServer.Current.EnqueueDeploymentRefresh.Published += (string computers) =>
			{
				// Names that match neither a computer name nor a host name are dropped.
				computers.SplitLines().ForEach(item => Enqueue(item));
			};
		}

		protected override bool CanExecute()
		{
			// While either side is not in enterprise mode, Execute does not run, and ids keep
			// building up in the list.
			return ProductLicense.Current.IsEnterpriseMode && ZALVOTODeployInstallation.Current.IsEnterpriseMode;
		}

		private void ComputerInserted(Computer computer)
		{
			Enqueue(computer.Id);
		}

		private bool Enqueue(string computer)
		{
			var computerId = ComputerServer.Current.GetIdForName(computer) ?? ComputerServer.Current.GetIdForHostName(computer);
			if (computerId != null)
			{
				Enqueue(computerId);
				return true;
			}
			return false;
		}

		private void Enqueue(ComputerId id)
		{
			lock (PendingComputers)
			{
				PendingComputers.Add(id);
			}
		}

		protected override void Execute()
		{
			var computerIds = GetQueued();
			if (computerIds.IsEmpty())
			{
				return;
			}

			ZALVOTODeployDatabase.Current.RefreshComputers(computerIds);
		}

		private List<ComputerId> GetQueued()
		{
			lock (PendingComputers)
			{
				// Deduplicates and clears under the same lock, so ids added during the call go
				// into the next batch.
				var result = PendingComputers.Distinct().ToList();
				PendingComputers.Clear();
				return result;
			}
		}

		private void LicenseChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.HasProperty(AAProductLicense.IsEnterpriseModeProperty.Name))
			{
				// A full refresh is queued only when enterprise mode is on after the change.
				if (ProductLicense.Current.IsEnterpriseMode)
				{
					RefreshAll();
				}
			}
		}

		private void RefreshAll()
		{
			lock (PendingComputers)
			{
				PendingComputers.AddRange(ComputerServer.Current.GetAllIds());
			}
		}
	}
}
