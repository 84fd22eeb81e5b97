/*
 * Queues and throttles remote command work, one step per target computer. When a started command
 * is published, CommandStarted builds a RemoteCommandStep for each existing computer of that
 * command and enqueues it. An aborted command aborts its queued and running steps. Execute, on the
 * ServiceThread base built with a one-second interval, disposes finished steps and starts queued
 * ones while fewer than MaxThreadCount run. All state is static, and every access takes the same
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuabeNix.Authentication;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
	internal class RemoteCommandRunner : ServiceThread
	{
		public RemoteCommandRunner()
			: base(TimeSpan.FromSeconds(1))
		{
		}

		private const int MaxThreadCount = 16;
		private static DateTime _lastCleanup = DateTime.MinValue;

		private static readonly Queue<RemoteCommandStep> _queuedSteps = new Queue<RemoteCommandStep>();

		private static readonly List<RemoteCommandStep> _runningSteps = new List<RemoteCommandStep>();
		/// <summary>
		/// Used here only as the lock object, shared by both event handlers and Execute.
		/// </summary>
		private static readonly Mutex _mutex = new Mutex();

		static RemoteCommandRunner()
		{
			RemoteCommandServer.Current.CommandStarted.Published += CommandStarted;
			RemoteCommandServer.Current.CommandAborted.Published += CommandAborted;
		}

		/// <summary>
		/// Aborted steps are not removed here; their IsAlive turns false. The next Execute then
		/// disposes running ones, and disposes queued ones when it dequeues them instead of
		/// starting them.
		/// </summary>
		private static void CommandAborted(RemoteCommandId remoteCommandId)
		{
			lock (_mutex)
			{
				_runningSteps.Where(item => item.Command.Id == remoteCommandId).ForEach(item => { item.Abort(); });

				_queuedSteps.Where(item => item.Command.Id == remoteCommandId).ForEach(item => { item.Abort(); });
			}
		}

		private static void CommandStarted(RemoteCommandId remoteCommandId)
		{
			lock (_mutex)
			{
				RemoteCommand remoteCommand = RemoteCommandServer.Current.Open(remoteCommandId);

				if (remoteCommand != null)
				{
					Credentials credentials = CredentialsServer.Current.Open(remoteCommand.CredentialsId);

					Credentials defaultUser = CredentialsServer.Current.OpenDefault();

					var openedCredentials = new Dictionary<CredentialsId, Credentials>();

					if (remoteCommand.CredentialsId != null)
					{
						openedCredentials[remoteCommand.CredentialsId] = credentials;
					}

					foreach (RemoteCommandComputer remoteCommandComputer in RemoteCommandComputerServer.Current.OpenAllRemoteCommand(remoteCommandId))
					{
						Computer computer = ComputerServer.Current.Open(remoteCommandComputer.ComputerId);
						if (computer != null)
						{
							// Credentials are picked in order: the command's own credentials, then
							// the computer's scan user, then the default credentials.
							Credentials loginCredentials = credentials;
							if (loginCredentials == null && computer.ScanUserId != null)
							{
								if (openedCredentials.ContainsKey(computer.ScanUserId))
								{
									loginCredentials = openedCredentials[computer.ScanUserId];
								}
								else
								{
									loginCredentials = CredentialsServer.Current.Open(computer.ScanUserId);
								}
							}
							if (loginCredentials == null)
							{
								loginCredentials = defaultUser;
							}

							// A failure to resolve LAPS credentials is kept and handed to the
							// step, which reports it as that computer's error. The other computers
							// still get their steps.
							Exception credentialsException = null;
							Credentials actualCredentials = null;
							try
							{
								actualCredentials = loginCredentials.UsesLaps ? ComputerServer.Current.GetActualCredentials(computer) : loginCredentials;
							}
							catch (Exception exception)
							{
								credentialsException = exception;
							}
							var step = new RemoteCommandStep(remoteCommand, remoteCommandComputer, computer, actualCredentials, credentialsException);
							_queuedSteps.Enqueue(step);
						}
					}
				}
			}
		}

		protected override void Execute()
		{
			lock (_mutex)
			{
				_runningSteps.RemoveWhere(x => !x.IsAlive).ForEach(x => x.Dispose());

				// For example, with 14 running and a queue of one aborted and three live steps,
				// the aborted one is disposed and two live ones start. The third waits for a later
				// run.
				while (_queuedSteps.IsNotEmpty() && _runningSteps.Count < MaxThreadCount)
				{
					RemoteCommandStep queuedStep = _queuedSteps.Dequeue();
					if (queuedStep.IsAlive)
					{
						queuedStep.Start();
						_runningSteps.Add(queuedStep);
					}
					else
					{
						queuedStep.Dispose();
					}
				}
			}
		}
	}
}
