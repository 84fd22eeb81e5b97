/*
 * Base for scans that each run on their own background thread. Subclasses supply Name and Run, and
 * Start launches Run on a thread named after the scan. IsAlive is true from construction until Run
 * returns or the cancellation token fires. Cancel only signals the token, while HardAbort also
 * aborts the thread, and the abort is reset in the thread so it does not spread. ScanQueue is one
 * static round-robin queue shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using QuabeNix.Containers;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
	internal abstract class RunningScanBase : IDisposable
	{
		[NotNull]
		protected abstract string Name { get; }

		protected abstract void Run();

		[NotNull]
		readonly OneTimeSwitch IsDisposed = new OneTimeSwitch();

		[NotNull]
		readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

		CancellationTokenRegistration _registeredCancellation;

		public static readonly RoundRobinQueue<RunningScanBase> ScanQueue = new RoundRobinQueue<RunningScanBase>();

		protected RunningScanBase()
		{
			IsAlive = true;
			// Cancelling marks the scan not alive right away, even while Run is still executing.
			_registeredCancellation = CancellationToken.Register(() =>
			{
				IsAlive = false;
			});
		}

		public CancellationToken CancellationToken => CancellationTokenSource.Token;

		public virtual bool IsAlive { get; private set; }

		protected DateTime? RunnerStarted { get; set; }
		/// <summary>
		/// Reads as zero until a subclass sets RunnerStarted.
		/// </summary>
		public TimeSpan RunnerTime => RunnerStarted.Elapsed() ?? TimeSpan.Zero;

		public void Cancel()
		{
			CancellationTokenSource.SafeCancel();
		}

		[CanBeNull]
		Thread RunnerThread { get; set; }

		public virtual void HardAbort([NotNull] TimeoutException timeoutError)
		{
			timeoutError.ThrowOnArgumentIsNull("timeoutError");
			try
			{
				CancellationTokenSource.SafeCancel();
				if (RunnerThread != null)
				{
					RunnerThread.Abort();
				}
			}
			catch (Exception e)
			{
				Log.Current.Warning(e);
			}
		}

		internal void Start()
		{
			var name = "Scan Processor : " + Name;
			RunnerThread = Threads.StartBackgroundThread(RunnerThreadExecute, name);
		}

		void RunnerThreadExecute()
		{
			try
			{
				Run();
			}
			catch (ThreadAbortException)
			{
				// Resetting the abort stops it from being rethrown when the handler ends; the
				// finally block still clears IsAlive.
				Thread.ResetAbort();
			}
			catch (Exception e)
			{
				Log.Current.Error(e);
			}
			finally
			{
				IsAlive = false;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			// TrySwitch lets disposal happen once; later calls, and calls with disposing false, do
			// nothing.
			if (disposing && IsDisposed.TrySwitch())
			{
				CancellationTokenSource.Dispose();
				_registeredCancellation.Dispose();
				RunnerThread = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
