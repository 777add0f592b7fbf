/*
 * Reads a request body whose size comes from the Content-Length header. Returns an empty array
 * when the header is missing, cannot be parsed, or is not positive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Services.WebServer;

internal static class HttpRequestBodyReader
{
    internal static async Task<byte[]> ReadAsync(Stream stream, IReadOnlyDictionary<string, string> headers, int maxBytes, CancellationToken token)
    {
        if (!headers.TryGetValue("Content-Length", out var len) || !int.TryParse(len, out var bodyLen))
            return Array.Empty<byte>();

        if (bodyLen <= 0)
            return Array.Empty<byte>();

        // An oversized body throws before any buffer is allocated, so the cap also limits memory
        // use.
        if (bodyLen > maxBytes)
            throw new InvalidOperationException($"Request body too large ({bodyLen} bytes).");

        byte[] buffer = new byte[bodyLen];
        int read = 0;

        // Loops because ReadAsync may return fewer bytes than requested. A zero read ends the loop
        // early, and the check below turns a short body into an IOException.
        while (read < bodyLen)
        {
            int n = await stream.ReadAsync(buffer, read, bodyLen - read, token).ConfigureAwait(false);
            if (n <= 0) break;
            read += n;
        }

        if (read != bodyLen)
            throw new IOException($"Unexpected EOF reading request body (expected {bodyLen}, got {read}).");

        return buffer;
    }
}
