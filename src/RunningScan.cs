/*
 * Drives one computer scan through a remote runner and keeps the stored scan stage in step with
 * it. Run calls Process, which resolves the host, logs the start and checks the computer is
 * reachable by ping or Wake-on-LAN. Process then runs the scanner, installs the runtime and reruns
 * if the runner reports NoStepsException, records the final stage, and processes or logs the
 * result. Update maps runner status and the latest step text to a stage string and writes it in a
 * transaction. Step text comes from step.*.txt file names in the runner's folder, seen through a
 * FileSystemWatcher or by polling when the watcher is disabled.
 */
#nullable enable
using QuabeNix.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.ZALVOTOInventory;

internal sealed class RunningScan : RunningScanBase, Computers.IWakeOnLan
{
    /// <summary>
    /// Lazily takes the first WolThread among all service threads; First throws if none exists when
    /// a wake is first needed.
    /// </summary>
    private static readonly OnDemand<WolThread> WolThread = new(
        () => Service.ServiceThread.AllThreads.OfType<WolThread>().First()
    );

    private const string RemoteRunnerName = "ZALVOTOInventory-Scanner";
    private static readonly TimeSpan WakeTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Configured in the constructor but armed only in Update, once the runner's ExecPath directory
    /// exists.
    /// </summary>
    private readonly FileSystemWatcher _stepFileWatcher = new();

    /// <summary>
    /// Makes the heartbeat task in Update fire at most once per scan.
    /// </summary>
    private bool _isOnlineSet;
    /// <summary>
    /// Limits directory polling in ScannerStep to once every 5 seconds.
    /// </summary>
    private DateTime _lastStatusPoll = DateTime.MinValue;
    /// <summary>
    /// MinValue means no loss has been seen. The first time the armed watcher's directory is
    /// missing, this records the time, and 30 seconds later Update reports the connection as lost.
    /// </summary>
    private DateTime _lastTimeWeWereConnected = DateTime.MinValue;
    [CanBeNull]
    private Runner.IRunner? _runner;
    /// <summary>
    /// Last step text parsed from a step file name; RunScanner clears it for each new runner.
    /// </summary>
    [NotNull]
    private string _scannerStep = string.Empty;
    private CancellationTokenRegistration _registeredCancellation;

    private readonly OnDemand<IEnumerable<Scanner>> _scanners;

    /// <summary>
    /// Flipped once by Dispose; after that, the Runner property throws instead of handing out or
    /// storing a runner.
    /// </summary>
    [NotNull] private readonly OneTimeSwitch IsDisposed = new();

    internal RunningScan(
        [NotNull] ComputerScan computerScan,
        [NotNull] Computer computer,
        [NotNull] ScanProfile scanProfile,
        Authentication.Credentials? credentials,
        Exception? credentialsError)
    {
        ContractPreconditions.ThrowOnArgumentIsNull(computerScan, nameof(computerScan));
        ContractPreconditions.ThrowOnArgumentIsNull(computer, nameof(computer));
        ContractPreconditions.ThrowOnArgumentIsNull(scanProfile, nameof(scanProfile));
        ComputerScan = computerScan;
        Computer = computer;
        Credentials = credentials;
        ScanProfile = scanProfile;
        Exception = credentialsError;
        // When the base token is cancelled, this cancels whichever runner is current at that
        // moment. The registration is released in Dispose.
        _registeredCancellation = CancellationToken.Register(() => Runner?.Cancel());
        // Scanners are opened only when first read, which happens when RunScanner builds the start
        // database.
        _scanners = new OnDemand<IEnumerable<Scanner>>(
            () => ScannerServer.Current.OpenAll(ScanProfile.Id)
        );

        // Unsubscribed in Dispose, so an abort published for this scan id cancels it only while it
        // is live.
        ComputerScanDataManager.Current.ScanAborted.Published += DataManager_ScanAborted;
        ComputerScan.UpdateUser(credentials);

        // When the watcher is disabled, no handler is attached, and ScannerStep polls the
        // directory instead.
        if (global::QuabeNix.Runner.TargetServiceSettings.Current.DisableFileSystemWatcher == false)
        {
            _stepFileWatcher.NotifyFilter = NotifyFilters.FileName;
            _stepFileWatcher.Filter = "step.*.txt";
            _stepFileWatcher.Created += StepFileCreated;
        }
    }

