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

        /// <summary>
        /// The sequence, enumerated at most once: items are kept as they are first read, so later
        /// passes repeat them without running the query (or its side effects) again.
        /// </summary>
        public static IEnumerable<T> ToLazyMemorized<T>(this IEnumerable<T> source)
        {
            return new Memorized<T>(source);
        }

        /// <summary>
        /// f applied to the value, or the result type's default when the value is null.
        /// </summary>
        public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> f) where T : class
        {
            return value == null ? default(TResult) : f(value);
        }

        private class Memorized<T> : IEnumerable<T>
        {
            private readonly List<T> _read = new List<T>();
            private IEnumerator<T> _source;

            public Memorized(IEnumerable<T> source)
            {
                _source = source.GetEnumerator();
            }

            public IEnumerator<T> GetEnumerator()
            {
                for (int i = 0; ; i++)
                {
                    lock (_read)
                    {
                        if (i >= _read.Count)
                        {
                            if (_source == null || !_source.MoveNext())
                            {
                                _source = null;
                                yield break;
                            }
                            _read.Add(_source.Current);
                        }
                    }
                    yield return _read[i];
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
