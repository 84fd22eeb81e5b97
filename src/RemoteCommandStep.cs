/*
 * Runs one remote command on one computer and reports the result for that computer. Start launches
 * Run on a background thread, which may wake the computer first and then builds a runner whose
 * only step is this object. PrepareCopy supplies the files to push, GetCommandText the fixed
 * command that executes script.cmd, and Verify receives the outcome. Abort clears IsAlive, which
 * stops Verify and the final report, and RemoteCommandRunner disposes the step once IsAlive is
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Agent;
using QuabeNix.Authentication;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Agent;
using QuabeNix.ZALVOTOInventory.Computers;
using QuabeNix.Preferences;
using QuabeNix.Runner;
using QuabeNix.Service;
using QuabeNix.Threading;
using QuabeNix.Variables;

namespace QuabeNix.ZALVOTOInventory
{
	internal sealed class RemoteCommandStep : IRemoteStep, IStep, IWakeOnLan, ICondition, IDisposable
	{
		private static readonly TimeSpan WakeTimeout = TimeSpan.FromMinutes(5);
		/// <summary>
		/// These are the file names used on the target. script.cmd is the entry point
		/// GetCommandText runs, and it in turn calls command.cmd or PowerShell.
		/// </summary>
		private const string UserPsFile = "command.ps1";
		private const string CommandFile = "command.cmd";

		[LocalizationRequired(false)]
		private const string ScriptFile = "script.cmd";

		[LocalizationRequired(false)]
		internal const string CustomParameters = "parameters.txt";

		[NotNull]
		private readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

		[NotNull]
		private readonly RemoteCommandComputer _commandComputer;

		[NotNull]
		private readonly Computer _computer;

		/// <summary>
		/// Starts true and is set false only by Verify when a success code list rejects the return
		/// code.
		/// </summary>
		private bool _isSuccessful = true;

		private string _output = String.Empty;
		private int _returnCode;

		[CanBeNull]
		private IRunner _runner;

		internal RemoteCommandStep([NotNull] RemoteCommand command, [NotNull] RemoteCommandComputer commandComputer, [NotNull] Computer computer, [CanBeNull] Credentials credentials, [CanBeNull] Exception ex)
		{
			Command = command;
			_commandComputer = commandComputer;
			_computer = computer;
			Exception = ex;
			Credentials = credentials;
			IsAlive = true;
		}

		[CanBeNull]
		private Credentials Credentials { get; }

		[CanBeNull]
		private Exception Exception { get; }

		[NotNull]
		public RemoteCommand Command { get; }

		[NotNull]
		public ComputerId ComputerId => Assertion.NotNull(_computer.Id);

		TimeSpan IWakeOnLan.Timeout => WakeTimeout;

		internal bool IsAlive { get; private set; }

		INestingStep IStep.NestedStepContainer { get; set; }

		public bool CanRun(IRunner runner, out string reasonForFailure, out string outputLog)
		{
			reasonForFailure = String.Empty;
			outputLog = String.Empty;
			return true;
		}

		IEnumerable<ICondition> IStep.Conditions
		{
			get
			{
				yield return this;
			}
		}

		/// <summary>
		/// PowerShell mode throws when the target reports no PowerShell version; command prompt
		/// mode always passes.
		/// </summary>
		public ITestResult Test(ITargetInfo target)
		{
			if ((Command.Mode == RemoteCommandMode.PowerShell) && (target.InstalledSoftware.PowerShellVersion == PowerShellVersion.None))
			{
				throw new PowerShellVersionUnsupportedException();
			}
			return TestResult.Passed();
		}

		public bool RequiresTarget => true;

		public bool IsEnabled => true;

		public bool RequiresInitialize => false;

		public string GetCommandText(ITargetInfo e)
		{
			return "cmd.exe  /c script.cmd";
		}

		public int? CodePage => 65001;

		public StepErrorMode ErrorMode
		{
			get
			{
				return StepErrorMode.Ignore;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public void PrepareCopy(IFileCopy target)
		{
			// Add CHCP before everything to ensure command output is correct encoding
			string command = String.Format(@"@%systemroot%\System32\chcp {0}>nul && ", CodePage);

			// Variables in the user's command are expanded on this machine before it is written.
			// Command prompt text also gets @echo off, so the commands themselves are not echoed
			// into the output.
			string commandBlock = Variables.Variables.Current.Expand(Command.Command, false, null);
			if (Command.Mode == RemoteCommandMode.CommandPrompt)
			{
				commandBlock = "@echo off" + Environment.NewLine + commandBlock;
			}
			TempFile commandFile = TempFolder.User.Process.GetTempFileName(true);
			File.WriteAllText(commandFile.FullName, commandBlock);

			// Command prompt mode pushes the text as command.cmd and calls it. PowerShell mode
			// pushes it as command.ps1, together with the error-handling wrapper and a
			// parameters.txt holding that file name, and runs PowerShell with the wrapper's
			// parameters.
			switch (Command.Mode)
			{
				case RemoteCommandMode.CommandPrompt:
					target.AddFileToPush(commandFile, CommandFile);
					command += " @command.cmd";
					break;
				case RemoteCommandMode.PowerShell:
					TempFile userCommandParametersFile = TempFolder.User.Process.GetTempFileName(true);
					TempFile wrapperFile = TempFolder.User.Process.GetTempFileName(true);
					File.WriteAllText(wrapperFile.FullName, PowerShellErrorHandlingWrapper.Current.Script);
					string commandParameters = UserPsFile + Environment.NewLine;
					File.WriteAllText(userCommandParametersFile.FullName, commandParameters);
					if (PowerShellSettings.Current.InstallZalvotoCertOnDemand)
					{
						PowerShellErrorHandlingWrapper.Current.PrepareCertFile(target);
					}
					target.AddFileToPush(commandFile, UserPsFile);
					target.AddFileToPush(wrapperFile, "Error Handling Wrapper.ps1");
					command += @"%systemroot%\System32\WindowsPowerShell\V1.0\PowerShell.exe " + PowerShellErrorHandlingWrapper.Current.GetParametersWith_Command(PowerShellSettings.Current.InstallZalvotoCertOnDemand);
					target.AddFileToPush(userCommandParametersFile, CustomParameters);
					break;
			}

			// script.cmd holds the single combined line. In command prompt mode it reads
			// @%systemroot%\System32\chcp 65001>nul &&  @command.cmd, so the code page is switched
			// to UTF-8 before the command runs.
			TempFile scriptFile = TempFolder.User.Process.GetTempFileName(true);
			File.WriteAllText(scriptFile.FullName, command);
			target.AddFileToPush(scriptFile, ScriptFile);
		}

		public RunAsUser? RunAs => null;

		public string Title => "Remote Command";

		/// <summary>
		/// Nothing is recorded once the step is aborted. The return code fails the step only on a
		/// non-free license with a non-empty success list: with codes {0, 3010}, a return of 1
		/// fails, while an empty list accepts any code.
		/// </summary>
		public void Verify(IRunner runner, IStepStatus output)
		{
			if (IsAlive)
			{
				_returnCode = output.ReturnCode.AsInt();
				if (ProductLicense.Current.IsNotFreeMode && Command.SuccessCodes.IsNotEmpty() && !Command.SuccessCodes.Contains(_returnCode))
				{
					_isSuccessful = false;
				}
				// A nonzero code or empty output gets a header first. Code 2 with output x yields
				// Return code: 2, two newlines, then x; code 0 with output keeps just the output.
				if (output.ReturnCode != 0 || output.Output.IsEmpty())
				{
					_output = "Return code: {0}{1}{1}".FormatWith(output.ReturnCode, Environment.NewLine);
				}
				_output += output.Output;
				if (output.ReturnCode == 37106)
				{
					throw new PowerShellErrorPSSecurityException();
				}
			}
		}

		public bool IgnoreOutput => false;

		public async Task<bool> HeartbeatAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			return await new ComputerHeartbeat(ComputerId, _computer.HostName, null).PingAsync(cancellationToken);
		}

		Task<bool> IWakeOnLan.SendWakeAsync(CancellationToken cancellationToken)
		{
			return Computer.SendWakeAsync(_computer, null, cancellationToken);
		}

		/// <summary>
		/// Cancelling the token ends a pending wake-on-LAN wait, and the runner is cancelled if it
		/// already exists. Clearing IsAlive keeps Run from reporting a result.
		/// </summary>
		public void Abort()
		{
			CancellationTokenSource.SafeCancel();
			_runner?.Cancel();
			IsAlive = false;
		}

		/// <summary>
		/// Every failure, including a stored credentials exception, becomes the Error passed to
		/// Finish rather than escaping the background thread.
		/// </summary>
		private void Run()
		{
			Error error = Error.Empty;
			try
			{
				// A failure to get the credentials is recorded as this computer's error.
				if (Credentials == null && Exception != null)
				{
					throw Exception;
				}

				if (AgentDataManager.Current.GetAgentStatus(ComputerId) == AgentStatus.External)
				{
					throw new AgentOperationNotSupportedException("Remote commands not yet supported by External agents");
				}

				// Wake-on-LAN is tried only on a non-free license, when the command asks for it
				// and the computer does not answer a ping. The thread then blocks until
				// WolThread's task finishes or Abort cancels the token, which throws and is caught
				// below.
				if (ProductLicense.Current.IsNotFreeMode && Command.WakeOnLan)
				{
					if (!HeartbeatAsync().Result)
					{
						ServiceThread.ResolveThread<WolThread>().AddAsync(this, CancellationTokenSource.Token).Wait(CancellationTokenSource.Token);
					}
				}

				var config = new RunnerConfig(_computer.HostName, "ZALVOTOInventoryRemoteCommand", Command.Timeout);
				config.Authentication.SetCredentials(Credentials);
				config.Steps.Add(this);
				_runner = config.CreateRunner();
				// Abort may have run since the runner was created; in that case processing is
				// skipped.
				if (IsAlive)
				{
					_runner?.Process();
				}
				Exception resultException = _runner?.Error;
				if (resultException != null)
				{
					error = Error.Create(resultException);
				}
			}
			catch (Exception ex)
			{
				error = Error.Create(ex);
			}
			// Reports at most once, and not at all after Abort.
			if (IsAlive)
			{
				RemoteCommandComputerServer.Current.Finish(_commandComputer.Id, _isSuccessful, _output, _returnCode, error);
				IsAlive = false;
			}
		}

		internal void Start()
		{
			Threads.StartBackgroundThread(Run, "Remote Command {0} {1}".FormatWith(Command.Id, _commandComputer.Id));
		}

		public void Dispose()
		{
			_runner?.Dispose();
			_runner = null;
		}
	}
}
