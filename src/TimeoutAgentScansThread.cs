/*
 * Checks running agent scans on a 15-second schedule. Any scan that has run past its timeout gets
 * a TimeoutException logged and is marked finished.
 */
using QuabeNix.Service;
using System;

namespace QuabeNix.ZALVOTOInventory
{
    class TimeoutAgentScansThread : ServiceThread
    {
        static readonly TimeSpan MinimumTimeout = TimeSpan.FromMinutes(10);

        public TimeoutAgentScansThread()
            : base(TimeSpan.FromSeconds(15))
        {
            
        }

        protected override void Execute()
        {
            foreach (var computerScan in ComputerScanDataManager.Current.OpenAllRunningAgentScans())
            {
                var timeout = computerScan.ActualScanTimeout;
                // Timeouts are raised to at least 10 minutes. Example: a 3-minute timeout becomes
                // 10, so a scan started 12 minutes ago is closed.
                if (timeout < MinimumTimeout)
                {
                    timeout = MinimumTimeout;
                }
                if (computerScan.Started.Elapsed() > timeout)
                {
                    ComputerScan.LogScanError(computerScan, new TimeoutException("Scanner exceeded the time to complete"));
                    computerScan.LogFinished();
                }
            }
        }
    }
}
