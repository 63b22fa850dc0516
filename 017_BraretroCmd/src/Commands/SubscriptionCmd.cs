/*
 * Implements a "subscription" console command that prints, updates, suspends, resumes, registers
 * or unregisters one stored subscription, chosen by the arguments parsed before the run.
 * RunWithOutput turns the stored name into a SubscriptionId and loads the subscription. For most
 * actions it relaunches elevated first when the subscription targets all users. For update and
 * register it logs in with the subscription's device key and puts that credential on the factory
 * before touching repos. Registration resolves each repo's image online, fetches native extensions
 * from the hub, registers the image and records it in installation storage; unregistration removes
 * recorded installs whose SubscriptionId matches, and UnsubscribeCmd reuses these static helpers.
 */
using ManyConsole;
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.AddRemoveProgram;
using Braretro.Cmd.FileSystem;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Security;
using Braretro.Cmd.Subscriptions;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    public class SubscriptionCmd : OutputCommand
    {
        /// <summary>
        /// Defaults to Print, the first enum member, so a bare subscription name prints its
        /// details.
        /// </summary>
        private SubscriptionAction _action;
        private string _subscription;
        /// <summary>
        /// Cleared by --no-pull; only the update action reads it, passing it on to the repo update.
        /// </summary>
        private bool _pullImages = true;

        public SubscriptionCmd()
            : base(true)
        {
            IsCommand(new[] { "subscription", "sub" },
                      Properties.Resources.SubscriptionHelp,
                      Properties.Resources.SubscriptionHelpLong);

            HasOption("no-pull", Properties.Resources.SubscribeNoPull, v => { _pullImages = false; });

            AllowsAnyAdditionalArguments(Properties.Resources.SubscriptionArgs);
        }

        /// <summary>
        /// Accepts three shapes: a single name, which prints; "&lt;name&gt; update"; or
        /// "&lt;action&gt; &lt;name&gt;", where the action matches a SubscriptionAction name
        /// ignoring case. For example "resume X" sets _action to Resume and stores X once it passes
        /// the image namespace check, while "X update" takes the second branch, so the name comes
        /// first only for update. With three or more arguments the second one is still parsed
        /// first, so an invalid name error wins over the argument count error.
        /// </summary>
        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (remainingArguments.Length == 0)
            {
                // No arguments at all is a help error rather than a print.
                return new ConsoleHelpError(Resources.Command_NoParams);
            }
            else if (remainingArguments.Length == 1)
            {
                // A lone argument is always taken as the name, even if it spells an action, so
                // "suspend" alone prints a subscription called suspend.
                _subscription = remainingArguments[0];
                return null;
            }
            else if (remainingArguments.Length == 2 && remainingArguments[1] == "update")
            {
                _subscription = remainingArguments[0];
                _action = SubscriptionAction.Update;
                return null;
            }

            // Any other shape reads the first argument as the action; a word that names no member
            // gives the invalid-action message.
            if (remainingArguments.Length == 0 || !Enum.TryParse(remainingArguments[0], true, out _action))
            {
                return new ResultMessage(Properties.Resources.SubscriptionInvalidAction);
            }
            else
            {
                if (remainingArguments.Length > 1)
                {
                    var maybeImage = Images.Namespace.Parse(remainingArguments[1], "image name");
                    if (maybeImage.IsFailure)
                    {
                        return new ConsoleHelpError(maybeImage.ErrorMsg);
                    }
                    else
                    {
                        // The parsed namespace is cast back to a string; RunWithOutput validates
                        // it again as a SubscriptionId.
                        _subscription = (string)maybeImage.Value;
                    }
                }
                if (remainingArguments.Length >= 3)
                {
                    return new ConsoleHelpError(Properties.Resources.SubscriptionArgs);
                }
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput line)
        {
            // The name is parsed once here so every action below works on the same id, and a bad
            // id fails before any storage object is created.
            Return<SubscriptionId> nameTry = SubscriptionId.Parse(_subscription);
            if (nameTry.IsFailure)
            {
                return nameTry.ToResult();
            }

            var storage = new SubscriptionsStorage();
            if (_action == SubscriptionAction.Update)
            {
                Return<Subscription> subscriptionTry = GetSubscriptionOrRunAs(storage, nameTry);
                // A success carrying a null value means GetSubscriptionOrRunAs relaunched the
                // command elevated and waited for it, so this process returns that result without
                // doing the update itself.
                if (subscriptionTry.IsFailure || subscriptionTry.Value == null)
                {
                    return subscriptionTry.ToResult();
                }

                var subscription = subscriptionTry.Value;

                // The login must succeed before the update; a failed login ends the action with
                // its error and nothing is changed.
                Return<Credential> credentialTry = DeviceKeys.LoginWithDeviceKeyId(subscription.DeviceKeyId);
                if (credentialTry.IsSuccess)
                {
                    factory.SetCredential(credentialTry.Value);
                }
                else
                {
                    return credentialTry.ToResult();
                }

                Result updateResult = SubscribeCmd.UpdateSubscriptionRepos(factory, storage, subscription, _pullImages, line);
                if (updateResult.IsSuccess)
                {
                    line.OutputLine(Resources.SubscriptionUpdateComplete, subscription.Id);
                }
                return updateResult;
            }
            else if (_action == SubscriptionAction.Suspend)
            {
                Return<Subscription> subscriptionTry = GetSubscriptionOrRunAs(storage, nameTry);
                if (subscriptionTry.IsFailure || subscriptionTry.Value == null)
                {
                    return subscriptionTry.ToResult();
                }

                // The success line echoes the name as typed, not the parsed id.
                Return result = storage.SuspendSubscription(subscriptionTry.Value);
                if (result.IsSuccess)
                {
                    line.OutputLine(Resources.SubscriptionSuspendSuccess, _subscription);
                }

                return result.ToResult();
            }
            else if (_action == SubscriptionAction.Resume)
            {
                Return<Subscription> subscriptionTry = GetSubscriptionOrRunAs(storage, nameTry);
                if (subscriptionTry.IsFailure || subscriptionTry.Value == null)
                {
                    return subscriptionTry.ToResult();
                }

                // Resuming is done by registering the subscription's update task again.
                Return result = storage.RegisterUpdateTask(subscriptionTry.Value);
                if (result.IsSuccess)
                {
                    line.OutputLine(Resources.SubscriptionResumeSuccess, _subscription);
                }

                return result.ToResult();
            }
            else if (_action == SubscriptionAction.Register)
            {
                // Register loads the subscription directly, without the elevation check that the
                // other actions use.
                Return<Subscription> subscriptionTry = storage.LoadSubscription(nameTry);
                if (subscriptionTry.IsFailure)
                {
                    return subscriptionTry.ToResult();
                }

                var subscription = subscriptionTry.Value;

                // The credential is set on the factory before registering, so
                // GetNativeExtensionsFromHub's factory.GetCredential call downloads with the
                // subscription's device key login.
                Return<Credential> credentialTry = DeviceKeys.LoginWithDeviceKeyId(subscription.DeviceKeyId);
                if (credentialTry.IsSuccess)
                {
                    factory.SetCredential(credentialTry.Value);
                }
                else
                {
                    return credentialTry.ToResult();
                }

                // With continueOnError a failing repo is reported and skipped instead of stopping
                // the remaining repos.
                ReturnList<SubscriptionRepo> registerResult = RegisterSubscriptionRepos(factory, subscription, line, continueOnError: true);
                if (registerResult.IsSuccess)
                {
                    // The install names of the returned repos form a keep set; Unregister then
                    // removes this subscription's recorded installs whose name is not in it,
                    // pruning installs left from repos no longer listed. Its result is not
                    // checked, so the value returned reflects registration only.
                    var installed = new HashSet<String>();
                    foreach (var repo in registerResult.Value)
                    {
                        installed.Add(repo.InstallName);
                    }

                    Unregister(factory, nameTry.Value, name => !installed.Contains(name));
                }
                return registerResult.ToResult();
            }
            else if (_action == SubscriptionAction.Unregister)
            {
                // Unregister still runs when loading fails: with a null subscription only the
                // installs recorded in installation storage under this id are removed.
                Return<Subscription> subscriptionTry = GetSubscriptionOrRunAs(storage, nameTry);
                var subscriptionOrNull = subscriptionTry.IsSuccess ? subscriptionTry.Value : null;
                return Unregister(factory, nameTry.Value, subscriptionOrNull);
            }

            // Print is the remaining action and the default.
            return PrintSubscriptionInfo(storage, nameTry, line).ToResult();
        }

        /// <summary>
        /// Registers every repo of a subscription that the current user is permitted to use and
        /// returns a list holding each registered repo or the failure for that repo. Repos failing
        /// the AD permission check are skipped with only a trace and appear nowhere in the list.
        /// Each registered repo is changed in place: ResolvedImage is pinned to the resolved hash
        /// and UpdateTime set to the current UTC time. Installation storage is read once before the
        /// loop and written once after it, so with continueOnError false an install failure returns
        /// before the write and repos registered earlier in this call are not recorded.
        /// </summary>
        public static ReturnList<SubscriptionRepo> RegisterSubscriptionRepos(ApplicationFactory factory, Subscription subscription, LineOutput line, bool continueOnError = false)
        {
            var repos = subscription.Repos;
            var imageResolver = factory.GetImageResolver();
            var installer = factory.GetInstaller();

            var results = new ReturnList<SubscriptionRepo>();

            using (var storage = new InstallationStorage(Paths.Current.InstallationStorageDir(AllUsers.Enabled)))
            {
                // Keys compare ignoring case, so an install name differing from an existing entry
                // only in case replaces that entry at the write below.
                var installDic = storage.ReadDictionary(StringComparer.OrdinalIgnoreCase);
                foreach (var repo in repos)
                {
                    if (repo.AppConfig.ADConfig != null && !SecurityUtil.CheckPermissions(repo.AppConfig.ADConfig))
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Repo `{0}` skipped because of permissions", repo.AppConfig.AppTitle);
                        continue;
                    }

                    Return<ResolvedImage> maybeResolved = imageResolver.Resolve(repo.Image, ImageFetchRule.OnlineOnly);
                    // A resolve failure is sent as an error RPC event, recorded and skipped
                    // whatever continueOnError says; only install failures honour that flag.
                    if (maybeResolved.IsFailure)
                    {
                        line.OutputLine(new RpcOutput(maybeResolved.ToString())
                        {
                            Event = "error"
                        });
                        results.Add(maybeResolved.AsFailed());
                        continue;
                    }

                    ResolvedImage resolvedImage = maybeResolved.Value;
                    // Storing the source updated with the resolved hash pins the repo to the exact
                    // image registered below.
                    repo.ResolvedImage = resolvedImage.Source.Update(hash: resolvedImage.Hash);
                    repo.UpdateTime = DateTime.UtcNow;

                    // The temp dir holds the downloaded file that each NativeExtension.SvmPath
                    // points to, so it has to stay alive until RegisterImage returns; it is
                    // disposed when this block ends.
                    using (var tempDir = new TempDir())
                    {
                        NativeExtension[] nativeExtensions = GetNativeExtensionsFromHub(factory, resolvedImage, tempDir);

                        // No services are registered here, and the same empty array feeds the
                        // InstalledService list below, so recorded items carry no services.
                        var services = new Install.Service[0];
                        Return installTry = installer.RegisterImage(new ResolvedImage[] { resolvedImage },
                                                                    subscription.DeviceKeyId,
                                                                    subscription.AllUsers,
                                                                    AllUsers.Enabled,
                                                                    repo.AppConfig,
                                                                    repo.InstallName,
                                                                    false,
                                                                    new ShellRegistrationEntry[0],
                                                                    nativeExtensions,
                                                                    services);

                        if (installTry.IsFailure)
                        {
                            if (continueOnError)
                            {
                                line.OutputLine(new RpcOutput(installTry.ToString())
                                {
                                    Event = "error"
                                });
                                results.Add(installTry.AsFailed());
                                continue;
                            }
                            else
                            {
                                return (ReturnList<SubscriptionRepo>)installTry.AsFailed();
                            }
                        }

                        // Only successfully registered repos reach this point; the stored item is
                        // keyed by install name and tagged with the subscription id, which is what
                        // Unregister later matches on.
                        results.Add(repo);

                        InstalledService[] installedServices = services.Select(s => new InstalledService(s.ServiceName)).ToArray();
                        var installedItem = new InstalledItem(repo.InstallName, new List<Image> { repo.Image }, installedServices);
                        installedItem.SubscriptionId = subscription.Id;
                        installDic[installedItem.InstallName] = installedItem;
                    }
                }

                storage.Write(installDic);
            }

            return results;
        }

        /// <summary>
        /// Downloads the native extension package for the image's source and hash from the hub into
        /// tempDir. It then copies native-extensions.json out of that package's configuration into
        /// tempDir and returns the deserialized entries, with SvmPath pointing at the downloaded
        /// file. A 404 from the hub is treated as having no extensions and yields an empty array;
        /// any other web error is rethrown and other exceptions are not caught. The returned paths
        /// are only usable while tempDir exists.
        /// </summary>
        public static NativeExtension[] GetNativeExtensionsFromHub(ApplicationFactory factory, ResolvedImage resolvedImage, TempDir tempDir)
        {
            NativeExtension[] nativeExtensions = new NativeExtension[0];
            try
            {
                var p = tempDir.Path;
                var testExtensionPath = System.IO.Path.Combine(p, new Guid().ToString());
                using (var response = RestUtils.GetResponse(factory.GetHubApi().RemoteNativeExtensionUrl(resolvedImage.Source, resolvedImage.Hash), factory.GetCredential(false)))
                using (var responseStream = response.GetResponseStream())
                using (var fileStream = new System.IO.FileStream(testExtensionPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    responseStream.CopyTo(fileStream);
                }

                using (var testConfig = ConfigurationLoader.GetWithFiles(testExtensionPath))
                {
                    var cw = new CopyWorker(new ConfigurationsFileSystem(new[] { testConfig }),
                                "c:\\__braretro",
                                sourceVersion: null,
                                sourceName: "native-extensions.json",
                                destinationDir: tempDir.Path,
                                destinationName: "native-extensions.json");
                    cw.PerformCopy();

                    nativeExtensions = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<IEnumerable<NativeExtension>>(System.IO.File.ReadAllText(System.IO.Path.Combine(tempDir.Path, "native-extensions.json")))
                    .ToArray();

                    // SvmPath is overwritten with the local file the package was saved to,
                    // whatever the JSON held.
                    foreach (var nativeExtension in nativeExtensions)
                    {
                        // After the copy, update the path
                        nativeExtension.SvmPath = testExtensionPath;
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                if (!e.IsWebExceptionStatusCode(System.Net.HttpStatusCode.NotFound))
                {
                    throw;
                }
            }

            return nativeExtensions;
        }

        /// <summary>
        /// Loads a subscription; if it is an all-users subscription and this process is not
        /// elevated, relaunches the command as administrator and waits for it to exit. In that case
        /// it returns success with a null value, meaning the elevated run did the work, so callers
        /// must stop on null rather than use the value. A failed relaunch becomes a failed result
        /// carrying its message.
        /// </summary>
        public static Return<Subscription> GetSubscriptionOrRunAs(SubscriptionsStorage subscriptions, SubscriptionId id)
        {
            Return<Subscription> result = subscriptions.LoadSubscription(id);
            if (result.IsFailure)
            {
                return result;
            }

            if (result.Value.AllUsers && !Braretro.Common.Shared.Util.IsAdmin())
            {
                Result adminResult = Util.RestartAsAdmin(waitFor: Util.WaitAfter.WaitAfterExit);
                if (adminResult.IsFailure)
                {
                    return (Return<Subscription>)Return.Failed(adminResult.ErrorMessage);
                }

                return Return.Success((Subscription)null);
            }

            return result;
        }

        /// <summary>
        /// Prints a header, a blank line and a repos table; the five header values fill the
        /// SubscriptionInfo resource in order: id, user scope, creation time, last update and
        /// whether updates are automatic or disabled.
        /// </summary>
        public static Return PrintSubscriptionInfo(SubscriptionsStorage subscriptions, SubscriptionId name, LineOutput line)
        {
            var subscriptionTry = subscriptions.LoadSubscription(name);
            if (subscriptionTry.IsFailure)
            {
                return subscriptionTry.AsFailed();
            }

            var subscription = subscriptionTry.Value;

            line.OutputLine(Resources.SubscriptionInfo,
                            subscription.Id,
                            subscription.AllUsers ? "all users" : "the current user",
                            subscription.CreatedToDisplay,
                            subscription.GetUpdatedString(false),
                            subscription.Enabled ? "automatic" : "disabled");

            var repos = subscription.Repos;

            line.OutputLine("");
            OutputRepos(line, repos);

            return Return.Success();
        }

        /// <summary>
        /// Builds one row per repo without truncating columns. Release shows the full tag of the
        /// resolved image, so every repo needs a ResolvedImage. Isolate lists "Files" when
        /// Isolation starts with "full" in any case and "Network" when network isolation is on,
        /// joined with commas, e.g. "Files,Network"; with neither it is empty.
        /// </summary>
        public static void OutputRepos(LineOutput line, IEnumerable<SubscriptionRepo> repos)
        {
            var ftb = FormattedTableBuilder.WithHeaders(
                new[] { "Name", "Repo", "Release", "Updated", "Isolate" });
            ftb.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;

            var rowData = new List<string[]>();
            foreach (var repo in repos)
            {
                String updated = repo.ResolvedImage.Tag.PrintTag(TagDisplay.Full);
                // Times no later than one day after DateTime.MinValue, such as an UpdateTime that
                // was never set, show as blank instead of a year-one date.
                string updateTimeString = repo.UpdateTime > DateTime.MinValue.AddDays(1) ? repo.UpdateTime.ToLocalTime().ToString() : "";
                var isolated = new List<String>();
                if (!String.IsNullOrEmpty(repo.AppConfig.Isolation) && repo.AppConfig.Isolation.StartsWith("full", StringComparison.OrdinalIgnoreCase))
                {
                    isolated.Add("Files");
                }
                if (repo.AppConfig.IsolateNetwork)
                {
                    isolated.Add("Network");
                }
                var data = new string[] { repo.InstallName, repo.AppConfig.RepoId, updated, updateTimeString, String.Join(",", isolated) };
                rowData.Add(data);
            }
            ftb.WithData(rowData);
            ftb.PrintTo(line);
        }

        /// <summary>
        /// Removes a subscription's installs in two passes. First every install recorded in
        /// installation storage under sId is unregistered. Then, when sub is given, each of its
        /// repos whose install name was not removed in that pass is unregistered directly by name
        /// with sub.AllUsers and no services, covering installs missing from storage. If the first
        /// pass failed its list is unavailable, so every repo gets the direct call; those calls'
        /// results are ignored and the first pass's result is returned.
        /// </summary>
        public static Result Unregister(ApplicationFactory factory, SubscriptionId sId, Subscription sub)
        {
            Return<List<InstalledItem>> CC = Unregister(factory, sId, name => true);
            if (sub != null)
            {
                var installed = new HashSet<string>();
                if (CC.IsSuccess)
                {
                    foreach (var i in CC.Value)
                    {
                        installed.Add(i.InstallName);
                    }
                }
                var installer = factory.GetInstaller();
                foreach (var repo in sub.Repos)
                {
                    if (!installed.Contains(repo.InstallName))
                    {
                        installer.UnregisterNamedImage(sub.AllUsers, repo.InstallName, new string[0]);
                    }
                }
            }
            return CC.ToResult();
        }

        /// <summary>
        /// Unregisters each stored install tagged with sId whose name passes filter and returns the
        /// items removed.
        /// </summary>
        public static Return<List<InstalledItem>> Unregister(ApplicationFactory factory, SubscriptionId sId, Func<string, bool> filter)
        {
            var installer = factory.GetInstaller();
            var alreadyInUse = false;
            List<InstalledItem> unregistered = new List<InstalledItem>();
            using (var installationStorage = new InstallationStorage(Paths.Current.InstallationStorageDir(AllUsers.Enabled)))
            {
                var installedItems = installationStorage.ReadDictionary();
                // Values are copied to an array first because matching entries are removed from
                // the dictionary inside the loop.
                var values = installedItems.Values.ToArray();
                var modified = false;
                foreach (var item in values)
                {
                    if (sId.Equals(item.SubscriptionId) && filter(item.InstallName))
                    {
                        var beingUnregistered = installer.UnregisterNamedImage(AllUsers.Enabled, item.InstallName, item.Services.Select(s => s.Name));
                        // A false from UnregisterNamedImage is treated as in use: the entry stays
                        // in storage for a later attempt, and the whole call reports failure.
                        if (beingUnregistered)
                        {
                            installedItems.Remove(item.InstallName);
                            unregistered.Add(item);
                            modified = true;
                        }
                        else
                        {
                            alreadyInUse = true;
                        }
                    }
                }

                // Storage is rewritten only when something was removed; items removed before an
                // in-use one are still written, even though the method then returns a failure
                // without the list.
                if (modified)
                {
                    installationStorage.Write(installedItems);
                }
            }

            if (alreadyInUse)
            {
                return (Return<List<InstalledItem>>)Return.Failed(Resources.Subscription_Unregister_Failed);
            }

            return Return.Success(unregistered);
        }

        /// <summary>
        /// Member names double as command words: Enum.TryParse matches the first argument against
        /// them ignoring case, and Print, as value zero, is the default.
        /// </summary>
        private enum SubscriptionAction
        {
            Print,
            Update,
            Suspend,
            Resume,
            Register,
            Unregister
        }
    }
}