    private void DataManager_ScanAborted([NotNull] ComputerScan scan)
    {
        if (scan.Id == ComputerScan.Id)
        {
            Cancel();
        }
    }

    [NotNull]
    public Computer Computer { get; }

    [NotNull]
    internal ComputerScan ComputerScan { get; private set; }

    [CanBeNull]
    private Authentication.Credentials? Credentials { get; }

    [CanBeNull]
    private Exception? Exception { get; }

    private bool InstallingDotNet { get; set; }

    public DateTime PriorityDateTime { get; set; }

    [NotNull]
    protected override string Name => $"ComputerScanId: {ComputerScan.Id}";

    private void ThrowObjectDisposed()
    {
        throw new ObjectDisposedException(GetType().Name + " is disposed");
    }

    /// <summary>
    /// Every assignment, including clearing it, also resets RunnerStarted. Assigning null is still
    /// allowed after disposal.
    /// </summary>
    [CanBeNull]
    private Runner.IRunner? Runner
    {
        get
        {
            if (_runner is not null && IsDisposed)
            {
                ThrowObjectDisposed();
            }

            return _runner;
        }
        set
        {
            if (value is not null && IsDisposed)
            {
                ThrowObjectDisposed();
            }

            _runner = value;
            RunnerStarted = DateTime.Now;
        }
    }

    [NotNull]
    private IEnumerable<Scanner> Scanners => _scanners.Value;

