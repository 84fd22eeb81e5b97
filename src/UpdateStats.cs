/*
 * Saves operating-system counts at most once per seven days. All computers are grouped by OS name,
 * version and architecture, and each group's count is saved under OSD with one shared timestamp.
 */
using QuabeNix.Service;
using QuabeNix.Stats;
using System;
using System.Linq;

namespace QuabeNix.ZALVOTOInventory
{
    class UpdateStats : ServiceThread
    {
        DateTime LastRun;

        public UpdateStats()
            : base(TimeSpan.FromHours(1))
        {
        }

        #region Overrides of ServiceThread

        /// <summary>
        /// Runs every hour and, when more than 7 days have passed since the last save, saves the operating system
        /// statistics of all computers.
        /// </summary>
        protected override void Execute()
        {
            if (LastRun.Elapsed().TotalDays > 7)
            {
                // LastRun is set before the work starts, so if saving throws, the next attempt
                // still waits seven days.
                LastRun = DateTime.Now;

                var groups = ComputerServer.Current.OpenAll().GroupBy(item => new OperatingSystemDetails(item));
                var saveTime = DateTime.Now;

                foreach (var os in groups)
                {
                    StatsServer.Current.Save("OSD", saveTime, os.Key.Name, os.Key.Version, os.Key.Architecture, os.Count());
                }
            }
        }

        #endregion

        /// <summary>
        /// This is the grouping key. Two computers reporting "Windows", "10.0", 64 compare equal
        /// and hash alike, so they form one group counted as 2.
        /// </summary>
        private sealed class OperatingSystemDetails
        {
            public readonly int Architecture;
            public readonly string Name;
            public readonly string Version;

            public OperatingSystemDetails(Computer computer)
            {
                Name = computer.OSName;
                Version = computer.OSVersion;
                Architecture = computer.OSArchitecture;
            }

            private bool Equals(OperatingSystemDetails other)
            {
                return string.Equals(Name, other.Name) && string.Equals(Version, other.Version) && Architecture == other.Architecture;
            }

            public override bool Equals(object obj)
            {
                return obj is OperatingSystemDetails details && Equals(details);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // A null name or version hashes as 0. Each step multiplies by 397 and XORs in
                    // the next field; overflow wraps inside unchecked.
                    var hashCode = Name?.GetHashCode() ?? 0;
                    hashCode = (hashCode * 397) ^ (Version?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ Architecture;
                    return hashCode;
                }
            }

            public static bool operator ==(OperatingSystemDetails left, OperatingSystemDetails right)
            {
                // This resolves to the static object.Equals. It returns true for two nulls, false
                // for a single null, and otherwise calls the Equals override.
                return Equals(left, right);
            }

            public static bool operator !=(OperatingSystemDetails left, OperatingSystemDetails right)
            {
                return !Equals(left, right);
            }
        }
    }
}
