/*
 * Writes complete HTTP/1.1 responses: a status line, Content-Type, a no-store cache header, any
 * extra headers, Content-Length and Connection: close, then the body. The overloads all funnel
 * into the last one, and string bodies are sent as UTF-8 text/plain. Errors are logged to the
 * Rhino command line and answered with a 500. Write failures caused by the client disconnecting
 * are swallowed, while any other exception reaches the caller.
 */
using Rhino;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RhinoBanana.Services.WebServer;

internal static class HttpResponseWriter
{
    internal static async Task WriteErrorAsync(Stream stream, Exception ex)
    {
        try
        {
            RhinoApp.WriteLine($"RhinoBanana: {ex}");
        }
        catch
        {
            // Ignore logging failures.
        }

        // The full ex.ToString() text, including the stack trace, becomes the 500 response body.
        await WriteResponseAsync(stream, 500, "Internal Server Error", ex.ToString()).ConfigureAwait(false);
    }

    internal static Task WriteResponseAsync(Stream stream, int status, string reason, string body)
    {
        // Content-Length counts UTF-8 bytes, not characters: 'é' is one char but two bytes.
        var bytes = Encoding.UTF8.GetBytes(body);
        return WriteResponseAsync(stream, status, reason, bytes, "text/plain; charset=utf-8");
    }

    internal static async Task WriteResponseAsync(Stream stream, int status, string reason, byte[] body, string contentType)
    {
        await WriteResponseAsync(stream, status, reason, body, contentType, null).ConfigureAwait(false);
    }

    internal static async Task WriteResponseAsync(Stream stream, int status, string reason, byte[] body, string contentType, IReadOnlyDictionary<string, string> headers)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {status} {reason}\r\n");
            sb.Append($"Content-Type: {contentType}\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            if (headers != null)
            {
                foreach (var kvp in headers)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        continue;
                    }

                    // Extra headers are written as given, after the fixed ones and before
                    // Content-Length. Entries with blank keys are skipped.
                    sb.Append($"{kvp.Key}: {kvp.Value}\r\n");
                }
            }

            sb.Append($"Content-Length: {body.Length}\r\n");
            // Each connection carries exactly one response, and the blank line ends the header
            // block.
            sb.Append("Connection: close\r\n\r\n");

            // ASCII encoding turns any non-ASCII character in the header block into '?'.
            var headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            if (body.Length > 0)
            {
                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (IsClientDisconnect(ex))
        {
            // Client went away (common during image probes / aborted browser requests).
            // Ignore silently to avoid log spam.
        }
    }

    /// <summary>
    /// Treats a disposed stream as a disconnect. A SocketException, or an IOException wrapping one,
    /// also counts when its error code is in the list below. For anything else the filter is false
    /// and the exception propagates.
    /// </summary>
    private static bool IsClientDisconnect(Exception ex)
    {
        if (ex is ObjectDisposedException)
        {
            return true;
        }

        if (ex is SocketException se)
        {
            return IsClientDisconnect(se.SocketErrorCode);
        }

        if (ex is IOException ioex && ioex.InnerException is SocketException inner)
        {
            return IsClientDisconnect(inner.SocketErrorCode);
        }

        return false;
    }

    /// <summary>
    /// Socket error codes that mean the peer or the local side closed or aborted the connection.
    /// </summary>
    private static bool IsClientDisconnect(SocketError error)
    {
        switch (error)
        {
            case SocketError.OperationAborted:
            case SocketError.Interrupted:
            case SocketError.ConnectionAborted:
            case SocketError.ConnectionReset:
            case SocketError.NotConnected:
            case SocketError.Shutdown:
                return true;
            default:
                return false;
        }
    }
}
