using System;
using System.Collections.Generic;

namespace Braretro.Common.Utility
{
    /// <summary>
    /// A dictionary keyed by name, ignoring case (as file extensions and ProgIds do).
    /// </summary>
    public class LookupDictionary<T> : Dictionary<string, T>
    {
        public LookupDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
