/*
 * Every fifteen seconds while agents are enabled, drains the agent install queue, running installs
 * and uninstalls as tasks up to the configured maximum server threads. Each task loads the agent
 * and computer and publishes the install state. It tells an agent that has a public key to
 * uninstall or abort, allows key updates for fifteen minutes, saves the agent config to a temp
 * file and runs the step on the target with the computer's credentials. The stopping token cancels
 * running installs. Afterwards the published state goes back to None, with the exception attached
 * on error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Authentication;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Agent;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using QuabeNix.Runner;
using QuabeNix.Service;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
	internal sealed class InstallAgentThread : ServiceThread
	{
		static readonly TimeSpan ExecuteInterval = TimeSpan.FromSeconds(15);
		/// <summary>
		/// The default of the scan timeout setting acts as a floor, so a smaller configured scan
		/// timeout never shortens installs.
		/// </summary>
		static readonly TimeSpan MinimumInstallTimeout = TimeSpan.FromMinutes(PerformanceSettings.ScanTimeoutMinutesSetting.Property.DefaultValue);
		static readonly TimeSpan AllowPublicKeyUpdateInterval = TimeSpan.FromMinutes(15);

		[NotNull]
		IServerOutboundMessageQueue OutboundMessageQueue => AgentServer.OutboundMessageQueue;

		public InstallAgentThread()
			: base(ExecuteInterval)
		{
		}

		[NotNull]
		AgentServer AgentServer => AgentServer.Current;

		protected override bool CanExecute()
		{
			return AgentServer.Current.AreAgentsEnabled;
		}

		protected override void Execute()
		{
			var maxThreads = PerformanceSettings.Current.MaxServerThreads;
			var stepQueue = AgentServer.Current.InstallAgentQueue;
			var timeout = TimeSpan.FromMinutes(PerformanceSettings.Current.ScanTimeoutMinutes);
			if (timeout < MinimumInstallTimeout) timeout = MinimumInstallTimeout;

			// Start an X number of threads to handle the processing of
			// all the install queue requests.
			var inProgress = new List<Task>();

			// The loop ends only when the queue and the running set are both empty, so items
			// queued during a pass are handled in the same pass.
			while (inProgress.IsNotEmpty() || stepQueue.IsNotEmpty())
			{
				StoppingToken.TryThrowIfCancellationRequested();

				while (inProgress.Count < maxThreads && stepQueue.TryDequeue(out var step))
				{
					{
						var s = step;
						var task = Task.Run(() => Install(s, timeout, StoppingToken), StoppingToken);
						inProgress.Add(task);
					}

					StoppingToken.TryThrowIfCancellationRequested();
				}

				// Blocks until any task ends, whether it succeeded, faulted or was cancelled, and
				// frees its slot for the next dequeue.
				var completed = Task.WhenAny(inProgress).Result;
				inProgress.Remove(completed);
			}
		}

		void Install([NotNull] InstallAgentStep step, TimeSpan timeout, CancellationToken cancellationToken)
		{
			try
			{
				var agent = AgentDataManager.Current.Open(step.ComputerId);
				cancellationToken.TryThrowIfCancellationRequested();
				// A missing agent or computer record ends the install quietly, with no state
				// published.
				if (agent == null) return;

				var computer = ComputerServer.Current.Open(step.ComputerId);
				if (computer == null) return;

				try
				{
					AgentServer.PublishAgentInstallAction(step.ComputerId, step.InstallerState);
					cancellationToken.TryThrowIfCancellationRequested();

					// For an agent that already has a key, an uninstall sends an uninstall request
					// and an install sends an uninstall abort.
					if (agent.PublicKey != null)
						if (step.InstallerState == AgentInstallerState.Uninstalling)
							OutboundMessageQueue.Enqueue(new AgentUninstallRequest(agent.AgentId), agent);
						else if (step.InstallerState == AgentInstallerState.Installing)
							OutboundMessageQueue.Enqueue(new AgentUninstallAbort(), agent);

					cancellationToken.TryThrowIfCancellationRequested();
					AgentDataManager.Current.SetAllowPublicKeyUpdate(step.ComputerId, AllowPublicKeyUpdateInterval);
					cancellationToken.TryThrowIfCancellationRequested();

					// The step refers to this temp file, so the runner must finish before the
					// using block deletes it.
					using (var tempFile = TempFolder.User.Process.GetTempFileName(true))
					{
						step.ConfigFile = tempFile.Info;

						AgentServer.GetConfigFile(step.ComputerId).Save(tempFile.FullName);
						cancellationToken.TryThrowIfCancellationRequested();

						var credentials = ComputerServer.Current.GetActualCredentials(computer);
						cancellationToken.TryThrowIfCancellationRequested();

						var computerName = TargetNames.Lookup(computer.HostName).HostName;
						cancellationToken.TryThrowIfCancellationRequested();

						var runnerConfig = new RunnerConfig(computerName, nameof(InstallAgentStep), timeout);
						runnerConfig.Authentication.SetCredentials(credentials);
						runnerConfig.Steps.Add(step);
						cancellationToken.TryThrowIfCancellationRequested();

						// When debugging against the local machine, copy the config file directly.
						if (AppInfo.IsDebug && System.Diagnostics.Debugger.IsAttached &&
						    new TargetHostName(computerName).Equals(Environment.MachineName))
						{
							// Debug shortcut: the config is copied straight into the local agent's
							// folder and no runner is started; the finally block still resets the
							// state.
							var destFile = Environment.ExpandEnvironmentVariables(@"%ProgramData%\QuabeNix\ZALVOTO Inventory Agent\" + Environment.MachineName + ".Config.xml");
							tempFile.Info.CopyTo(destFile, true);
							return;
						}

						// Create software installer, passing in step.
						using (var runner = runnerConfig.CreateRunner())
						{
							void Cancel() => runner.Cancel();

							using (cancellationToken.Register(Cancel))
							{
								runner.Process();
								// Cancellation is checked before the runner's own error, so a
								// stopped run is logged as ignored rather than as an error.
								cancellationToken.ThrowIfCancellationRequested();
								runner.Error.Rethrow();

								// Only an uninstall that ran without error marks the agent uninstalled.
								if (step.InstallerState == AgentInstallerState.Uninstalling)
									AgentDataManager.Current.SetUninstalled(agent);
							}
						}
					}
				}
				finally
				{
					// On cancellation this throws first, which skips the abort message and the
					// reset to None.
					cancellationToken.ThrowIfCancellationRequested();

					// After every uninstall attempt, an agent with a key is sent an abort, whether
					// or not the uninstall succeeded.
					if (agent.PublicKey != null && step.InstallerState == AgentInstallerState.Uninstalling)
						OutboundMessageQueue.Enqueue(new AgentUninstallAbort(), agent);

					AgentServer.PublishAgentInstallAction(step.ComputerId, AgentInstallerState.None);
				}
			}
			catch (OperationCanceledException e)
			{
				Log.Current.Ignore(e);
			}
			catch (Exception e)
			{
				Log.Current.Error(e);
				// Publishes None again, this time with the exception, so the error can be reported
				// for that computer.
				AgentServer.PublishAgentInstallAction(step.ComputerId, AgentInstallerState.None, e);
			}
		}
	}
}
