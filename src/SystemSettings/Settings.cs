/*
 * Typed accessors over the settings table, grouped by area. Each property passes its key and a
 * default to SettingsTable.Get on every read, so changed values show up without a restart.
 * PerformanceSettings keeps the scan timeout in a static SettingDefinition that holds its key and
 * its default of 30.
 */
using System;
using System.IO;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTOInventory.SystemSettings
{
    internal sealed class ScanSettings
    {
        public static ScanSettings Current { get; } = new ScanSettings();

        /// <summary>
        /// Days finished scans are kept; zero or less keeps them all.
        /// </summary>
        public int CleanupLogDays => SettingsTable.Get("ScanSettings.CleanupLogDays", 30);

        /// <summary>
        /// Defaults to pinging.
        /// </summary>
        public bool UsePing => SettingsTable.Get("ScanSettings.UsePing", true);

        public bool TryWol => SettingsTable.Get("ScanSettings.TryWol", false);

        public bool ScanAsLocalSystem => SettingsTable.Get("ScanSettings.ScanAsLocalSystem", false);
    }

    internal sealed class DotNetSettings
    {
        public static DotNetSettings Current { get; } = new DotNetSettings();

        /// <summary>
        /// Default of 20 minutes.
        /// </summary>
        public TimeSpan InstallTimeout => SettingsTable.Get("DotNetSettings.InstallTimeout", TimeSpan.FromMinutes(20));

        /// <summary>
        /// The default installer path sits in the product's common app-data folder.
        /// </summary>
        public string InstallerPath => SettingsTable.Get("DotNetSettings.InstallerPath", Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "ndp48-x86-x64-allos-enu.exe"));

        public bool InstallAutomatically => SettingsTable.Get("DotNetSettings.InstallAutomatically", false);
    }

    internal sealed class NetworkSettings
    {
        public static NetworkSettings Current { get; } = new NetworkSettings();

        /// <summary>
        /// Default of 8 threads.
        /// </summary>
        public int MaxHeartbeatThreads => SettingsTable.Get("NetworkSettings.MaxHeartbeatThreads", 8);

        public bool AutoHeartbeatEnabled => SettingsTable.Get("NetworkSettings.AutoHeartbeatEnabled", true);

        /// <summary>
        /// 300 seconds is a five-minute default.
        /// </summary>
        public int HeartbeatIntervalSeconds => SettingsTable.Get("NetworkSettings.HeartbeatIntervalSeconds", 300);

        public bool TestMultipleAddressesEnabled => SettingsTable.Get("NetworkSettings.TestMultipleAddressesEnabled", false);

        public bool UseImpersonationWithRunner => SettingsTable.Get("NetworkSettings.UseImpersonationWithRunner", false);
    }

    internal sealed class PerformanceSettings
    {
        public static PerformanceSettings Current { get; } = new PerformanceSettings();

        /// <summary>
        /// Static, so every reader shares one definition; ScanTimeoutMinutes reads through it.
        /// </summary>
        public static SettingDefinition<int> ScanTimeoutMinutesSetting { get; } = new SettingDefinition<int>("PerformanceSettings.ScanTimeoutMinutes", 30);

        public int ScanTimeoutMinutes => ScanTimeoutMinutesSetting.Value;

        /// <summary>
        /// Default of 10 threads.
        /// </summary>
        public int MaxServerThreads => SettingsTable.Get("PerformanceSettings.MaxServerThreads", 10);
    }
}
