/*
 * Orders single release tokens. An alphabetic token is lowest, a missing token is next and a
 * numeric token is highest. Two alphabetic tokens compare by current-culture, case-insensitive
 * text; two numeric tokens compare by value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Braretro.Cmd.Releases
{
    public class ReleaseTokenComparer : IComparer<ReleaseToken>
    {
        public int Compare(ReleaseToken x, ReleaseToken y)
        {
            // A null against numeric 5 gives -1, and a null against the alphabetic token beta
            // gives 1.
            if (x == null && y == null)
                return 0;
            // NULL/numeric > alpha
            if (x == null)
                return y.Numeric.HasValue ? -1 : 1;
            // alpha < NULL/numeric
            if (y == null)
                return x.Numeric.HasValue ? 1 : -1;
            // alpha vs. alpha
            if (!x.Numeric.HasValue && !y.Numeric.HasValue)
                return StringComparer.CurrentCultureIgnoreCase.Compare(x.Value, y.Value);
            // alpha < numeric
            if (!x.Numeric.HasValue && y.Numeric.HasValue)
                return -1;
            // numeric > alpha
            if (x.Numeric.HasValue && !y.Numeric.HasValue)
                return 1;
            // numeric vs. numeric
            return x.Numeric.Value.CompareTo(y.Numeric.Value);
        }
    }
}
