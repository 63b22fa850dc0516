/*
 * Removes subscriptions given by name, or all of them with --all or a lone "*". For each one, its
 * registered images are unregistered and its stored record removed, and once that succeeds its
 * Add/Remove Programs entry is dropped. Names are parsed up front, and the command reports failure
 * if any subscription was missing or its record could not be removed.
 */
using ManyConsole;
using System.Linq;
using Braretro.Cmd.AddRemoveProgram;
using Braretro.Cmd.Output;
using Braretro.Cmd.Subscriptions;

namespace Braretro.Cmd.Commands
{
    public class UnsubscribeCmd : OutputCommand
    {
        private bool _all = false;
        /// <summary>
        /// Stays empty unless names are given; with --all the run replaces it by every stored
        /// subscription.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> _subscriptions = new string[0];

        public UnsubscribeCmd()
            : base(true)
        {
            IsCommand("unsubscribe", Properties.Resources.UnsubscribeHelp);

            HasOption(
                "a|all",
                Properties.Resources.UnsubscribeAllHelp,
                v => _all = true);

            AllowsAnyAdditionalArguments(Properties.Resources.UnsubscribeArgs);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            // A lone "*" (surrounding spaces ignored) works like --all; with --all and names both
            // given, the names are stored but ignored at run time.
            if (!_all && remainingArguments.Length == 0)
            {
                return new ConsoleHelpError(Properties.Resources.UnsubscribeArgs);
            }
            else if (remainingArguments.Length == 1 && remainingArguments[0].Trim() == "*")
            {
                _all = true;
            }
            else
            {
                _subscriptions = remainingArguments;
            }

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput line)
        {
            // Every name is parsed before anything changes, so one invalid name fails the command
            // with nothing removed.
            Return<System.Collections.Generic.IEnumerable<SubscriptionId>> nameTry = Return.Collect(_subscriptions.Select(n => SubscriptionId.Parse(n)));
            if (nameTry.IsFailure)
            {
                return nameTry.ToResult();
            }

            System.Collections.Generic.IEnumerable<SubscriptionId> subscriptionIds = nameTry.Value;

            var storage = new SubscriptionsStorage();
            if (_all)
            {
                subscriptionIds = storage
                    .ListSubscriptions()
                    .Where(sub => sub != null)
                    .Select(sub => sub.Id);
            }

            var installer = factory.GetInstaller();
            var anyError = false;
            foreach (var name in subscriptionIds)
            {
                Return<Subscription> subscriptionTry = storage.LoadSubscription(name);
                // A missing subscription counts as an error, yet its leftovers are still cleaned:
                // stored installs tagged with the id are unregistered and the record removal is
                // attempted, both with results ignored.
                if (subscriptionTry.IsFailure || subscriptionTry.Value == null)
                {
                    anyError = true;
                    line.OutputLine(Properties.Resources.UnsubscribeFailedNotFound, name);

                    SubscriptionCmd.Unregister(factory, name, (Subscription)null);
                    storage.RemoveSubscription(name);
                }
                else
                {
                    var subscription = subscriptionTry.Value;
                    // An all-users subscription needs elevation; the command relaunches as
                    // administrator and returns at once with that result, so this process handles
                    // no further subscriptions, while earlier ones in the list are already
                    // removed.
                    if (subscription.AllUsers && !Braretro.Common.Shared.Util.IsAdmin())
                    {
                        return Util.RestartAsAdmin(waitFor: Util.WaitAfter.WaitAfterExit);
                    }

                    Result unregisterResult = SubscriptionCmd.Unregister(factory, name, subscription);
                    // An unregister failure is only printed and does not set anyError, so on its
                    // own it does not fail the command.
                    if (unregisterResult.IsFailure)
                    {
                        line.Output(unregisterResult.ErrorMessage);
                    }

                    // Remove the subscription even if unregistration failed
                    Result removeResult = RemoveTask(line, name, storage);
                    if (removeResult.IsFailure)
                    {
                        anyError = true;
                        line.OutputLine(removeResult.ErrorMessage);
                    }
                    else
                    {
                        // The Add/Remove Programs entry is dropped only after the stored record is
                        // gone.
                        AddRemoveProgramService.UnregisterSubscription(subscription);
                    }
                }
            }

            if (!anyError)
            {
                return Result.Success();
            }
            else
            {
                return Result.Failed(Properties.Resources.UnsubscribeIncomplete);
            }
        }

        /// <summary>
        /// Removes the stored subscription and prints the success line; a storage failure is
        /// returned as is, with nothing printed.
        /// </summary>
        public static Result RemoveTask(LineOutput line, SubscriptionId id, SubscriptionsStorage storage)
        {
            Return remove = storage.RemoveSubscription(id);

            if (remove.IsFailure)
            {
                return remove.ToResult();
            }

            line.OutputLine(Properties.Resources.UnsubscribeSuccess, id);
            return new Result(0);
        }
    }
}
