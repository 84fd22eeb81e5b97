// Replacement of the maker's QuabeNix framework: stand-in for the runner that commands remote
// Windows computers. It treats this machine as the target: it resolves the name, copies each
// step's files into a local exec folder and "runs" the command there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using QuabeNix.Authentication;

namespace QuabeNix.Runner
{
    public interface IRunner : IDisposable
    {
        RunnerConfig Config { get; }

        string ExecPath { get; }

        Exception Error { get; }

        IOperatingSystemInfo TargetOsInfo { get; }

        CancellationToken CancellationToken { get; }

        RunnerStatus GetStatus();

        void Process();

        void Cancel();
    }

    public sealed class RunnerStatus
    {
        internal RunnerStatus(RunnerStage stage, IEnumerable<StepStatus> steps, Exception error)
        {
            Stage = stage;
            Steps = steps.ToList();
            Error = error;
        }

        public RunnerStage Stage { get; }

        public IEnumerable<StepStatus> Steps { get; }

        public Exception Error { get; }
    }

    public sealed class StepStatus
    {
        public int CopyPercent { get; internal set; }
    }

    public sealed class RunnerAuthentication
    {
        public RunAsUser RunAs { get; set; }

        public bool UseImpersonation { get; set; }

        public Credentials Credentials { get; private set; }

        public void SetCredentials(Credentials credentials) => Credentials = credentials;
    }

    public sealed class RunnerConfig
    {
        public RunnerConfig(string hostName, string name, TimeSpan timeout)
        {
            HostName = hostName;
            Name = name;
            Timeout = timeout;
        }

        public string HostName { get; }

        public string Name { get; }

        public TimeSpan Timeout { get; }

        public RunnerAuthentication Authentication { get; } = new RunnerAuthentication();

        public List<IStep> Steps { get; } = new List<IStep>();

        public string ResolvedHostName { get; internal set; }

        public IRunner CreateRunner() => new LocalRunner(this);
    }

    internal sealed class LocalRunner : IRunner, ITargetInfo, IInstalledSoftware, IOperatingSystemInfo
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly List<StepStatus> _steps = new List<StepStatus>();
        private readonly ManualResetEventSlim _runningPolled = new ManualResetEventSlim(false);
        private RunnerStage _stage = RunnerStage.Starting;

        internal LocalRunner(RunnerConfig config)
        {
            Config = config;
            ExecPath = Path.Combine(Path.GetTempPath(), "QuabeNix", "Runner", config.Name + "." + Guid.NewGuid().ToString("N"));
        }

        public RunnerConfig Config { get; }

        public string ExecPath { get; }

        public Exception Error { get; private set; }

        public IOperatingSystemInfo TargetOsInfo => this;

        public CancellationToken CancellationToken => _cancellation.Token;

        public IInstalledSoftware InstalledSoftware => this;

        public PowerShellVersion PowerShellVersion => LocalMachine.FindOnPath("pwsh") != null ? PowerShellVersion.Installed : PowerShellVersion.None;

        public bool IsDotNetInstalled => Type.GetType("Mono.Runtime") != null || Environment.Version.Major >= 4;

        public OperatingSystemVersion OsVersion => OperatingSystemVersion.Unknown;

        public RunnerStatus GetStatus()
        {
            lock (_steps)
            {
                if (_stage == RunnerStage.Running)
                {
                    _runningPolled.Set();
                }
                return new RunnerStatus(_stage, _steps, Error);
            }
        }

        public void Cancel() => _cancellation.Cancel();

        public void Process()
        {
            try
            {
                SetStage(RunnerStage.Connecting);
                try
                {
                    Config.ResolvedHostName = Dns.GetHostEntry(Config.HostName).HostName;
                }
                catch (Exception e)
                {
                    throw new TargetOfflineException(Config.HostName, e);
                }
                Directory.CreateDirectory(ExecPath);

                var ran = 0;
                foreach (var step in Config.Steps.OfType<IRemoteStep>().Where(item => item.IsEnabled))
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    if (step.Conditions.Any(condition => !condition.Test(this).IsPassed) || !step.CanRun(this, out _, out _))
                    {
                        continue;
                    }
                    ran++;
                    RunStep(step);
                }
                if (ran == 0)
                {
                    throw new NoStepsException();
                }
                SetStage(RunnerStage.Successful);
            }
            catch (Exception e)
            {
                Error = e;
                SetStage(e is OperationCanceledException ? RunnerStage.Aborting : RunnerStage.Failed);
            }
        }

        private void RunStep(IRemoteStep step)
        {
            var status = new StepStatus();
            lock (_steps)
            {
                _steps.Add(status);
            }
            SetStage(RunnerStage.Copying);
            step.PrepareCopy(new FileCopy(ExecPath));
            status.CopyPercent = 100;
            CancellationToken.ThrowIfCancellationRequested();

            SetStage(RunnerStage.Running);
            var command = step.GetCommandText(this);
            if (command.StartsWith("ZALVOTOInventoryScanner.exe", StringComparison.OrdinalIgnoreCase))
            {
                LocalMachine.PlayScanner(ExecPath);
                // Like a real scan it takes a while: it runs until its status has been polled
                // while running, at most ten seconds, and then outlasts that poll by two seconds,
                // so the poll's stage is written before the scan's own final one.
                _runningPolled.Wait(TimeSpan.FromSeconds(10), CancellationToken);
                CancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(2));
                CancellationToken.ThrowIfCancellationRequested();
            }
            SetStage(RunnerStage.Saving);
            step.Verify(this, new StepOutput(0, string.Empty));
        }

        private void SetStage(RunnerStage stage)
        {
            lock (_steps)
            {
                _stage = stage;
            }
        }

        public void Dispose()
        {
            try
            {
                if (Directory.Exists(ExecPath))
                {
                    Directory.Delete(ExecPath, true);
                }
            }
            catch (IOException)
            {
            }
            _cancellation.Dispose();
            _runningPolled.Dispose();
        }

        private sealed class StepOutput : IStepStatus
        {
            internal StepOutput(int? returnCode, string output)
            {
                ReturnCode = returnCode;
                Output = output;
            }

            public int? ReturnCode { get; }

            public string Output { get; }
        }

        /// <summary>
        /// Copies each added file into the exec folder under its given name.
        /// </summary>
        private sealed class FileCopy : IFileCopy
        {
            private readonly string _execPath;

            internal FileCopy(string execPath)
            {
                _execPath = execPath;
            }

            public void AddFileToExec(string sourcePath, bool deleteAfter = false) =>
                AddFileToExec(sourcePath, Path.GetFileName(sourcePath), deleteAfter, true);

            public void AddFileToExec(string sourcePath, string targetName, bool deleteAfter, bool overwrite)
            {
                File.Copy(sourcePath, Path.Combine(_execPath, targetName), true);
                if (deleteAfter)
                {
                    FileSystem.TryDeleteFile(sourcePath);
                }
            }

            public void AddFileToPush(TempFile file, string targetName) => File.Copy(file.FullName, Path.Combine(_execPath, targetName), true);
        }
    }
}
