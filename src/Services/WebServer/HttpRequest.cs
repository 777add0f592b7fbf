/*
 * Holds the parsed request line and headers of a single request.
 */
using System;
using System.Collections.Generic;

namespace RhinoBanana.Services.WebServer;

internal sealed class HttpRequest
{
    internal string Method { get; }
    internal string RawPath { get; }
    /// <summary>Path without query string.</summary>
    internal string Path { get; }
    internal IReadOnlyDictionary<string, string> Headers { get; }

    internal HttpRequest(string method, string rawPath, Dictionary<string, string> headers)
    {
        Method = method;
        RawPath = rawPath;
        // Everything from the first '?' on is dropped: '/api/views?id=3' gives Path '/api/views',
        // while RawPath keeps the query.
        Path = rawPath.Split('?')[0];
        Headers = headers;
    }

    /// <summary>
    /// Method checks ignore case, so 'get' counts as GET.
    /// </summary>
    internal bool IsGet => string.Equals(Method, "GET", StringComparison.OrdinalIgnoreCase);
    internal bool IsPost => string.Equals(Method, "POST", StringComparison.OrdinalIgnoreCase);
}
