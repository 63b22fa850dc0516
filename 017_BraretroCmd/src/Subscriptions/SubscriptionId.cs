/*
 * Holds a subscription identifier as a string value. Parse runs the input through
 * Util.TrimAndLower and rejects an empty result. Equality and hashing compare the stored string.
 */
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Subscriptions
{
    public sealed class SubscriptionId
    {
        private readonly string _value;

        /// <summary>
        /// Stores the value as given, without the normalization or empty check that Parse applies.
        /// </summary>
        public SubscriptionId(string value)
        {
            _value = value;
        }

        public static Return<SubscriptionId> Parse(string subId)
        {
            var value = Util.TrimAndLower(subId);

            // A null or empty result becomes a failure that carries the original, unnormalized
            // input.
            if (string.IsNullOrEmpty(value))
            {
                return Return.Failed(Resources.SubscriptionInvalidName, subId);
            }

            return new SubscriptionId(value);
        }

        public override string ToString()
        {
            return _value;
        }

        private bool Equals(SubscriptionId other)
        {
            // This is an ordinal, case-sensitive comparison, so casing is only unified when both
            // values came through Parse.
            return string.Equals(_value, other._value);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj is SubscriptionId && Equals((SubscriptionId)obj);
        }

        public override int GetHashCode()
        {
            // A null value hashes to 0.
            return (_value != null ? _value.GetHashCode() : 0) * 397;
        }
    }
}
