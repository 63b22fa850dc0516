/*
 * Wraps the Task Scheduler managed library to list, add, enable, disable and delete this program's
 * scheduled tasks. Each public method opens its own TaskService and disposes it before returning.
 * On scheduler version 1.2 or later the tasks live in the braretro-net folder. On older versions
 * they sit in the root folder and dots in names are replaced, so every lookup goes through
 * BraretroFolder and NormalizedName. AccessDeniedHandling decides whether access-denied errors
 * count as failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace Braretro.Cmd.Subscriptions
{
    public class TaskScheduler
    {
        /// <summary>
        /// Default folder name; the internal constructor can point at another folder, which changes
        /// where every method looks.
        /// </summary>
        private readonly string _folder = "braretro-net";
        public TaskScheduler() { }
        internal TaskScheduler(string folder)
        {
            _folder = folder;
        }
        public List<BraretroTask> ListBraretroTasks()
        {
            using (var tasks = new TaskService())
            {
                var folder = BraretroFolder(tasks);
                if (folder == null)
                {
                    return new List<BraretroTask>();
                }
                // Each task in the folder must have exactly one action, and it must be an
                // ExecAction, or Cast or Single throws; only that action's arguments are kept as
                // the command line.
                return folder.AllTasks
                    .Select(t => new {t, cmd = t.Definition.Actions.Cast<ExecAction>().Single().Arguments})
                    .Select(a => new BraretroTask(a.t.Name, a.t.Definition.Data, a.cmd, a.t.Enabled))
                    .ToList();
            }
        }

        private TaskFolder BraretroFolder(TaskService tasks)
        {
            if (IsModernTaskScheduler(tasks))
            {
                // Callers treat a null folder as meaning no tasks exist yet.
                return tasks.GetFolder(_folder);
            }
            return tasks.RootFolder;
        }

        public Task GetTask(string name)
        {
            using (var tasks = new TaskService())
            {
                return GetTask(name, tasks);
            }
        }

        public Return SuspendTask(Subscription sub)
        {
            return SetTaskEnabled(sub.TaskManagerTaskName, false);
        }

        public Return ResumeTask(Subscription sub)
        {
            return SetTaskEnabled(sub.TaskManagerTaskName, true);
        }

        public Return SetTaskEnabled(string name, bool enabled)
        {
            using (var tasks = new TaskService())
            {
                var task = GetTask(name, tasks);
                // A missing task is reported as not found rather than created.
                if (task == null)
                    return Return.Failed(Properties.Resources.SubscriptionNotFound);
                try
                {
                    task.Enabled = enabled;
                }
                catch (UnauthorizedAccessException e)
                {
                    return AccessDeniedHandling(name, e);
                }
                return Return.Success();
            }
        }

        public virtual Return AddTask(string name, string description, IEnumerable<string> args, bool runLoggedOut,
            long updateIntervalMinutes = 0L)
        {
            using (var tasks = new TaskService())
            {
                var folder = BraretroFolder(tasks);
                if (folder == null)
                    folder = tasks.RootFolder.CreateFolder(_folder);
                var task = GetTask(name, tasks);
                // An existing task's definition is reused and its triggers and actions are cleared
                // below, so adding again replaces the schedule rather than adding to it.
                var td = task == null ? tasks.NewTask() : task.Definition;
                Trigger trigger;
                if (updateIntervalMinutes <= 0)
                {
                    // Non-positive intervals give one run a day, starting from today's midnight.
                    trigger = new DailyTrigger(1);
                     //Hack for WTS.dotnet.core.win10-x64.release@latest that otherwise didn't start the task
                        trigger.StartBoundary = DateTime.Today;
                    
                }
                else //No start boundary will execute immediate when updates runs
                {
                    trigger = new TimeTrigger();
                    // For example, 90 gives a time trigger that repeats every 90 minutes starting
                    // now.
                    trigger.Repetition.Interval = TimeSpan.FromMinutes(updateIntervalMinutes);
                   
                    trigger.StartBoundary = DateTime.UtcNow; //https://msdn.microsoft.com/en-us/library/windows/desktop/aa383619(v=vs.85).aspx#starting_point_

                }
                 
                td.Triggers.Clear();
                trigger.Enabled = true;
                td.Triggers.Add(trigger);
                td.RegistrationInfo.Description = description;
                td.Data = null;
                var argstring = Braretro.Common.Shared.Util.ArgvToCommandLine(args);
                
                td.Actions.Clear();
                // The action runs the executable path from GetBraretroWPathForPersist, with the
                // arguments joined into one command line by ArgvToCommandLine.
                td.Actions.Add(new ExecAction(Util.GetBraretroWPathForPersist(), argstring));
                td.Settings.Enabled = true;
                try
                {
                    if (runLoggedOut)
                    {
                        RegisterAsLogoutRun(NormalizedName(tasks, name), this, folder, td);
                    }
                    else
                    {
                        RegisterUsersTask(NormalizedName(tasks, name), folder, td);
                    }
                    return Return.Success();
                }
                catch (UnauthorizedAccessException e)
                {
                    return AccessDeniedHandling(name, e);
                }
            }
        }

        private static Return AccessDeniedHandling(string name, UnauthorizedAccessException ex)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed to register task {0}. Error: {1}", name, ex);
            // Access denied counts as a failure only when running as administrator; otherwise the
            // error is logged and the call reports success.
            if (Braretro.Common.Shared.Util.IsAdmin())
                return
                    Return.Failed(Properties.Resources.SubscriptionInsufficientPermissions);
            return Return.Success();
        }

        protected static Task RegisterUsersTask(string name, TaskFolder folder, TaskDefinition td)
        {
            return folder.RegisterTaskDefinition(name, td);
        }

        protected virtual Task RegisterAsLogoutRun(string name, TaskScheduler scheduler, TaskFolder folder,
            TaskDefinition td)
        {
            // On 1.2 or later the task runs under the current Windows account with S4U logon and
            // the highest run level, so it can run without the user logged on and without a stored
            // password; older schedulers use the SYSTEM service account.
            if (IsModernTaskScheduler())
            {
                var sid = WindowsIdentity.GetCurrent().Name;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                return folder.RegisterTaskDefinition(name, td,
                    TaskCreation.CreateOrUpdate,
                    sid, null, TaskLogonType.S4U);
            }
            // Support for Windows XP                         
            return folder.RegisterTaskDefinition(name, td,
                TaskCreation.Create | TaskCreation.Update,
                "SYSTEM", null, TaskLogonType.ServiceAccount);
        }

        private string NormalizedName(TaskService tasks, string name)
        {
            if (IsModernTaskScheduler(tasks))
                return name;
            // For example, sub.name becomes sub dot name on older schedulers; every lookup and
            // delete applies the same mapping, so names stay consistent.
            return name.Replace(".", " dot ");
        }

        private Task GetTask(string name, TaskService tasks)
        {
            var folder = BraretroFolder(tasks);
            if (folder == null)
                return null;
            // The name comparison is exact and case-sensitive, and more than one match makes
            // SingleOrDefault throw.
            return folder.AllTasks.Where(t => t.Name == NormalizedName(tasks, name)).SingleOrDefault();
        }

        public virtual Return RemoveTask(string name)
        {
            var success = Return.Success();
            using (var tasks = new TaskService())
            {
                var folder = BraretroFolder(tasks);
                if (folder != null)
                {
                    try
                    {
                        // A FileNotFoundException from the delete is ignored, so the call can
                        // still succeed when the task is already gone.
                        folder.DeleteTask(NormalizedName(tasks, name), true);
                    }
                    catch (FileNotFoundException) // Doesn't work on 8.1
                    {
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        return AccessDeniedHandling(name, e);
                    }
                    //Attempts to remove the task folder if it empty. But it doesn't matter if it fails
                    //When later reinstalled the RegisterTask will again create a folder if non is present
                    try
                    {
                        // The folder is deleted only on 1.2 or later, where it belongs to this
                        // program alone; on older versions it is the shared root folder.
                        if (folder.AllTasks.Count() == 0 && IsModernTaskScheduler(tasks))
                            tasks.RootFolder.DeleteFolder(_folder);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        //ignore we just try to clean up after our selves
                    }
                }
            }
            return success;
        }

        public void DropAllBraretroTasks()
        {
            using (var tasks = new TaskService())
            {
                // On older schedulers the tasks sit in the shared root folder, so deleting
                // everything there is refused.
                if (!IsModernTaskScheduler(tasks))
                    throw new InvalidOperationException(
                        "This task scheduler version doesn't support sub folders,therefore cannot drop all tasks blindly. Version needed 2.0+. Actual version: " +
                        tasks.HighestSupportedVersion);
                var folder = BraretroFolder(tasks);
                if (folder != null)
                {
                    foreach (var task in folder.AllTasks)
                    {
                        // Every task is deleted first, because the folder is removed only after it
                        // has been emptied.
                        folder.DeleteTask(task.Name, true);
                    }
                    tasks.RootFolder.DeleteFolder(_folder);
                }
            }
        }

        public bool IsModernTaskScheduler()
        {
            using (var tasks = new TaskService())
            {
                return IsModernTaskScheduler(tasks);
            }
        }

        private bool IsModernTaskScheduler(TaskService tasks)
        {
            var taskSchedulerVersion = tasks.HighestSupportedVersion;
            // Version 1.2 and later count as modern: 1.1 gives false, while 1.2 and 2.0 give true.
            return taskSchedulerVersion.Major > 1 || (taskSchedulerVersion.Major == 1 && taskSchedulerVersion.Minor > 1);
        }

        /// <summary>
        /// A snapshot of a task taken when it is listed; CommandLine holds only the action's
        /// arguments, not the executable path, and Data is the task definition's data, which
        /// AddTask sets to null.
        /// </summary>
        public class BraretroTask
        {
            public readonly string Name;
            public readonly string Data;
            public readonly string CommandLine;
            public readonly bool IsEnabled;

            public BraretroTask(string name, string data, string commandLine, bool isEnabled)
            {
                this.Name = name;
                this.Data = data;
                this.CommandLine = commandLine;
                this.IsEnabled = isEnabled;
            }
        }
    }
}
