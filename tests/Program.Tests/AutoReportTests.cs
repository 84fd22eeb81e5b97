/*
 * Checks that AutoReportRun runs due and run-now report definitions through a report service
 * living in its own AppDomain, and restores a definition when that run fails. The tests seed
 * AutoReportDefinitions rows, switch the licence to Enterprise, run cycles and stop the thread,
 * then read the rows, the fixture's Service.log and, by reflection, the thread's private domain
 * field. AutoReportService.Enqueue is what stamps LastRunDate and logs each run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Reports;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class AutoReportTests
    {
        [Fact]
        public void DueAndRunNowDefinitionsRunOnceInTheReportServiceDomain()
        {
            using (var fixture = new ServiceFixture())
            {
                // Definition 1 has a 2021 trigger and last ran in 2020, so it is due; 2 has no
                // schedule but RunNow set; 3's trigger lies in 2099, so it is not due.
                fixture.Execute(@"insert into AutoReportDefinitions (AutoReportDefinitionId, ScheduleTriggers, LastRunDate, RunNow) values
                    (1, '<ScheduleTriggers><TimeTrigger Start=""2021-01-01T00:00:00""/></ScheduleTriggers>', '2020-01-01 00:00:00.000', 0),
                    (2, null, null, 1),
                    (3, '<ScheduleTriggers><TimeTrigger Start=""2099-01-01T00:00:00""/></ScheduleTriggers>', '2020-01-01 00:00:00.000', 0)");
                ProductLicense.Current.Mode = LicenseMode.Enterprise;
                var thread = ServiceFixture.CreateThread<AutoReportRun>();
                // Taken one second early so the LastRunDate comparisons below have a second of
                // slack.
                var start = DateTime.Now.AddSeconds(-1);

                thread.RunCycle();
                // The log check expects each definition to have run once, so this second cycle
                // must not run 1 or 2 again.
                thread.RunCycle();
                // Read before Stop so the domain can be checked afterwards for having been
                // unloaded.
                var domain = (AppDomain)typeof(AutoReportRun).GetField("_autoReportServiceDomain", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(thread);
                thread.Stop();

                var definitions = AutoReportDefinitionServer.Current.OpenAll().ToList();
                // These checks take OpenAll's order as ids 1, 2, 3: the first two ran and had
                // RunNow cleared, the third kept its 2020 date.
                Assert.All(definitions.Take(2), item => Assert.True(item.LastRunDate > start && !item.RunNow));
                Assert.Equal(new DateTime(2020, 1, 1), definitions[2].LastRunDate);
                var log = File.ReadAllLines(Path.Combine(fixture.Folder, "Service.log"));
                // Field 5 is the id in Enqueue's "Report definition <id> run" message, after the
                // log's own leading fields.
                Assert.Equal(new[] { "1", "2" }, log.Where(line => line.EndsWith(" run")).Select(line => line.Split(' ')[5]));
                Assert.Contains(log, line => line.EndsWith("Report service shut down"));
                // Stop is expected to shut the service down and unload its domain, after which
                // FriendlyName throws.
                Assert.Throws<AppDomainUnloadedException>(() => domain.FriendlyName);
            }
        }

        [Fact]
        public void FailedEnqueueRestoresLastRunDateAndRunNow()
        {
            using (var fixture = new ServiceFixture())
            {
                fixture.Execute("insert into AutoReportDefinitions (AutoReportDefinitionId, LastRunDate, RunNow) values (1, '2020-01-01 00:00:00.000', 1)");
                ProductLicense.Current.Mode = LicenseMode.Enterprise;
                var thread = ServiceFixture.CreateThread<AutoReportRun>();
                // The report service's domain looks for the database in a folder that does not exist.
                AppInfo.Entry.ProductCommonAppDataFolder = Path.Combine(fixture.Folder, "empty");
                try
                {
                    thread.RunCycle();
                    thread.Stop();
                }
                finally
                {
                    // Restored in finally so the fixture and the row read below use the real
                    // folder even if a cycle throws.
                    AppInfo.Entry.ProductCommonAppDataFolder = fixture.Folder;
                }

                var definition = AutoReportDefinitionServer.Current.Open(new AutoReportDefinitionId(1));
                Assert.Equal(new DateTime(2020, 1, 1), definition.LastRunDate);
                Assert.True(definition.RunNow);
            }
        }
    }
}
