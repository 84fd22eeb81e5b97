// Stand-in for the sibling deployment product: its installation reports "not installed" and not
// enterprise (its licence can't be checked here) unless a test's own call says otherwise; its
// database logs each call it is given.
using System;
using System.Collections.Generic;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;

namespace QuabeNix.ZALVOTOInventory.Integration
{
    internal sealed class ZALVOTODeployInstallation
    {
        public static ZALVOTODeployInstallation Current { get; private set; } = new ZALVOTODeployInstallation();

        /// <summary>
        /// Looks for the deployment product; it is not installed here.
        /// </summary>
        public static void Initialize()
        {
            Current = new ZALVOTODeployInstallation();
            Log.Current.Info("Deployment product not installed");
        }

        public bool IsCompatibleMode { get; set; }

        public bool IsEnterpriseMode { get; set; }

        public Version Version { get; set; }
    }

    internal sealed class ZALVOTODeployDatabase
    {
        public static ZALVOTODeployDatabase Current { get; } = new ZALVOTODeployDatabase();

        /// <summary>
        /// Every call received, as logged.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        public void Execute(string procedure, TransferList data) => Record(procedure + ": " + string.Join("; ", data.ListItems));

        public void RefreshComputers(List<ComputerId> computerIds) => Record("RefreshComputers: " + string.Join(", ", computerIds));

        private void Record(string call)
        {
            lock (Calls)
            {
                Calls.Add(call);
            }
            Log.Current.Info("Deployment database call " + call);
        }
    }

    internal sealed class ZALVOTODeploySettings
    {
        public static ZALVOTODeploySettings Current { get; } = new ZALVOTODeploySettings();

        public void Init()
        {
        }
    }

    internal sealed class ZALVOTODeployServer
    {
        public static ZALVOTODeployServer Current { get; } = new ZALVOTODeployServer();

        public Publisher BeginDeploymentRefresh { get; } = new Publisher();

        public Publisher<string> EnqueueDeploymentRefresh { get; } = new Publisher<string>();
    }
}
