using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Collections;
using QuabeNix.Protocol;
using QuabeNix.Runner;
using QuabeNix.ScheduleTriggers;
using QuabeNix.Service;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// The start scheduled scans thread.
    /// </summary>
    class StartScheduledScans : ServiceThread
    {
        /// <summary>
        /// Gets or sets last schedule run.
        /// </summary>
        DateTime _lastScheduleRun = DateTime.Now;

        /// <summary>
        /// Initializes a new instance of the <see cref="StartScheduledScans"/> class.
        /// </summary>
        public StartScheduledScans()
            : base(TimeSpan.FromSeconds(5), null)
        {
            // Initialize TargetServiceSettings to preload settings before starting scans
            _ = TargetServiceSettings.Current;
        }

        /// <summary>
        /// Starts scans for the computers whose scan profile schedule triggers fired since the last run.
        /// </summary>
        protected override void Execute()
        {
            // One time mark for the whole run, so every trigger checks the same window.
            var nowMark = DateTime.Now;

            try
            {
                // Check for free mode
                if (ProductLicense.Current.IsFreeMode)
                {
                    // The finally block still moves the window on, so schedules passed in free
                    // mode are not run later.
                    return;
                }

                // Loaded once and shared by every profile's heartbeat trigger.
                var connectedComputerIds = ComputerServer.Current.OpenOnlineAllowScanIds(_lastScheduleRun).AsList();

                foreach (var scanProfile in ScanProfileServer.Current.OpenAll())
                {
                    if (!IsRunning)
                    {
                        //// Cancel if we are no longer running.
                        return;
                    }

                    var previousRunTime = scanProfile.ScheduleTriggers.GetNextRunTime(_lastScheduleRun);
                    var computerIds = new List<ComputerId>();

                    // A scheduled time falls between the last run and now, so every computer
                    // allowed to scan is taken.
                    if (previousRunTime <= nowMark)
                    {
                        // Scan all since we have passed a run time during our last pause.
                        computerIds.AddRange(ComputerServer.Current.GetAllowScanIds());
                    }
                    else
                    {
                        var scanAgeTrigger = scanProfile.ScheduleTriggers.Items.OfType<ScanAgeTrigger>().FirstOrDefault(item => item.IsEnabled);
                        var heartbeatTrigger = scanProfile.ScheduleTriggers.Items.OfType<HeartbeatTrigger>().FirstOrDefault(item => item.IsEnabled);

                        if (scanAgeTrigger != null && DateTime.Now >= scanAgeTrigger.StartDateTime)
                        {
                            if (scanAgeTrigger.EndDateTimeIsEnabled == false || DateTime.Now < scanAgeTrigger.EndDateTime)
                            {
                                computerIds.AddRange(scanAgeTrigger.GetPendingComputerIds(scanProfile.Id, _lastScheduleRun, nowMark));
                            }
                        }
                        if (heartbeatTrigger != null && heartbeatTrigger.IsEnabled && nowMark > heartbeatTrigger.StartDateTime)
                        {
                            if (heartbeatTrigger.EndDateTimeIsEnabled == false || nowMark <= heartbeatTrigger.EndDateTime)
                            {
                                computerIds.AddRange(connectedComputerIds);
                            }
                        }
                    }

                    // With collections set, only computers in at least one of them are scanned.
                    if (scanProfile.Collections.Any())
                    {
                        var profileMemberIds = scanProfile.Collections
                                .SelectMany(item => CollectionDataManager.Current.GetComputerIds(item.CollectionId))
                                .Distinct()
                                .AsList();

                        computerIds = computerIds.Intersect(profileMemberIds).AsList();
                    }

                    // A computer picked by both the scan-age and heartbeat triggers starts only
                    // once.
                    foreach (var computerId in computerIds.Distinct())
                    {
                        if (!IsRunning)
                        {
                            //// Cancel if we are no longer running.
                            return;
                        }

                        Computer.StartScan(computerId, scanProfile.Id, ComputerScanSource.Scheduled);
                    }
                }
            }
            finally
            {
                // Runs even on early return or exception; the next window starts 1 ms after this
                // mark so no time is checked twice.
                _lastScheduleRun = nowMark.AddMilliseconds(1);
            }
        }
    }
}
