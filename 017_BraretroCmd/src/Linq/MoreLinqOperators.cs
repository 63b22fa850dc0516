using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd.Linq
{
    /// <summary>
    /// Sequence operators the verbs use beyond System.Linq.
    /// </summary>
    public static class MoreLinqOperators
    {
        public static T FirstOr<T>(this IEnumerable<T> source, T fallback)
        {
            foreach (var item in source)
            {
                return item;
            }
            return fallback;
        }
    }
}
