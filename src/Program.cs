/*
 * Starts the inventory server process in one of three ways. A static constructor runs before Main
 * and registers every service thread type the process uses. A QA, debug or private build given the
 * single argument RunCollectionFilterTests only runs the collection filter tests. A non-debug
 * build first tries ProductService.Start, and when that returns true it resolves
 * IExternalAgentServer and exits. Otherwise the server runs on the command line, after a debug
 * build has stopped a running agent service.
 */
using System;
using QuabeNix.Agent;
using QuabeNix.ZALVOTOInventory.Agent;
using QuabeNix.Runner;
using QuabeNix.Threading;
using QuabeNix.Server;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            QuabeNix.IApplicationRegistrar registrar = ApplicationRegistrar.RegisterEntryAssembly<WelnoRexAssembly>();
            // All three conditions must hold: one of the build flags, exactly one argument, and
            // that argument matching exactly. The tests then run and the process returns 0 without
            // starting any service.
            if ((AppInfo.IsQAMode || AppInfo.IsDebug || AppInfo.IsPrivateBuild) && args.Length == 1 && args[0] == "RunCollectionFilterTests")
            {
                new Server().RunCollectionFilterTests();
                return 0;
            }

            // A debug build skips this attempt entirely. A false return from Start in any other
            // build falls through to the command-line path below.
            if (!AppInfo.IsDebug && ProductService.Start(new Server()))
            {
                registrar.Resolve<IExternalAgentServer>();
                return 0;
            }

            // Waits up to 30 seconds for the installed agent service to stop before the
            // command-line server starts.
            if (AppInfo.IsDebug && ServiceManager.IsRunning(Info.AgentServiceName))
            {
                Console.WriteLine("Stopping agent service...");
                ServiceManager.Stop(Info.AgentServiceName, TimeSpan.FromSeconds(30));
            }
            // The value returned by StartOnCommandLine becomes the process exit code.
            return new Server().StartOnCommandLine();
        }

        static Program()
        {
            ProgramInfo.Initialize<InventoryProgramInfo>();
            Info.Register<ServiceThread, RemoteCommandRunner>();
            Info.Register<ServiceThread, ActiveDirectorySyncThread>();
            Info.Register<ServiceThread, AutoReportRun>();
            Info.Register<ServiceThread, AgentStatusUpdateThread>();
            Info.Register<ServiceThread, CollectionUpdateMembership>();
            Info.Register<ServiceThread, DatabaseCleanupThread>();
            Info.Register<ServiceThread, DatabaseMaintenance>();
            Info.Register<ServiceThread, DnsResolveThread>();
            Info.Register<ServiceThread, HeartbeatThread>();
            Info.Register<ServiceThread, NetworkDiscoveryThread>();
            Info.Register<ServiceThread, NotifyScansFinishedThread>();
            Info.Register<ServiceThread, ZALVOTODeploymentIntegrationThread>();
            Info.Register<ServiceThread, ScanDatabaseCleanupThread>();
            Info.Register<ServiceThread, ScannerThreads>();
            Info.Register<ServiceThread, StartScheduledScans>();
            Info.Register<ServiceThread, UpdateCollectionLibraryThread>();
            Info.Register<ServiceThread, UpdateServiceUserNames>();
            Info.Register<ServiceThread, UpdateStats>();
            Info.Register<ServiceThread, VariableChangeUpdateCollectionMembership>();
            Info.Register<ServiceThread, WolThread>();
            Info.Register<ServiceThread, DistributedWolThread>();
            Info.Register<ServiceThread, CleanupScans>();
            Info.Register<ServiceThread, FileDetailRefresh>();
            Info.Register<ServiceThread, TimeoutAgentScansThread>();
            Info.Register<ServiceThread, InstallAgentThread>();

            ProductService.RegisterCommonServiceThreads(Info);
            Info.Register<ITargetServiceSettings, TargetServiceSettings>();
        }

        public static IInventoryProgramInfo Info => InventoryProgramInfo.Root;
    }
}
