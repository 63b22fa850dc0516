using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{
#pragma warning disable 1591
    /// <summary>
    /// Shared event trigger for when the program is exiting gracefully
    /// </summary>
    public static class ProgramExitTriggers
    {
        /// <summary>
        /// Delegate for the AppFinished event type
        /// </summary>
        public delegate void AppFinished();

        /// <summary>
        /// List of registered tasks needed to complete before process exit
        /// </summary>
        private static readonly List<Task> _startedBackgroundTask = new List<Task>();

        /// <summary>
        /// Event none can blockingly wait for before application complete
        /// </summary>
        public static event AppFinished Event;

        /// <summary>
        /// Wait on async tasks before process exits, otherwise process crashes when async
        /// operations execute after process has terminated
        /// </summary>
        /// <param name="toComplete"></param>
        public static void AddIncompleteTask(Task toComplete)
        {
            // Locked because tasks may be registered from several threads.
            lock (_startedBackgroundTask)
            {
                _startedBackgroundTask.Add(toComplete);
            }
        }

        /// <summary>
        /// Waits inside the lock, so a task that registers another task from another thread will
        /// block until this finishes.
        /// </summary>
        public static void TestOnlyCompleteTasks()
        {
            lock (_startedBackgroundTask)
            {
                foreach (Task task in _startedBackgroundTask)
                {
                    task.Wait();
                }

                _startedBackgroundTask.Clear();
            }
        }

        /// <summary>
        /// Raises the registered exit events once and clears them
        /// </summary>
        public static void TriggerEvents()
        {
            try
            {
                // The handlers are taken and cleared before being run, so a second call runs
                // nothing and handlers added during the run wait for the next call.
                AppFinished localEvent = Event;
                Event = null;
                if (localEvent != null)
                    localEvent();
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error,
                    "Error during shutdown sequence", e.Message, e.StackTrace);
            }
        }
    }
#pragma warning restore 1591
}
