/*
 * Parses the request line and headers from a stream, leaving the stream positioned at the start of
 * any body.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RhinoBanana.Services.WebServer;

internal static class HttpRequestParser
{
    internal static bool TryParse(Stream stream, out HttpRequest request)
    {
        request = null;
        var requestLine = HttpLineReader.ReadLine(stream);
        if (string.IsNullOrWhiteSpace(requestLine))
            return false;

        // Only the first two space-separated parts are used, so the HTTP version, if present, is
        // ignored.
        var parts = requestLine.Split(' ');
        if (parts.Length < 2)
            return false;

        var method = parts[0];
        var rawPath = parts[1];

        // Read headers until empty line.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string line;
        // An empty line marks the end of the headers; end of stream also yields an empty line and
        // stops the loop.
        while (!string.IsNullOrEmpty(line = HttpLineReader.ReadLine(stream)))
        {
            int sep = line.IndexOf(':');
            // Lines with no colon, or that start with one, are skipped. A repeated header keeps
            // its last value.
            if (sep > 0)
            {
                var key = line.Substring(0, sep).Trim();
                var val = line.Substring(sep + 1).Trim();
                headers[key] = val;
            }
        }

        request = new HttpRequest(method, rawPath, headers);
        return true;
    }
}
