// Replacement of the maker's QuabeNix framework: the wake step that runs a wake request on a
// relay computer through the runner.
using System;
using System.Collections.Generic;
using System.Threading;
using QuabeNix.Runner;
using QuabeNix.Threading;
using QuabeNix.ZALVOTOInventory;

namespace QuabeNix.Product
{
    /// <summary>
    /// Pushes the wake request XML to the relay computer and runs the wake there, on a background
    /// thread.
    /// </summary>
    internal sealed class WakeStep : IDisposable
    {
        private readonly TempFile _xmlFile;
        private readonly IRunner _runner;
        private Thread _thread;

        public WakeStep(TempFile xmlFile, Computer remoteComputer)
        {
            _xmlFile = xmlFile;
            var config = new RunnerConfig(remoteComputer.HostName, "DistributedWake", TimeSpan.FromMinutes(5));
            config.Steps.Add(new WakeRemoteStep(xmlFile));
            _runner = config.CreateRunner();
        }

        public bool IsFinished => _thread != null && !_thread.IsAlive;

        public void Start() => _thread = Threads.StartBackgroundThread(_runner.Process, "Distributed wake");

        public void Abort() => _runner.Cancel();

        public void HardAbort() => _thread?.Abort();

        public void Dispose()
        {
            _runner.Dispose();
            _xmlFile.Dispose();
        }

        private sealed class WakeRemoteStep : IRemoteStep
        {
            private const string XmlName = "DistributedWake.xml";
            private readonly TempFile _xmlFile;

            public WakeRemoteStep(TempFile xmlFile)
            {
                _xmlFile = xmlFile;
            }

            public IEnumerable<ICondition> Conditions => new ICondition[0];

            public INestingStep NestedStepContainer { get; set; }

            public string Title => "Wake computers";

            public bool IsEnabled => true;

            public StepErrorMode ErrorMode { get; set; }

            public int? CodePage => null;

            public RunAsUser? RunAs => null;

            public bool IgnoreOutput => true;

            public bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog)
            {
                reasonForFailure = outputLog = "";
                return true;
            }

            public string GetCommandText(ITargetInfo target) => "QuabeNixWake.exe " + XmlName;

            public void PrepareCopy(IFileCopy target) => target.AddFileToPush(_xmlFile, XmlName);

            public void Verify(IRunner runner, IStepStatus output)
            {
            }
        }
    }
}

namespace QuabeNix.Product.Runner
{
}
