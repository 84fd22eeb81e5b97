/*
 * Scan that checks whether credentials work on a computer found by network discovery. It resolves
 * credentials for the name and the optional credentials id, tests them over the network and
 * records the outcome in IsAuthenticated. Any failure, including a failed credential lookup, is
 * logged as ignored and leaves IsAuthenticated false.
 */
using System;
using QuabeNix.Authentication;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.NetworkDiscovery;

namespace QuabeNix.ZALVOTOInventory
{
	internal sealed class NetworkDiscoverySmbAuthScan : RunningScanBase
	{
		[CanBeNull]
		readonly CredentialsId _credentialsId;

		internal NetworkDiscoverySmbAuthScan([NotNull] NetworkDiscoveryId id, [NotNull] string computerName, [CanBeNull] CredentialsId credentialsId)
		{
			id.ThrowOnArgumentIsNull("id");
			computerName.ThrowOnArgumentIsEmpty("computerName");

			NetworkDiscoveryId = id;
			ComputerName = computerName;
			_credentialsId = credentialsId;
		}

		[NotNull]
		public string ComputerName { get; }
		public bool IsAuthenticated { get; private set; }

		[NotNull]
		protected override string Name => "ComputerName '" + ComputerName + "'";

		[NotNull]
		public NetworkDiscoveryId NetworkDiscoveryId { get; }

		protected override void Run()
		{
			try
			{
				// Sets the start time behind the base class's RunnerTime.
				RunnerStarted = DateTime.Now;

				var credentialsInfo = ComputerServer.Current.GetActualCredentialsUnknownComputer(ComputerName, _credentialsId, true);

				Net.Network.TestCredentials(ComputerName, credentialsInfo.UserName, credentialsInfo.Password);
				IsAuthenticated = true;
			}
			catch (Exception e)
			{
				Log.Current.Ignore(e);
				IsAuthenticated = false;
			}
		}
	}
}
