/*
 * Reads one value from the query part of a raw request path. The query begins after the first '?'.
 * Pairs split on '&' and '=', keys compare exactly and case-sensitively, and the first match wins.
 * A pair without '=' or with a second '=' is skipped. '+' becomes a space before percent-decoding,
 * so "q=a+b%2B" yields "a b+".
 */
namespace RhinoBanana.Adapters.Web;

internal static class QueryStringParser
{
    internal static bool TryGet(string rawPath, string key, out string? value)
    {
        value = null;

        var queryIndex = rawPath.IndexOf('?');
        // Also fails when '?' is the last character, leaving an empty query.
        if (queryIndex < 0 || queryIndex >= rawPath.Length - 1)
        {
            return false;
        }

        var query = rawPath.Substring(queryIndex + 1);
        if (string.IsNullOrEmpty(query))
        {
            return false;
        }

        var pairs = query.Split('&');
        foreach (var pair in pairs)
        {
            var parts = pair.Split('=');
            if (parts.Length != 2)
            {
                continue;
            }

            if (parts[0] != key)
            {
                continue;
            }

            var raw = parts[1].Replace("+", " ");
            value = System.Uri.UnescapeDataString(raw);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A missing key or a non-integer value falls back to the default: "?page=x" with default 1
    /// yields 1.
    /// </summary>
    internal static int GetIntOrDefault(string rawPath, string key, int defaultValue)
    {
        return TryGet(rawPath, key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : defaultValue;
    }
}
