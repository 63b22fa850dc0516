/*
 * Immutable pair of a Subscription and a SubscriptionRepo, both set once in the constructor.
 */
using Braretro.Cmd.Subscriptions;

namespace Braretro.Cmd.Commands
{
    internal class RepoSubscription
    {
        public readonly Subscription Subscription;

        public readonly SubscriptionRepo Repo;

        public RepoSubscription(Subscription subscription, SubscriptionRepo repo)
        {
            Subscription = subscription;
            this.Repo = repo;
        }
    }
}
