/*
 * Checks the two paths to the deployment product: NotifyScansFinishedThread sending finished scans
 * and ZALVOTODeploymentIntegrationThread requesting computer refreshes. The tests change the
 * properties of ZALVOTODeployInstallation.Current and the licence mode between single cycles and
 * read what was sent from ZALVOTODeployDatabase.Current.Calls. Each ends with
 * ZALVOTODeployInstallation.Initialize, which replaces Current with a fresh object, so the flags
 * set here do not stay for later tests.
 */
using System;
using System.Linq;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Integration;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class DeployIntegrationTests
    {
        [Fact]
        public void FinishedScansReachTheDeploymentProductFromVersion15InCompatibleMode()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into Computers (Name, HostName) values ('pc1', 'pc1.lan')");
                // Two scans of pc1; scan 2 gets an error before both are logged finished, with the
                // thread already created.
                fixture.Execute("insert into ComputerScans (ComputerId, Created) values (1, @0), (1, @0)", DateTime.Now);
                var thread = ServiceFixture.CreateThread<NotifyScansFinishedThread>();
                var install = ZALVOTODeployInstallation.Current;
                ComputerScanServer.Current.Open(new ComputerScanId(1)).LogFinished();
                var failed = ComputerScanServer.Current.Open(new ComputerScanId(2));
                ComputerScan.LogScanError(failed, new Exception("failed"));
                failed.LogFinished();

                // The installation starts neither compatible nor versioned, so nothing is sent; in
                // compatible mode 14.0 is still refused and 15.0 accepted.
                Assert.False(thread.RunCycle());
                install.IsCompatibleMode = true;
                install.Version = new Version(14, 0);
                Assert.False(thread.RunCycle());
                install.Version = new Version(15, 0);
                Assert.True(thread.RunCycle());
                ZALVOTODeployInstallation.Initialize();

                // Both scans arrive in the accepting cycle's one call, so the refused cycles kept
                // them; the failed scan carries its encoded error.
                Assert.Equal("NotifyScanFinished: Computer(ComputerScanId=1, HostName=pc1.lan); Computer(ComputerScanId=2, HostName=pc1.lan, Error=" +
                    Error.Create(new Exception("failed")).EncodeAsString() + ")", ZALVOTODeployDatabase.Current.Calls.Last());
            }
        }

        [Fact]
        public void EnterpriseModeRefreshesAllAtStartThenNewAndRequestedComputers()
        {
            using (var fixture = new ServiceFixture())
            {
                var install = ZALVOTODeployInstallation.Current;
                // Calls is shared across tests, so only its last entry is checked.
                var calls = ZALVOTODeployDatabase.Current.Calls;
                ProductLicense.Current.Mode = LicenseMode.Enterprise;
                install.IsEnterpriseMode = true;
                // The queue is shared by every instance: this cycle empties what earlier ones left.
                ServiceFixture.CreateThread<ZALVOTODeploymentIntegrationThread>().RunCycle();
                fixture.Execute("insert into Computers (Name, HostName) values ('pc1', 'pc1'), ('pc2', 'pc2.lan')");
                var thread = ServiceFixture.CreateThread<ZALVOTODeploymentIntegrationThread>();

                thread.RunCycle();
                // The first cycle of a new thread refreshes every computer, here 1 and 2.
                Assert.Equal("RefreshComputers: 1, 2", calls.Last());
                new Computer("pc3", null, true).Save();
                // Asks for a refresh by host name, one per line; pc2.lan names computer 2 and
                // unknown matches none.
                ZALVOTODeployServer.Current.EnqueueDeploymentRefresh.Publish("pc2.lan" + Environment.NewLine + "unknown");
                thread.RunCycle();
                // The new computer 3 comes first, then the requested 2; unknown adds nothing.
                Assert.Equal("RefreshComputers: 3, 2", calls.Last());
                install.IsEnterpriseMode = false;
                // Either a non-enterprise installation or a non-Enterprise licence makes the cycle
                // return false.
                Assert.False(thread.RunCycle());
                install.IsEnterpriseMode = true;
                ProductLicense.Current.Mode = LicenseMode.Professional;
                Assert.False(thread.RunCycle());
                ProductLicense.Current.Mode = LicenseMode.Enterprise;
                thread.RunCycle();
                ZALVOTODeployInstallation.Initialize();
                // With both restored the cycle refreshed every computer again; Initialize records
                // no call, so the last entry is still that cycle's.
                Assert.Equal("RefreshComputers: 1, 2, 3", calls.Last());
            }
        }
    }
}
