using System;

namespace Braretro.Common.Utility;

public static class StringExt
{
    public static bool CaseInsensitiveEquals(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static string TrimAndLower(this string value) => value?.Trim().ToLowerInvariant();
}
