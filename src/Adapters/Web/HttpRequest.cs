/*
 * Holds a parsed request's method, target and headers, and derives Path by cutting the target at
 * its first question mark.
 */
using System;
using System.Collections.Generic;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Represents a parsed HTTP-lite request.
/// </summary>
internal sealed class HttpRequest
{
    internal string Method { get; }
    internal string RawPath { get; }
    internal string Path { get; }
    internal IReadOnlyDictionary<string, string> Headers { get; }

    internal HttpRequest(string method, string rawPath, Dictionary<string, string> headers)
    {
        Method = method;
        RawPath = rawPath;
        // Split always returns at least one element, so "/a?b=1" gives "/a" and a target without
        // "?" is kept whole.
        Path = rawPath.Split('?', StringSplitOptions.None)[0];
        Headers = headers;
    }

    internal bool IsGet => string.Equals(Method, "GET", StringComparison.OrdinalIgnoreCase);
    internal bool IsPost => string.Equals(Method, "POST", StringComparison.OrdinalIgnoreCase);
}
