/*
 * Decides whether an access ticket is still usable by reading the exp claim from a JWT's payload
 * and requiring the expiry to lie more than one hour ahead; tickets beginning with "<ticket" are
 * refused outright. Helpers convert between UTC times and Unix seconds.
 */
using System;
using System.Collections.Generic;
using Jose;

namespace Braretro.Cmd.Ticket
{
    public static class TicketUtils
    {
        /// <summary>
        /// Safety margin: a ticket that expires within this hour already counts as invalid.
        /// </summary>
        static readonly TimeSpan TimeLeftBeforeApiKeyTicketFetchedAgain = TimeSpan.FromHours(1);
        internal static bool IsValid(string ticket)
        {
            if (ticket.StartsWith("<ticket", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only JWT tickets are supported
                return false;
            }
            return IsJwtTicketValid(ticket);
        }
        public static bool IsJwtTicketValid(string ticket)
        {
            var dictionary = ReadJwtBody(ticket);
            long expireSecondsSince1970;
            // The claim can arrive boxed as Int32 or Int64, depending on its size, so it is
            // unboxed by its actual type; a missing exp throws KeyNotFoundException.
            if (dictionary["exp"] is Int32)
                expireSecondsSince1970 = (int)dictionary["exp"];
            else
                expireSecondsSince1970 = (long)dictionary["exp"];
            var expireAt = FromUnixToUtc(expireSecondsSince1970);
            // Example: an expiry 30 minutes away is earlier than now plus one hour, so the result
            // is false.
            return expireAt > DateTime.UtcNow.Add(TimeLeftBeforeApiKeyTicketFetchedAgain);
        }
        public static Dictionary<string, object> ReadJwtBody(string ticket)
        {
            // Only the middle dot-separated segment, the payload, is passed on, so the parser
            // reads it as if it were the first part; a ticket without a dot throws
            // IndexOutOfRangeException.
            var dictionary = Jose.JWT.Headers<Dictionary<string, object>>(ticket.Split('.')[1]);
            return dictionary;
        }
        static DateTime FromUnixToUtc(long expireSecondsSinceEpoch)
        {
            DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epochStart.AddSeconds(expireSecondsSinceEpoch);
        }
        public static long SecondsSince1970(DateTime expireAt)
        {
            // Times in local or unspecified kind are refused, since the subtraction below assumes
            // UTC.
            if (expireAt.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Only accepts UTC times");
            DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The cast truncates, so fractions of a second are dropped.
            var totalSeconds = (long)(expireAt.Subtract(epochStart).TotalSeconds);
            return totalSeconds;
        }
    }
}
