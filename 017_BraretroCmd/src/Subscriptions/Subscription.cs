/*
 * Models one subscription as a record that Json.NET reads and writes through its DataMember names.
 * It holds a list of repos, a device key split into Domain and BraretroUser, timestamps and an
 * update interval. Id and Repos wrap private fields: Id converts between SubscriptionId and its
 * string form, and replacing Repos stamps Updated with the current UTC time. TaskManagerTaskName
 * and Description derive scheduler-facing strings from the id. Enabled is not serialized; the
 * storage code fills it in from the live scheduled task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Subscriptions
{
    [DataContract]
    public class Subscription
    {
        [DataMember(Name = "allUsers")]
        public bool AllUsers;

        [DataMember(Name = "created")]
        public DateTime Created;

        [DataMember(Name = "domain")]
        public string Domain;

        [DataMember(Name = "id")]
        private string _id;

        [DataMember(Name = "repos")]
        private List<SubscriptionRepo> _repos;

        [DataMember(Name = "updated")]
        public DateTime Updated;

        [DataMember(Name = "braretroUser")]
        public string BraretroUser;

        /// <summary>
        /// This field has no DataMember of its own, so it reaches JSON only through the
        /// UpdateIntervalMinutes property, which is serialized as updateIntervalMinutes.
        /// </summary>
        public long _updateIntervalMinutes;

        public string TaskManagerTaskName
        {
            // The all-users flag changes the name, so the same id in the two scopes maps to two
            // different scheduled tasks.
            get { return GetTaskManagerTaskName(Id, AllUsers); }
        }

        public string Description
        {
            get { return string.Format(Properties.Resources.SubscriptionTaskDescription, Id); }
        }

        public DeviceKeyId DeviceKeyId
        {
            // Each read builds a new key with an unspecified namespace, so changing the returned
            // object does not change this subscription; assign the property to store Domain and
            // User.
            get { return new DeviceKeyId(Domain, Images.Namespace.Unspecified, BraretroUser); }
            set
            {
                Domain = value.Domain;
                BraretroUser = value.User;
            }
        }

        public SubscriptionId Id
        {
            get { return new SubscriptionId(_id); }
            set { _id = value.ToString(); }
        }

        public List<SubscriptionRepo> Repos
        {
            get { return _repos; }
            set
            {
                // Only assigning a whole list updates the timestamp; adding to or removing from
                // the returned list leaves Updated unchanged.
                Updated = DateTime.UtcNow;
                _repos = value;
            }
        }

        public Dictionary<string, SubscriptionRepo> ReposById
        {
            get
            {
                var result = new Dictionary<string, SubscriptionRepo>();
                foreach (var repo in _repos)
                {
                    // Repos with a null AppConfig id are skipped, and when two repos share an id
                    // the first one in list order wins.
                    if (repo.AppConfig.Id != null && !result.ContainsKey(repo.AppConfig.Id))
                        result.Add(repo.AppConfig.Id, repo);
                }
                return result;
            }
        }

        [DataMember(Name = "updateIntervalMinutes")]
        public long UpdateIntervalMinutes
        {
            get { return _updateIntervalMinutes; }
            set { _updateIntervalMinutes = value; }
        }

        /// <summary>
        /// Used by JSON deserialization; fields absent from the input keep their defaults, such as
        /// a zero interval and a null repo list.
        /// </summary>
        public Subscription()
        {
        }

        public Subscription(SubscriptionId ns)
            : this(ns, new List<SubscriptionRepo>(), null)
        {
        }

        /// <summary>
        /// An interval of 0 means RegisterUpdateTask removes the task instead of scheduling one. A
        /// null device key leaves Domain and BraretroUser null.
        /// </summary>
        public Subscription(SubscriptionId id, List<SubscriptionRepo> repos, DeviceKeyId deviceKey, bool allusers = false,
            long updateIntervalMinutes = 0L)
        {
            Created = DateTime.UtcNow;
            _id = id.ToString();
            _repos = repos;
            if (deviceKey != null)
            {
                Domain = deviceKey.Domain;
                BraretroUser = deviceKey.User;
            }
            AllUsers = allusers;
            _updateIntervalMinutes = updateIntervalMinutes;
        }

        public override string ToString()
        {
            return Id.ToString();
        }

        public bool IsLocalUser
        {
            get { return !AllUsers; }
        }

        /// <summary>
        ///     Either it returns a <see cref="Subscription " /> or it returns null if the location is
        ///     not a valid <see cref="Subscription" /> location
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static Subscription TryFromJson(string json)
        {
            // Null or empty input returns null without parsing; only Json.NET parse errors are
            // caught, and other exceptions propagate to the caller.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return FromJson(json);
            }
            catch (JsonException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                    "Invalid json detected: Either another task was added to the braretro folder." +
                    "Or on Windows XP we listed a non braretro task. {0}", e);
                return null;
            }
        }

        /// <summary>
        ///     Returns a <see cref="Subscription" /> given a json string describing one. It throws if that
        ///     is not possible so either ensure that the string is valid or use
        ///     <see cref="Subscription.TryFromJson" />
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public static Subscription FromJson(string jsonString)
        {
            return JsonConvert.DeserializeObject<Subscription>(jsonString);
        }

        public string CreatedToDisplay
        {
            get
            {
                string value = "Unknown";
                // An unset Created (DateTime.MinValue) fails this test and shows as Unknown; any
                // other value is shown converted to local time.
                if (Created > DateTime.MinValue.ToUniversalTime())
                {
                    value = Created.ToLocalTime().ToString();
                }
                return value;
            }
        }

        public string UpdatedToDisplay
        {
            get { return GetUpdatedString(true); }
        }

        public string GetUpdatedString(bool capitalize)
        {
            // The capitalize flag only picks the casing of the fallback word used when Updated was
            // never set, so callers can place it mid-sentence.
            string value = capitalize ? "Never" : "never";
            if (Updated > DateTime.MinValue.ToUniversalTime())
            {
                value = Updated.ToLocalTime().ToString();
            }
            return value;
        }

        public static string GetTaskManagerTaskName(SubscriptionId id, bool isAllUsers)
        {
            // All-users tasks are named from the id alone; per-user tasks also include
            // Environment.UserName, so two users subscribing to the same id get separate tasks.
            if (isAllUsers)
            {
                return string.Format(Properties.Resources.SubscriptionTaskName, id.ToString());
            }
            else
            {
                return string.Format(Properties.Resources.SubscriptionTaskNameForUser, id.ToString(), Environment.UserName);
            }
        }

        /// <summary>
        /// Not a DataMember, so it is never persisted; SubscriptionsStorage sets it from the
        /// matching task's enabled state, and it stays false until then.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
