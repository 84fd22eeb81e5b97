/*
 * Runs an Active Directory sync pass about once a second while the license is beyond free mode and
 * either the settings or the sync server report readiness. Any failure in a pass is logged as a
 * warning, so the thread keeps polling.
 */
using System;
using System.Runtime.Remoting.Contexts;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
	internal class ActiveDirectorySyncThread : ServiceThread
	{
		public ActiveDirectorySyncThread()
			: base(TimeSpan.FromSeconds(1))
		{
			// Clears the settings' running flag through reflection when the thread is built.
			ActiveDirectorySettings.Current.Reflect().InvokeMethod("SetIsRunning", false);
		}

		protected override bool CanExecute()
		{
			return ProductLicense.Current.IsNotFreeMode && (ActiveDirectorySettings.Current.IsSyncReady || ADSyncServer.Current.CanDoSync);
		}

		protected override void Execute()
		{
			try
			{
				ADSync.Sync(ADSyncServer.Current.GetSyncingContainers());
			}
			catch (Exception e)
			{
				Log.Current.Warning(e);
			}
		}
	}
}
