// Replacement of the maker's QuabeNix framework: a worker of the service on its own background
// thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Service
{
    /// <summary>
    /// Waits the start delay, then while running: Execute when CanExecute allows, and wait the
    /// interval or until RunImmediately. An exception from a cycle is logged and the loop goes on.
    /// </summary>
    public abstract class ServiceThread
    {
        private static readonly List<ServiceThread> Running = new List<ServiceThread>();

        private readonly TimeSpan? _startDelay;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private Thread _thread;

        protected ServiceThread(TimeSpan interval, TimeSpan? startDelay = null)
        {
            Interval = interval;
            _startDelay = startDelay;
        }

        public static IEnumerable<ServiceThread> AllThreads
        {
            get
            {
                lock (Running)
                {
                    return Running.ToList();
                }
            }
        }

        public static T ResolveThread<T>() where T : ServiceThread => AllThreads.OfType<T>().First();

        protected bool IsRunning { get; private set; }

        protected CancellationToken StoppingToken => _stopping.Token;

        protected TimeSpan Interval { get; set; }

        protected void RunImmediately() => _wake.Set();

        protected virtual bool CanExecute() => true;

        protected abstract void Execute();

        protected virtual void Stopping()
        {
        }

        private string Name => GetType().Name;

        internal void Start()
        {
            IsRunning = true;
            lock (Running)
            {
                Running.Add(this);
            }
            // Unnamed: a worker may name its own thread, and a thread's name can be set only once.
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
            Log.Current.Info("Started thread " + Name);
        }

        internal void Stop()
        {
            IsRunning = false;
            _stopping.Cancel();
            try
            {
                Stopping();
            }
            catch (Exception e)
            {
                Log.Current.Warning(e);
            }
            _thread?.Join(TimeSpan.FromSeconds(30));
            lock (Running)
            {
                Running.Remove(this);
            }
            Log.Current.Info("Stopped thread " + Name);
        }

        /// <summary>
        /// One cycle of a running thread, for tests: Execute when CanExecute allows; true when
        /// Execute ran.
        /// </summary>
        internal bool RunCycle()
        {
            IsRunning = true;
            return Cycle();
        }

        private bool Cycle()
        {
            if (!CanExecute())
            {
                return false;
            }
            Execute();
            return true;
        }

        private void Loop()
        {
            if (_startDelay.HasValue && _stopping.Token.WaitHandle.WaitOne(_startDelay.Value))
            {
                return;
            }
            while (IsRunning)
            {
                try
                {
                    Cycle();
                }
                catch (OperationCanceledException) when (!IsRunning)
                {
                }
                catch (Exception e)
                {
                    Log.Current.Error(e, "Thread " + Name + " failed");
                }
                if (!IsRunning)
                {
                    break;
                }
                WaitHandle.WaitAny(new[] { _wake, _stopping.Token.WaitHandle }, Interval);
            }
        }
    }
}
