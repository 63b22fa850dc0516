using System;
using System.Collections;
using System.Collections.Generic;

namespace Braretro.Common.Utility;

/// <summary>Ordinal, case-insensitive string comparer for both generic and non-generic tables.</summary>
public class EqualityCompareNoCase : IEqualityComparer<string>, IEqualityComparer
{
    public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(x, y);
    public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
    bool IEqualityComparer.Equals(object x, object y) => StringComparer.OrdinalIgnoreCase.Equals(x, y);
    int IEqualityComparer.GetHashCode(object obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
}
