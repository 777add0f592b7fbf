/*
 * Reads exactly the number of body bytes named by the Content-Length header, looping because a
 * single stream read may return fewer bytes than asked.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Reads request bodies using Content-Length.
/// </summary>
internal static class HttpRequestBodyReader
{
    internal static async Task<byte[]> ReadAsync(Stream stream, IReadOnlyDictionary<string, string> headers, int maxBytes, CancellationToken token)
    {
        // A missing, non-numeric, zero or negative length yields an empty body instead of an
        // error; the key match follows the dictionary's comparer.
        if (!headers.TryGetValue("Content-Length", out var contentLengthRaw) ||
            !int.TryParse(contentLengthRaw, out var length) ||
            length <= 0)
        {
            return Array.Empty<byte>();
        }

        // Checked before allocation, so an oversized length never creates a large buffer.
        if (length > maxBytes)
        {
            throw new InvalidOperationException($"Request body too large ({length} bytes).");
        }

        var buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            var chunk = await stream.ReadAsync(buffer, read, length - read, token).ConfigureAwait(false);
            // Zero means the stream ended; the shortfall is reported as an IOException below.
            if (chunk <= 0)
            {
                break;
            }

            read += chunk;
        }

        if (read != length)
        {
            throw new IOException($"Unexpected EOF reading request body (expected {length}, got {read}).");
        }

        return buffer;
    }
}
