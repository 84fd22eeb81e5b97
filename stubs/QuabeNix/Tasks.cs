// Replacement of the maker's QuabeNix framework: background tasks whose failures are logged.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix
{
    public class Tasks
    {
        private static readonly HashSet<Action> Scheduled = new HashSet<Action>();

        /// <summary>
        /// Runs the action on the thread pool. Without multiple scheduling, an action that is
        /// still running is not started again; its running task is returned instead.
        /// </summary>
        public static Task Run(Action action, bool allowMultipleSchedule = true)
        {
            if (allowMultipleSchedule)
            {
                return Task.Run(action);
            }
            lock (Scheduled)
            {
                if (!Scheduled.Add(action))
                {
                    return Task.CompletedTask;
                }
            }
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    lock (Scheduled)
                    {
                        Scheduled.Remove(action);
                    }
                }
            });
        }

        public static void FireAndForget(Task task, bool logWarnings = false)
        {
            task.ContinueWith(done =>
            {
                var error = done.Exception?.GetBaseException();
                if (logWarnings)
                {
                    Log.Current.Warning(error);
                }
                else
                {
                    Log.Current.Error(error);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

namespace QuabeNix.ZALVOTOInventory.Threading
{
    /// <summary>
    /// Lets the service's own namespace write Threading.Tasks.FireAndForget while
    /// QuabeNix.Threading.Tasks is a namespace.
    /// </summary>
    internal sealed class Tasks : QuabeNix.Tasks
    {
    }
}

namespace QuabeNix.Threading.Tasks
{
    public static class TaskExtensions
    {
        public static void FireAndForget(this System.Threading.Tasks.Task task, bool logWarnings = false) => QuabeNix.Tasks.FireAndForget(task, logWarnings);
    }
}
