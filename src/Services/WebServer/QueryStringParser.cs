/*
 * Pulls single values out of the query part of a raw request path.
 */
using System;

namespace RhinoBanana.Services.WebServer;

internal static class QueryStringParser
{
    internal static bool TryGet(string rawPath, string key, out string value)
    {
        value = null;
        var qIndex = rawPath.IndexOf('?');

        if (qIndex < 0 || qIndex >= rawPath.Length - 1)
            return false;

        var qs = rawPath.Substring(qIndex + 1);

        if (string.IsNullOrEmpty(qs))
            return false;

        // Keys match exactly and case-sensitively, the first match wins, and a part without
        // exactly one = is skipped; the value is percent-decoded, but + stays a plus sign.
        foreach (var part in qs.Split('&'))
        {
            var kv = part.Split('=');
            if (kv.Length != 2)
                continue;

            if (kv[0] == key)
            {
                value = Uri.UnescapeDataString(kv[1]);

                return true;
            }
        }

        return false;
    }

    internal static int GetIntOrDefault(string rawPath, string key, int defaultValue)
    {
        string raw;
        
        // A missing key or a non-integer value gives defaultValue.
        return TryGet(rawPath, key, out raw) && int.TryParse(raw, out var value) ? value : defaultValue;
    }
}
