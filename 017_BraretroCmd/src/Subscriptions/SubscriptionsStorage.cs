/*
 * Persists subscriptions as JSON, with one file for the all-users scope and one for the current
 * user, and keeps each subscription's scheduled update task in step through a TaskScheduler. Every
 * change loads the whole file into the nested repo, replaces or drops the entry with the same id,
 * and rewrites the file. Reads combine the file contents with the scheduler's task list so that
 * Enabled reflects the live task. RegisterUpdateTask turns a subscription's interval into an added
 * or removed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Braretro.Cmd.AddRemoveProgram;
using Braretro.Cmd.Properties;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace Braretro.Cmd.Subscriptions
{
    public class SubscriptionsStorage
    {
        private readonly TaskScheduler _scheduler;
        public SubscriptionsStorage() : this(new TaskScheduler())
        {
        }

        /// <summary>
        /// Accepting the scheduler lets callers pass a subclass, since AddTask, RemoveTask and
        /// RegisterAsLogoutRun are overridable.
        /// </summary>
        public SubscriptionsStorage(TaskScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        public Return Save(Subscription sub)
        {
            try
            {
                // The subscription's scope flag picks which file is read and rewritten; any
                // exception, including a failed write, becomes a failed Return carrying its
                // message.
                var repo = LoadSubscriptions(sub.AllUsers);
                repo.AddOrUpdate(sub);
                SaveRepo(repo, sub.AllUsers);
                return Return.Success();
            }
            catch (Exception ex)
            {
                return Return.Failed(ex.Message);
            }
        }

        public Return RemoveSubscription(SubscriptionId id)
        {
            var subResult = LoadSubscription(id);
            if (subResult.IsFailure)
            {
                //trying to remove the task anyway
                var taskManagerTaskName = Subscription.GetTaskManagerTaskName(id, AllUsers.Enabled);
                AddRemoveProgramService.RemoveEntry(taskManagerTaskName, AllUsers.Enabled);
                _scheduler.RemoveTask(taskManagerTaskName);
                return subResult.AsFailed();
            }
            return RemoveSubscription(subResult.Value);
        }

        public Return RemoveSubscription(Subscription sub)
        {
            // The task is removed before the file is touched, so if removal fails the stored entry
            // stays and the scheduler's failure is returned.
            var ret = _scheduler.RemoveTask(sub.TaskManagerTaskName);
            if (ret.IsFailure)
                return ret.AsFailed();
            var repo = LoadSubscriptions(sub.AllUsers);

            repo.Remove(sub);
            SaveRepo(repo, sub.AllUsers);
            return Return.Success();
        }

        public Return<Subscription> LoadSubscription(SubscriptionId name)
        {
            try
            {
                var allUsers = ListSubscriptions();
                var query = allUsers.Where(s => s.Id.Equals(name));
                Subscription s = null;
                // Matches may come from both scopes; the loop stops at the first match whose scope
                // equals AllUsers.Enabled, and otherwise the last match is kept.
                foreach (var sub in query)
                {
                    s = sub;
                    if (s.AllUsers == AllUsers.Enabled)
                        break;
                }
                if (s == null)
                    return (Return<Subscription>)Return.Failed(Resources.SubscriptionNotFound, name);
                // Refreshes Enabled from the task itself; when no task is found, the value
                // CheckStatus set during listing stays.
                var task = _scheduler.GetTask(s.TaskManagerTaskName);
                if (task != null)
                {
                    s.Enabled = task.Enabled;
                }
                return s;
            }
            catch (JsonException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed deserializing subscription: {0} {1}", name, e);
                return (Return<Subscription>)Return.Failed(Resources.SubscriptionDeserializeError, name);
            }
        }

        public List<Subscription> ListSubscriptions()
        {
            // All-users subscriptions are always listed; per-user ones are appended only when
            // AllUsers.Enabled is false.
            var subs = ListSubscriptions(true);
            if (!AllUsers.Enabled)
                subs.AddRange(ListSubscriptions(false));
            return subs;
        }

        public List<Subscription> ListSubscriptions(bool allUsers)
        {
            var subs = LoadSubscriptions(allUsers).Subscriptions;
            var tasks = _scheduler.ListBraretroTasks();
            return CheckStatus(subs.ToList(), tasks);
        }

        public Return SuspendSubscription(Subscription sub)
        {
            // Only an enabled subscription reaches the scheduler, so suspending one whose task is
            // missing or disabled succeeds without touching the scheduler.
            if (sub.Enabled)
                return _scheduler.SuspendTask(sub);
            // suspending when it is already suspended, is as easy as suspending
            return Return.Success();
        }

        /// <summary>
        ///     Returns if the subscription exitst
        /// </summary>
        public bool Exists(SubscriptionId name)
        {
            return LoadSubscription(name).IsSuccess;
        }

        /// <summary>
        /// Within this class the name SubscriptionRepo means this private file wrapper, not the
        /// repo entry type of the same name in this namespace; it holds the list serialized under
        /// subscriptions.
        /// </summary>
        [DataContract]
        private class SubscriptionRepo
        {
            [DataMember(Name = "subscriptions")] private IEnumerable<Subscription> _subscriptions;

            public SubscriptionRepo()
            {
                _subscriptions = Enumerable.Empty<Subscription>();
            }

            public SubscriptionRepo(IEnumerable<Subscription> subscriptions)
            {
                _subscriptions = subscriptions.ToList();
            }


            public IEnumerable<Subscription> Subscriptions
            {
                get
                {
                    if (_subscriptions == null)
                        return Enumerable.Empty<Subscription>();
                    return _subscriptions;
                }
            }

            public static SubscriptionRepo TryFromJson(string jsonString)
            {
                try
                {
                    return JsonConvert.DeserializeObject<SubscriptionRepo>(jsonString);
                }
                catch (JsonException e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                        "Invalid json detected: Either another task was added to the braretro folder." +
                        "Or on Windows XP we listed a non braretro task. {0}", e);
                    return null;
                }
            }

            public string ToJsonString()
            {
                return JsonConvert.SerializeObject(this);
            }

            public bool Remove(Subscription sub)
            {
                var old = _subscriptions;
                // Returns true only if at least one entry with the same id was dropped.
                var newSubs = _subscriptions.Where(s => !Equals(s.Id, sub.Id)).ToList();
                _subscriptions = newSubs;
                return old.Count() > newSubs.Count;
            }

            public void AddOrUpdate(Subscription sub)
            {
                // Any entry with the same id is dropped and the new one is appended, so an updated
                // subscription moves to the end of the list.
                var withoutid = _subscriptions.Where(s => !Equals(s.Id, sub.Id)).ToList();
                _subscriptions = withoutid.Concat(new[] {sub});
            }
        }

        private SubscriptionRepo LoadSubscriptions(bool allUsers)
        {
            var path = Paths.Current.SubscriptionsFile(allUsers);
            if (LongFile.FileExists(path))
            {
                // A missing file, or one that fails to parse, yields an empty repo, so a following
                // SaveRepo writes only the entries added since.
                return SubscriptionRepo.TryFromJson(File.ReadAllText(path, Encoding.UTF8))
                       ?? new SubscriptionRepo();
            }
            return new SubscriptionRepo();
        }

        private void SaveRepo(SubscriptionRepo repo, bool allUsers)
        {
            var path = Paths.Current.SubscriptionsFile(allUsers);
            // The directory is created first so that the first save in a scope works.
            LongFile.CreateDirectory(Path.GetDirectoryName(path), true);
            var jsonstring = repo.ToJsonString();
            File.WriteAllText(path, jsonstring, Encoding.UTF8);
        }


        private List<Subscription> CheckStatus(List<Subscription> subscriptions, List<TaskScheduler.BraretroTask> tasks)
        {
            // Task names must be distinct for ToDictionary; subscriptions with no matching task
            // are marked disabled.
            var dict = tasks.ToDictionary(t => t.Name, t => t.IsEnabled);
            foreach (var s in subscriptions)
            {
                bool val;
                if (dict.TryGetValue(s.TaskManagerTaskName, out val))
                {
                    s.Enabled = val;
                }
                else
                    s.Enabled = false;
            }
            return subscriptions;
        }

        public Return RegisterUpdateTask(Subscription sub)
        {
            // An interval of zero means no schedule: the task is removed, and a removal failure is
            // only logged, so the call still succeeds.
            if (sub.UpdateIntervalMinutes == 0)
            {
                var ret = _scheduler.RemoveTask(sub.TaskManagerTaskName);
                if (ret.IsFailure)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info,
                        "Failed removing task for subscription: {0} {1}", sub.TaskManagerTaskName,
                        ret.ErrorMsg);
                }
                return Return.Success();
            }

            // The task runs the subscription update command for this id; for example, id foo with
            // AllUsers false yields the arguments subscription update foo.
            var args = new List<string> { "subscription", "update", sub.Id.ToString() };
            if (sub.AllUsers)
            {
                // All-users tasks also get the root directory as an option named after
                // EnvVars.TURBOROOT, and AllUsers becomes AddTask's run-logged-out flag.
                args.Add("--" + EnvVars.TURBOROOT+"=" + Paths.Current.RootDir);
            }
            return _scheduler.AddTask(sub.TaskManagerTaskName, sub.Description, args, sub.AllUsers, sub.UpdateIntervalMinutes);
        }
    }
}
