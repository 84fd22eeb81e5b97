/*
 * Collects computer scans that finish and reports them in batches to the deploy database. The
 * change handler queues each scan that is updated and finished. Every five seconds, if the queue
 * is not empty and the installation is in compatible mode at version 15 or newer, Execute drains
 * the queue into one transfer list and sends it in a single NotifyScanFinished call.
 */
using System;
using System.Collections.Concurrent;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.ZALVOTOInventory.Integration;
using QuabeNix.Service;
using QuabeNix.VersionExtensions;

namespace QuabeNix.ZALVOTOInventory
{
	internal class NotifyScansFinishedThread : ServiceThread
	{
		private readonly ConcurrentQueue<ComputerScan> PendingNotifications = new ConcurrentQueue<ComputerScan>();

		public NotifyScansFinishedThread()
			: base(TimeSpan.FromSeconds(5),null)
		{
			ComputerScanServer.Current.Changed.Published += ScanChanged;
		}

		protected override bool CanExecute()
		{
			return PendingNotifications.IsNotEmpty() && ZALVOTODeployInstallation.Current.IsCompatibleMode && !ZALVOTODeployInstallation.Current.Version.IsOlderThan(15);
		}

		protected override void Execute()
		{
			try
			{
				var transferList = new TransferList();
				while (PendingNotifications.TryDequeue(out var scan))
				{
					var computer = ComputerDataManager.Current.Open(scan.ComputerId);
					// A scan whose computer can no longer be opened is dropped rather than
					// requeued.
					if (computer != null)
					{
						var map = new TransferMap("Computer");
						map.Add("ComputerScanId", scan.Id);
						map.Add("HostName", computer.HostName);
						if (scan.Error.IsNotEmpty)
						{
							map.Add("Error", scan.Error.EncodeAsString());
						}
						transferList.Add(map);
					}
				}

				if (transferList.ListItems.IsNotEmpty())
				{
					ZALVOTODeployDatabase.Current.Execute("NotifyScanFinished", transferList);
				}
			}
			catch (Exception e)
			{
				// Failures are logged at info level, and scans already dequeued are not put back.
				Log.Current.Info(e, "Unable to notify Deploy of finished scans");
			}
		}

		public void ScanChanged(InstanceChangedEventArgs<ComputerScan, ComputerScanId> e)
		{
			if (e.IsUpdated && Assertion.NotNull(e.Instance).IsFinished)
			{
				PendingNotifications.Enqueue(e.Instance);
			}
		}
	}
}
