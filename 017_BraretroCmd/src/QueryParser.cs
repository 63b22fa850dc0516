/*
 * Splits a URI's query string into a case-insensitive key/value map and offers lookups over it.
 * Parse drops the leading '?', splits on '&', and treats text before the first '=' as the key. A
 * part with no '=' maps to an empty value. An empty query gives one entry with an empty key.
 */
namespace Braretro.Cmd;

using System;
using System.Collections.Generic;
using global::Braretro.Common.Logging;

public class QueryParser
{
    public readonly Dictionary<string, string> query;

    public static Dictionary<string, string> Parse(Uri uri)
    {
        // See: https://stackoverflow.com/questions/21307950/why-httputility-parsequerystring-does-not-parse-url-with-no-value-for-query-str
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] parts = uri.Query.TrimStart('?').Split('&');
        foreach (string item in parts)
        {
            // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c"; keys are never
            // unescaped.
            var index = item.IndexOf('=');
            string key, value;
            if (index < 0)
            {
                key = item;
                value = "";
            }
            else
            {
                key = item.Substring(0, index);
                value = item.Substring(index + 1);
            }
            // A repeated key keeps its last value.
            d[key] = Uri.UnescapeDataString(value);
        }

        return d;
    }

    public QueryParser(Uri uri)
    {
        query = Parse(uri);
    }

    public bool ContainsKey(string key)
    {
        return query.ContainsKey(key);
    }

    public string? GetValueOrNull(string key, bool logMissing = false)
    {
        _ = query.TryGetValue(key, out string? value);
        if (value == null && logMissing)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Query param '{0}' not found", key);
        }
        return value;
    }

    public bool TryGetValue(string key, out string? value)
    {
        return query.TryGetValue(key, out value);
    }
}
