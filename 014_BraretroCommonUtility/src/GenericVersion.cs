using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Common.Utility
{
    /// <summary>
    /// A dotted version of any number of numeric parts ("6.0.101", "10.2"). Versions compare
    /// part by part, a missing part counting as 0.
    /// </summary>
    public class GenericVersion : IComparable<GenericVersion>
    {
        private readonly int[] _parts;

        public GenericVersion(string version)
        {
            _parts = string.IsNullOrEmpty(version) ? new int[0]
                : version.Split('.').Select(p => int.Parse(p.Trim())).ToArray();
        }

        public int Cardinality
        {
            get { return _parts.Length; }
        }

        public int this[int index]
        {
            get { return _parts[index]; }
        }

        public int CompareTo(GenericVersion other)
        {
            for (int i = 0; i < Math.Max(_parts.Length, other._parts.Length); i++)
            {
                int a = i < _parts.Length ? _parts[i] : 0;
                int b = i < other._parts.Length ? other._parts[i] : 0;
                if (a != b)
                {
                    return a.CompareTo(b);
                }
            }
            return 0;
        }

        public override string ToString()
        {
            return string.Join(".", _parts);
        }

        public static bool operator <(GenericVersion a, GenericVersion b) => a.CompareTo(b) < 0;
        public static bool operator >(GenericVersion a, GenericVersion b) => a.CompareTo(b) > 0;
        public static bool operator <=(GenericVersion a, GenericVersion b) => a.CompareTo(b) <= 0;
        public static bool operator >=(GenericVersion a, GenericVersion b) => a.CompareTo(b) >= 0;
    }
}