    [NotNull]
    private string ScannerStep
    {
        get
        {
            // Only the polling path does work here. With the watcher on, StepFileCreated keeps the
            // field current.
            if (global::QuabeNix.Runner.TargetServiceSettings.Current.DisableFileSystemWatcher)
            {
                if (_lastStatusPoll.Elapsed().TotalSeconds > 5)
                {
                    try
                    {
                        // Each matching file overwrites the step text, so the last one enumerated
                        // wins. A missing directory is ignored silently, and other errors are
                        // logged at debug level.
                        foreach (var file in Directory.GetFiles(Assertion.NotNull(Runner).ExecPath,
                                     "step.*.txt"))
                        {
                            SetScannerStep(file);
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (Exception err)
                    {
                        global::QuabeNix.Diagnostics.Log.Current.Debug(err);
                    }

                    // Stamped even after a failure, so errors are retried only after another 5
                    // seconds.
                    _lastStatusPoll = DateTime.Now;
                }
            }

            return _scannerStep;
        }
    }

    [NotNull]
    private ScanProfile ScanProfile { get; }

    TimeSpan Computers.IWakeOnLan.Timeout => WakeTimeout;

    public async Task<bool> HeartbeatAsync(
        CancellationToken cancellationToken = default)
    {
        var heartbeat = new ComputerHeartbeat(
            Assertion.NotNull(Computer.Id), Computer.HostName, null);

        return await heartbeat.PingAsync(cancellationToken);
    }

    [NotNull]
    public ComputerId ComputerId => Assertion.NotNull(Computer.Id);

    Task<bool> Computers.IWakeOnLan.SendWakeAsync(
        CancellationToken cancellationToken) =>
        Computer.SendWakeAsync(Computer, null, cancellationToken);

    public void Update(CancellationToken cancellationToken)
    {
        cancellationToken.TryThrowIfCancellationRequested();
        // Nothing happens before a runner exists except marking a queued scan that has a priority
        // timestamp as "Queued (Priority)". The Queued test reads the held ComputerScan, while the
        // timestamp comes from the freshly opened copy.
        if (!IsAlive) return;
        if (IsDisposed) return;
        if (Runner == null)
        {
            var scan = ComputerScanServer.Current.Open(ComputerScan.Id) ?? ComputerScan;
            if (string.Equals(ComputerScan.Stage, "Queued", StringComparison.OrdinalIgnoreCase))
            {
                if (scan.PriorityTimestamp.HasValue)
                {
                    if (scan.PriorityTimestamp.Value > DateTime.MinValue)
                    {
                        UpdateScanStage("Queued (Priority)");
                    }
                }
            }

            return;
        }

        var runner = Runner;
        // ReSharper disable once ConvertToLocalFunction
        var runnerDirectoryExists = new OnDemand<bool>(() => FileSystem.SafeDirectoryExists(runner.ExecPath));

        if (!global::QuabeNix.Runner.TargetServiceSettings.Current.DisableFileSystemWatcher &&
            !_stepFileWatcher.EnableRaisingEvents &&
            runnerDirectoryExists)
        {
            cancellationToken.TryThrowIfCancellationRequested();
            try
            {
                _stepFileWatcher.Path = runner.ExecPath;
                _stepFileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                // Don't let this prevent updating the scan's stage
            }
        }

        // Once the watcher is armed, the first time the runner directory disappears is taken as
        // the moment the connection was lost. Nothing here resets it.
        if (_stepFileWatcher.EnableRaisingEvents && _lastTimeWeWereConnected == DateTime.MinValue &&
            runnerDirectoryExists == false)
        {
            cancellationToken.TryThrowIfCancellationRequested();
            _lastTimeWeWereConnected = DateTime.Now;
        }

        using var connection = Data.DatabaseManager.Current.Connect();
        // Status is read before the transaction opens. The transaction is committed only on paths
        // that reach Commit; the not-running return below leaves it uncommitted.
        var status = runner.GetStatus();
        using var transaction = connection.BeginTransaction();

        // The stored scan is no longer running, for example after an abort elsewhere, so the
        // runner is stopped and nothing is written.
        if (ComputerScanDataManager.Current.GetIsRunning(ComputerScan.Id) == false)
        {
            runner.Cancel();
            return;
        }

        cancellationToken.TryThrowIfCancellationRequested();

        // Example: the directory vanishes at 10:00:00. An Update at 10:00:31 stores "Connection
        // Lost" with 0 percent, commits and cancels the runner.
        if (_lastTimeWeWereConnected > DateTime.MinValue && DateTime.Now - _lastTimeWeWereConnected > TimeSpan.FromSeconds(30))
        {
            cancellationToken.TryThrowIfCancellationRequested();
            ComputerScan.UpdateStatus("Connection Lost", 0, InstallingDotNet);
            ComputerScan = ComputerScanServer.Current.Open(ComputerScan.Id) ?? ComputerScan;
            transaction.Commit();
            runner.Cancel();
            return;
        }

        // Step text is ignored while Starting or Connecting. Because the conditional evaluates
        // only the chosen branch, no directory polling happens in those stages.
        var replacementText = status.Stage.IsOneOf(global::QuabeNix.Runner.RunnerStage.Starting, global::QuabeNix.Runner.RunnerStage.Connecting)
            ? string.Empty
            : ScannerStep;

        var stage = status.Stage.ToString();
        // The percent comes from the last step's CopyPercent, or 0 when there are no steps.
        var stagePercent = status.Steps.LastOrDefault()?.CopyPercent ?? 0;

        // Precedence: Starting comes first, then the display name while the runtime installs, then
        // the switch below.
        if (status.Stage == global::QuabeNix.Runner.RunnerStage.Starting)
        {
            cancellationToken.TryThrowIfCancellationRequested();
            stage = "Starting";
        }
        else if (InstallingDotNet)
        {
            cancellationToken.TryThrowIfCancellationRequested();
            stage = status.Stage.GetDisplay();
        }
        else
        {
            cancellationToken.TryThrowIfCancellationRequested();
            switch (status.Stage)
            {
                case global::QuabeNix.Runner.RunnerStage.Aborting:
                    stage = "Aborting";
                    break;
                // Saving and Successful both show as "Saving", unless the status carries an error;
                // then the error message itself becomes the stage.
                case global::QuabeNix.Runner.RunnerStage.Saving:
                case global::QuabeNix.Runner.RunnerStage.Successful:
                    stage = "Saving";
                    if (status.Error != null)
                    {
                        stage = status.Error.Message;
                    }

                    break;
                default:
                {
                    // The first time Running or Copying is seen while the computer is marked
                    // offline, a heartbeat write is started in the background. For every remaining
                    // stage, non-empty step text replaces the stage name.
                    if (status.Stage.IsOneOf(global::QuabeNix.Runner.RunnerStage.Running, global::QuabeNix.Runner.RunnerStage.Copying))
                    {
                        if (!Computer.IsOnline && !_isOnlineSet)
                        {
                            _isOnlineSet = true;
                            Threading.Tasks.FireAndForget(Task.Run(SetComputerHeartbeat, cancellationToken));
                        }

                        stage = "Running";
                    }

                    if (replacementText.IsNotEmpty())
                    {
                        stage = replacementText;
                    }

                    break;
                }
            }
        }

        // The scan is written only on a change, then reopened so the next comparison uses the
        // stored values.
        if (ComputerScan.Stage != stage || ComputerScan.StagePercent != stagePercent ||
            ComputerScan.InstallingDotNet != InstallingDotNet)
        {
            ComputerScan.UpdateStatus(stage, stagePercent, InstallingDotNet);
            ComputerScan = ComputerScanServer.Current.Open(ComputerScan.Id) ?? ComputerScan;
        }

        transaction.Commit();
    }

    public override void HardAbort([NotNull] TimeoutException timeoutError)
    {
        ContractPreconditions.ThrowOnArgumentIsNull(timeoutError, nameof(timeoutError));
        // After disposal this is a no-op. Otherwise it attaches scan details to the timeout's
        // Data, cancels the runner and records a server-side abort before the base handles it.
        if (IsDisposed) return;
        timeoutError.Data["Scan ID"] = ComputerScan.Id;
        timeoutError.Data["Computer"] = ComputerScan.ComputerId;
        timeoutError.Data["Stage"] = ComputerScan.Stage;
        timeoutError.Data["Runner Time"] = RunnerTime.ToString();
        timeoutError.Data["IsAlive"] = IsAlive;
        global::QuabeNix.Diagnostics.Log.Current.Debug(timeoutError);
        Runner?.Cancel();
        ComputerScan.ServerAbort(Error.Create(timeoutError));
        base.HardAbort(timeoutError);
    }

    /// <summary>
    /// Runs a separate runner that installs the runtime as SYSTEM with WMI. The scan runner is put
    /// back afterwards, so RunScanner can run again. A failure in Process marks the computer as
    /// requiring the runtime and disposes the scan runner; the install runner is disposed with the
    /// scan.
    /// </summary>
    private void InstallDotNet()
    {
        // Without credentials, a stored credentials error stops the install before any runner is
        // built.
        if (Credentials == null && Exception != null)
            throw Exception;

        InstallingDotNet = true;
        var runnerConfig = new Runner.RunnerConfig(Computer.HostName, RemoteRunnerName, SystemSettings.DotNetSettings.Current.InstallTimeout);
        runnerConfig.Authentication.RunAs = global::QuabeNix.Runner.RunAsUser.SystemWithWmi;
        runnerConfig.Authentication.SetCredentials(Credentials);
        // The scan runner's TargetOsInfo is read here, before Runner is replaced on the next
        // lines.
        runnerConfig.Steps.Add(new DotNetInstallStep(Runner?.TargetOsInfo));
        runnerConfig.Steps.Add(new DotNetBreadcrumbStep());
        var oldRunner = Runner;
        Runner = runnerConfig.CreateRunner();
        try
        {
            Runner.Process();
        }
        catch (Exception)
        {
            Computer.SetRequiresDotNet(Computer.Id);
            oldRunner?.Dispose();
            throw;
        }
        finally
        {
            InstallingDotNet = false;
        }

        // The install runner's error is captured before disposal and passed to Rethrow only after
        // the scan runner is restored.
        var exception = Runner.Error;
        Runner.Dispose();
        Runner = oldRunner;
        exception.Rethrow();
    }

    [NotNull]
    private ScannerStep InstallDotNetIfNeeded([NotNull] ScannerStep step)
    {
        // The scan runner reporting no steps is taken to mean the runtime is missing. If
        // installing is allowed, the scanner is rerun and its new step replaces the old one;
        // otherwise, or if the rerun still has no steps, DotNetNotInstalledException is thrown.
        if (Runner?.Error is global::QuabeNix.Runner.NoStepsException)
        {
            if (SystemSettings.DotNetSettings.Current.InstallAutomatically || ComputerScan.OverrideInstallDotNet)
            {
                InstallDotNet();
                var newStep = RunScanner();
                if (Runner?.Error is global::QuabeNix.Runner.NoStepsException)
                    throw new DotNetNotInstalledException(Runner?.Error);

                return newStep;
            }

            throw new DotNetNotInstalledException(Runner?.Error);
        }

        return step;
    }

    private void LogScanStart(string ipAddress)
    {
        ComputerServer.Current.LogScanStart(ComputerScan, ipAddress);
    }

    private bool GetComputerIsOnline()
    {
        bool isOnline;
        // Outcomes: with WOL on and a non-free license, an optional ping success returns true, and
        // otherwise the WolThread result decides. With only ping enabled, the ping result decides.
        // With neither, the computer is assumed online. Each wait blocks on Result.
        if (SystemSettings.ScanSettings.Current.TryWol &&
            License.ProductLicense.Current.IsNotFreeMode)
        {
            if (SystemSettings.ScanSettings.Current.UsePing)
            {
                // Ping it first to save time
                if (HeartbeatAsync().Result)
                {
                    return true;
                }
            }

            // Send WOL
            IsWaking = true;
            // IsWaking is true only while the wake request is awaited, and the finally block
            // clears it even if the wake throws.
            try
            {
                UpdateScanStage("Sending Wake");
                isOnline = WolThread.Value.AddAsync(this, CancellationToken).Result;
            }
            finally
            {
                IsWaking = false;
            }
        }
        else if (SystemSettings.ScanSettings.Current.UsePing)
        {
            return HeartbeatAsync().Result;
        }
        else
        {
            return true; //don't ping or send Wol
        }

        return isOnline;
    }

    public bool IsWaking { get; private set; }

    private void Process()
    {
        try
        {
            var ipHostEntry = global::QuabeNix.Runner.TargetNames.Lookup(Computer.HostName);
            if (SystemSettings.NetworkSettings.Current.TestMultipleAddressesEnabled)
            {
                // When enabled, narrows the lookup to a single responding address before the first
                // address is logged.
                ipHostEntry = global::QuabeNix.Runner.TargetNames.ResolveSingleOnlineAddress(ipHostEntry);
            }

            LogScanStart(ipHostEntry.AddressList.FirstOrDefault().AsString());

            // Offline computers are logged as finished, and the scanner never runs.
            if (!GetComputerIsOnline())
            {
                ComputerScan.LogScanFinished(ComputerScan, false, true);
                return;
            }

            var step = RunScanner();
            step = InstallDotNetIfNeeded(step);

            // One Update after the runner finishes records the final stage, using the runner's own
            // token.
            Update(Runner?.CancellationToken ?? default);

            // A runner error takes precedence; the step's error is used only when the runner has
            // none.
            var exception = Runner?.Error;
            if (exception == null)
            {
                if (step.Error.IsNotEmpty)
                {
                    exception = new ErrorException(step.Error);
                }
            }

            // Results are processed only when there is no error and the finished database file
            // exists.
            if (exception == null &&
                File.Exists(ComputerScan.FinishedDatabaseFilePath))
            {
                ComputerScan.ProcessScanResults(File.ReadAllBytes(ComputerScan.FinishedDatabaseFilePath));
            }

            if (exception != null)
            {
                ComputerScan.LogScanError(ComputerScan, exception);
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (OperationCanceledException error)
        {
            //ignore
            global::QuabeNix.Diagnostics.Log.Current.Ignore(error);
        }
        catch (Exception error)
        {
            // Errors are written to the scan only while the scan is alive; they are always logged
            // at debug level.
            if (IsAlive)
                ComputerScan.LogScanError(ComputerScan, error);

            global::QuabeNix.Diagnostics.Log.Current.Debug(error);
        }
        finally
        {
            // The start and finished databases are kept when debug logging is on.
            if (global::QuabeNix.Diagnostics.Log.Current.IsDebugEnabled == false)
            {
                FileSystem.TryDeleteFile(ComputerScan.StartDatabaseFilePath);
                FileSystem.TryDeleteFile(ComputerScan.FinishedDatabaseFilePath);
            }
        }
    }

    protected override void Run()
    {
        try
        {
            Process();
            var exception = Runner?.Error;
            if (Runner != null && exception != null)
            {
                global::QuabeNix.Diagnostics.Log.Current.Debug(exception,
                    $"Scan {ComputerScan.Id} failed on computer {Runner.Config.ResolvedHostName}");
                // A target-offline error marks the computer offline and saves it.
                if (exception is global::QuabeNix.Runner.TargetOfflineException)
                {
                    Computer.IsOnline = false;
                    Computer.Save();
                }
            }
        }
        catch (ThreadAbortException error)
        {
            // ResetAbort lets the thread continue, so LogFinished below still runs after an abort
            // during Process.
            Thread.ResetAbort();
            error.Data["ComputerScanId"] = ComputerScan.Id;
            error.Data["ComputerName"] = Computer.Name;
            global::QuabeNix.Diagnostics.Log.Current.Debug(error);
        }
        catch (Exception error)
        {
            error.Data["ComputerScanId"] = ComputerScan.Id;
            error.Data["ComputerName"] = Computer.Name;
            global::QuabeNix.Diagnostics.Log.Current.Error(error);
        }

        try
        {
            // LogFinished runs only while the scan is alive, whether or not Process failed.
            if (IsAlive)
                ComputerScan.LogFinished();
        }
        catch (ThreadAbortException error)
        {
            Thread.ResetAbort();
            error.Data["ComputerScanId"] = ComputerScan.Id;
            error.Data["ComputerName"] = Computer.Name;
            global::QuabeNix.Diagnostics.Log.Current.Debug(error);
        }
        catch (Exception error)
        {
            error.Data["ComputerScanId"] = ComputerScan.Id;
            error.Data["ComputerName"] = Computer.Name;
            global::QuabeNix.Diagnostics.Log.Current.Debug(error);
        }
    }

    /// <summary>
    /// Each call disposes Runner, replaces it with a new runner and clears the last step text.
    /// The start database has to be written before Process, so the scanner can read it.
    /// </summary>
    [NotNull]
    private ScannerStep RunScanner()
    {
        if (Credentials == null && Exception != null)
            throw Exception;

        var runnerConfig = new Runner.RunnerConfig(Computer.HostName, RemoteRunnerName, ComputerScan.ActualScanTimeout);
        // ScanAsLocalSystem chooses between running as SYSTEM and running under the credentials'
        // full SID, both via WMI.
        runnerConfig.Authentication.RunAs = SystemSettings.ScanSettings.Current.ScanAsLocalSystem
            ? global::QuabeNix.Runner.RunAsUser.SystemWithWmi
            : global::QuabeNix.Runner.RunAsUser.FullSidWithWmi;

        runnerConfig.Authentication.SetCredentials(Credentials);
        runnerConfig.Authentication.UseImpersonation = SystemSettings.NetworkSettings.Current.UseImpersonationWithRunner;
        var step = new ScannerStep(this);
        runnerConfig.Steps.Add(step);
        // The previous runner, such as a first attempt before a runtime install, is disposed
        // before being replaced.
        Runner?.Dispose();
        Runner = runnerConfig.CreateRunner();
        _scannerStep = string.Empty;

        var startDatabase = ComputerScan.CreateScanDatabase(Scanners);

        File.WriteAllBytes(ComputerScan.StartDatabaseFilePath, startDatabase.AsArray());

        Assertion.NotNull(Runner).Process();
        return step;
    }

    private void SetComputerHeartbeat()
    {
        try
        {
            ComputerDataManager.Current.SetHeartbeat(Computer.Id, true, null);
        }
        catch (Exception error)
        {
            global::QuabeNix.Diagnostics.Log.Current.Debug(error);
        }
    }

    private void SetScannerStep(string name)
    {
        // The greedy, unanchored pattern also matches full paths from polling. For example,
        // "step.a.b.txt" gives "a.b", which is then passed to UrlDecode. Names that do not match
        // leave the text unchanged.
        var match = Regex.Match(name, @"step\.(.+)\.txt");
        if (match.Success)
        {
            _scannerStep = match.Groups[1].Value.UrlDecode();
        }
    }

    private void StepFileCreated(object sender, FileSystemEventArgs e)
    {
        // This runs on the watcher's thread, so errors are logged as warnings instead of
        // propagating.
        try
        {
            SetScannerStep(e.Name);
        }
        catch (Exception error)
        {
            global::QuabeNix.Diagnostics.Log.Current.Warning(error);
        }
    }

    internal void UpdateScanStage(string stage)
    {
        // Writes only on a change, then reopens the scan so later comparisons see the stored
        // stage.
        if (ComputerScan.Stage != stage)
        {
            ComputerScan.UpdateStatus(stage);
            ComputerScan = ComputerScanServer.Current.Open(ComputerScan.Id) ?? ComputerScan;
        }
    }

    public void DisableFileSystemWatcher()
    {
        if (_stepFileWatcher != null)
        {
            _stepFileWatcher.EnableRaisingEvents = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // TrySwitch makes the cleanup run once. It uses the _runner field directly because the
            // Runner property throws once IsDisposed is set. The base Dispose always runs through
            // the finally block.
            if (disposing && IsDisposed.TrySwitch())
            {
                ComputerScanDataManager.Current.ScanAborted.Published -= DataManager_ScanAborted;
                _registeredCancellation.Dispose();
                _stepFileWatcher.Dispose();
                _runner?.Dispose();
                _runner = null;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
}
