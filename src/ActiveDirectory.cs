using System;
using System.Collections.Generic;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTOInventory
{
    internal sealed class ActiveDirectorySettings
    {
        public static ActiveDirectorySettings Current { get; } = new ActiveDirectorySettings();

        public bool IsSyncReady => SettingsTable.Get("ActiveDirectorySettings.IsSyncReady", false);

        private void SetIsRunning(bool isRunning) => SettingsTable.Set("ActiveDirectorySettings.IsRunning", isRunning);
    }

    internal sealed class ADSyncServer
    {
        public static ADSyncServer Current { get; } = new ADSyncServer();

        public bool CanDoSync => throw new NotImplementedException();

        public IEnumerable<object> GetSyncingContainers() => throw new NotImplementedException();
    }

    internal static class ADSync
    {
        public static void Sync(IEnumerable<object> containers) => throw new NotImplementedException();
    }
}
