/*
 * Reads a request line and header lines through HttpLineReader and builds an HttpRequest from the
 * first two space-separated tokens and the headers. Any limit breach or malformed start line
 * returns false with a null request, and the body is left unread on the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Parses HTTP-lite request start lines and headers from a stream.
/// </summary>
internal static class HttpRequestParser
{
    private const int MaxRequestLineChars = 4 * 1024;
    private const int MaxHeaderLineChars = 8 * 1024;
    private const int MaxHeaderCount = 100;

    internal static bool TryParse(Stream stream, out HttpRequest request)
    {
        request = null;

        if (!HttpLineReader.TryReadLine(stream, MaxRequestLineChars, out var requestLine))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(requestLine))
        {
            return false;
        }

        var parts = requestLine.Split(' ', StringSplitOptions.None);
        // Only the method and target are used; a version token and further tokens are ignored, and
        // a doubled space makes the target empty.
        if (parts.Length < 2)
        {
            return false;
        }

        var method = parts[0];
        var rawPath = parts[1];

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string line;
        var headerCount = 0;
        while (true)
        {
            // Checked before each read, so after 100 counted lines even the blank terminator is
            // refused: 99 header lines succeed, 100 fail.
            if (headerCount >= MaxHeaderCount)
            {
                return false;
            }

            if (!HttpLineReader.TryReadLine(stream, MaxHeaderLineChars, out line))
            {
                return false;
            }

            if (string.IsNullOrEmpty(line))
            {
                break;
            }

            headerCount++;

            var colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped but still count toward the
            // limit.
            if (colon <= 0)
            {
                continue;
            }

            var key = line.Substring(0, colon).Trim();
            var value = line.Substring(colon + 1).Trim();
            // A repeated header name, compared without case, keeps its last value.
            headers[key] = value;
        }

        request = new HttpRequest(method, rawPath, headers);
        return true;
    }
}
