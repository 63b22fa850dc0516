/*
 * Subscribes this machine to a subscription id, or refreshes an existing subscription stored under
 * the same id. An existing all-users subscription needs admin rights, so without them the command
 * restarts elevated. Otherwise it logs in with the stored device key and overwrites the update
 * interval. A new one is created through a device-key login. In both cases the repo list is
 * fetched from the server, images are optionally pulled, the subscription is saved, and then an
 * update task and an add/remove program entry are registered. The public static helpers take
 * everything as parameters and share no state with the command instance.
 */
using ManyConsole;

using Braretro.Cmd.AddRemoveProgram;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Subscriptions;
using Braretro.Cmd.Workspaces;
using Braretro.Common.Logging;
using Braretro.Common.Shared;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Braretro.Cmd.Commands
{
    public class SubscribeCmd : OutputCommand
    {
        /// <summary>
        /// Defaults: no registration, interval text "-1" which converts to -1, and image pulling
        /// on.
        /// </summary>
        private bool _register;
        private string _updateIntervalMinutes = "-1";
        private bool _pullImages = true;

        public SubscribeCmd()
            : base(requiresRuntime: true)
        {
            IsCommand("subscribe", Resources.SubscribeHelp, Resources.SubscribeHelpLong);
            // The option value is ignored; the mere presence of --no-run or --register flips its
            // flag.
            HasOption<string>("no-pull", Resources.SubscribeNoPull, v => _pullImages = false);
            HasOption<string>("register", Resources.SubscribeRegister, v => _register = true);
            HasOption<String>("update-interval=", Resources.Subscription_Help_UpdateInterval, v => _updateIntervalMinutes = v);
            // The single extra argument is the subscription id parsed in RunWithOutput.
            HasAdditionalArguments(1, Resources.SubscribeArgs);
        }

        public override Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput line)
        {
            var subIdResult = SubscriptionId.Parse(remainingArguments[0]);

            if (subIdResult.IsFailure)
            {
                return subIdResult.ToResult();
            }

            SubscriptionId subId = subIdResult.Value;

            long updateIntervalMinutes = 0;

            // An empty value skips conversion and leaves the interval at 0. Otherwise
            // Convert.ToInt64 throws on non-numeric or out-of-range text, e.g. "abc" fails while
            // "60" gives 60. No range check is applied afterwards.
            if(!string.IsNullOrEmpty(_updateIntervalMinutes))
            {
                try
                {
                    updateIntervalMinutes = Convert.ToInt64(_updateIntervalMinutes);
                }
                catch(Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while setting subscription update interval to {0}: {1}", _updateIntervalMinutes, ex);

                    return Cmd.Output.Result.Failed(Resources.Subscription_Invalid_UpdateInterval);
                }
            }



            var storage = new SubscriptionsStorage();
            
            Subscription subscription;
            var updating = false;
            // Any load failure is treated as "not subscribed yet", whatever its cause, and leads
            // to a new subscription.
            var loadResult = storage.LoadSubscription(subId);
            if (loadResult.IsSuccess)
            {
                // Updating
                subscription = loadResult.Value;

                // Updating an all-users subscription needs admin rights. Otherwise the result of
                // restarting elevated is returned and this process does nothing more.
                if(subscription.AllUsers && !Braretro.Common.Shared.Util.IsAdmin())
                {
                    // update the subscription as an admin
                    return Util.RestartAsAdmin(null, Util.WaitAfter.WaitAfterExit, true);
                }

                // The stored device key's credentials replace the factory's, so the API calls in
                // UpdateSubscriptionRepos run as that device.
                var login = DeviceKeys.LoginWithDeviceKeyId(subscription.DeviceKeyId);
                if (login.IsSuccess)
                {
                    factory.SetCredential(login.Value);
                }
                else
                {
                    return login.ToResult();
                }

                // overwrite the update interval
                subscription.UpdateIntervalMinutes = updateIntervalMinutes;

                updating = true;
            }
            else
            {
                // Subscribing
                var subscribeToSubscriptionResult = CreateSubscription(factory, subId, updateIntervalMinutes);
                if (subscribeToSubscriptionResult.IsFailure)
                {
                    return subscribeToSubscriptionResult.ToResult();
                }

                subscription = subscribeToSubscriptionResult.Value;
            }

            // Repos are fetched and saved before any registration. A failure here returns before
            // the update task or add/remove entry are touched.
            var updateResult = UpdateSubscriptionRepos(factory, storage, subscription, _pullImages, line);
            if (updateResult.IsFailure)
            {
                return updateResult;
            }

            var registerResult = RegisterSubscription(storage, subscription);
            if (registerResult.IsFailure)
            {
                return registerResult;
            }

            // updateResult is already a success here, because failures returned earlier, so only
            // the --register flag decides this step.
            if (updateResult.IsSuccess && _register)
            {
                SubscriptionCmd.RegisterSubscriptionRepos(factory, subscription, line);
            }

            if (updating)
            {
                line.OutputLine(Resources.SubscriptionUpdateComplete, subId);
            }
            else
            {
                line.OutputLine(Resources.SubscribeSuccess, subId);
            }
            // The returned result carries the image list built by UpdateSubscriptionRepos.
            return updateResult;
        }

        /// <summary>
        /// Logs in, creating a device key if needed, for an unspecified namespace with all users
        /// enabled. The device key id combines the server host, that namespace and the login
        /// username.
        /// </summary>
        public static Return<Subscription> CreateSubscription(ApplicationFactory factory, SubscriptionId subId, long updateIntervalMinutes)
        {
            Credential creds = factory.GetCredential();

            Namespace ns = Namespace.Unspecified;
            var loginResult = DeviceKeys.CreateKeyAndLoginIf(creds, ns, AllUsers.Enabled);
            if (loginResult.IsFailure)
            {
                return loginResult.AsFailed();
            }

            var deviceId = new DeviceKeyId(creds.Server.Domain.Host, ns, loginResult.Value.Username);
            return new Subscription(subId, null, deviceId, AllUsers.Enabled, updateIntervalMinutes);
        }

        /// <summary>
        /// The update task is registered first; if that fails, no add/remove program entry is
        /// created. The entry's action is committed before its UndoAction is disposed.
        /// </summary>
        public static Output.Result RegisterSubscription(SubscriptionsStorage storage, Subscription subscription)
        {
            Return registerResult = storage.RegisterUpdateTask(subscription);
            if (registerResult.IsFailure)
            {
                return registerResult.ToResult();
            }

            using (UndoAction registerAddRemoveProgramAction = AddRemoveProgramService.RegisterSubscription(subscription))
            {
                registerAddRemoveProgramAction.Commit();
            }

            return Cmd.Output.Result.Success();
        }

        /// <summary>
        /// Replaces the subscription's repos wholesale with the server's list, pulls images if
        /// asked, then saves. Pull failures are only printed, so the returned images include repos
        /// whose pull failed.
        /// </summary>
        public static Output.Result UpdateSubscriptionRepos(
            ApplicationFactory factory, SubscriptionsStorage storage, Subscription subscription, bool pullImages, LineOutput line)
        {
            SubscriptionId subId = subscription.Id;

            Return<IEnumerable<SubscriptionRepo>> getReposResult = GetSubscriptionRepos(factory.GetApi(), subId, factory.GetCredential());
            if (getReposResult.IsFailure)
            {
                return getReposResult.ToResult();
            }

            List<SubscriptionRepo> newRepos = getReposResult.Value.ToList();
            subscription.Repos = newRepos;

            if (pullImages)
            {
                PullSubscriptionImages(factory, subscription, line);
            }

            Return saved = storage.Save(subscription);
            if (saved.IsFailure)
            {
                return saved.ToResult();
            }

            // return the result of the pulls
            return new Output.Result
            {
                Images = newRepos.Select(r => ImageResult.FromImage(r.Image)).ToList()
            };
        }

        /// <summary>
        /// Queries the "workspaces" object for the id. Null credentials send a null username and
        /// ticket. A 404 becomes SubscribeNoUser; any other WebException is rethrown with its stack
        /// preserved.
        /// </summary>
        public static Return<IEnumerable<SubscriptionRepo>> GetSubscriptionRepos(Cmd.Api api, SubscriptionId subId, Credential creds)
        {
            try
            {
                string username = null, password = null;
                if (creds != null)
                {
                    username = creds.Username;
                    password = creds.Ticket;
                }

                WorkspaceJson ws = api.QueryObj<WorkspaceJson>("workspaces", subId.ToString(), user: username, ticket: password);

                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Found workspace to subscribe {0}", ws);

                // Select is deferred, so the SubscriptionRepo constructors run only when the
                // caller enumerates, e.g. ToList in UpdateSubscriptionRepos, outside this try
                // block.
                return Return.Success(ws.Apps.Select(a => new SubscriptionRepo(a.Config)));
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return Return<IEnumerable<SubscriptionRepo>>.Failed(Resources.SubscribeNoUser);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Each repo is handled on its own: its image set is downloaded online-only with its temp
        /// images and configured isolation level. A failure is printed and the loop moves to the
        /// next repo.
        /// </summary>
        private static void PullSubscriptionImages(ApplicationFactory factory, Subscription subscription, LineOutput line)
        {
            ImageDownloader downloader = factory.GetImageDownloader(Verbosity.Medium);

            foreach (SubscriptionRepo repo in subscription.Repos)
            {
                var images = new [] { repo.Image };

                var isolation = IsolationSettingParser.FromString(repo.AppConfig.Isolation, null).Value;

                var result = downloader.DownloadRunnableImageSet(
                    images,
                    repo.AppConfig.TempImages,
                    imageFetch: ImageFetchRule.OnlineOnly,
                    isolation: isolation.IsolationLevel);
                if (result.IsFailure)
                {
                    line.OutputLine(result.ErrorMsg);
                    continue;
                }

                // When the repo's config enables the assembly cache, each flattened image that is
                // not a clean or base image is precached.
                if (repo.AppConfig.EnableAssemblyCache)
                {
                    foreach (var i in result.Value.ImagesFlattened.Where(i => !BaseImage.IsCleanOrBase(i.Source.Namespace, i.Source.Name)))
                    {
                        AssemblyCache.Precache(i, line);
                    }
                }
            }
        }
    }
}
