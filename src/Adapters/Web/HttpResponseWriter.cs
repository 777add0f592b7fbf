/*
 * Writes an HTTP/1.1 response head and body onto a stream, and every overload funnels into the
 * six-argument WriteResponseAsync. Each response disables caching, states its byte length and asks
 * the client to close the connection. Write failures caused by a vanished client are swallowed,
 * while other exceptions propagate.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rhino;
using System.Collections.Generic;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Writes simple HTTP responses to client streams.
/// </summary>
internal static class HttpResponseWriter
{
    internal static async Task WriteErrorAsync(Stream stream, Exception ex)
    {
        // Logging failures are swallowed so the 500 response is still attempted.
        try
        {
            RhinoApp.WriteLine($"RhinoBanana: {ex}");
        }
        catch
        {
        }

        // Sends an empty plain-text body, so exception details reach only the Rhino log, not the
        // client.
        await WriteResponseAsync(stream, 500, "Internal Server Error", "").ConfigureAwait(false);
    }

    internal static Task WriteResponseAsync(Stream stream, int status, string reason, string body)
    {
        // Content-Length later counts these UTF-8 bytes, not characters: "é" gives 2.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        return WriteResponseAsync(stream, status, reason, bodyBytes, "text/plain; charset=utf-8");
    }

    internal static async Task WriteResponseAsync(Stream stream, int status, string reason, byte[] body, string contentType)
    {
        await WriteResponseAsync(stream, status, reason, body, contentType, null).ConfigureAwait(false);
    }

    internal static async Task WriteResponseAsync(
        Stream stream,
        int status,
        string reason,
        byte[] body,
        string contentType,
        IReadOnlyDictionary<string, string> headers)
    {
        try
        {
            var head = new StringBuilder();
            head.Append($"HTTP/1.1 {status} {reason}\r\n");
            head.Append($"Content-Type: {contentType}\r\n");
            head.Append("Cache-Control: no-store\r\n");

            if (headers is not null)
            {
                foreach (var header in headers)
                {
                    // Blank names are dropped to keep the head well formed; values are written as
                    // given.
                    if (string.IsNullOrWhiteSpace(header.Key))
                    {
                        continue;
                    }

                    head.Append($"{header.Key}: {header.Value}\r\n");
                }
            }

            head.Append($"Content-Length: {body.Length}\r\n");
            head.Append("Connection: close\r\n\r\n");
            // ASCII encoding turns any non-ASCII character in a header into '?'.
            var headBytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            // Skipped for empty bodies such as the 500 response, which send the head only.
            if (body.Length > 0)
            {
                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (IsClientDisconnect(ex))
        {
        }
    }

    /// <summary>
    /// Determines whether an exception represents an expected client disconnect while writing.
    /// </summary>
    /// <param name="ex">Exception to inspect.</param>
    /// <returns><c>true</c> when the exception looks like a client disconnect.</returns>
    private static bool IsClientDisconnect(Exception ex)
    {
        // A stream disposed while writing counts as the client being gone.
        if (ex is ObjectDisposedException)
        {
            return true;
        }

        if (ex is SocketException socketException)
        {
            return IsClientDisconnect(socketException.SocketErrorCode);
        }

        // Stream write failures can surface as an IOException wrapping the socket error, so the
        // inner code is checked too.
        if (ex is IOException ioException && ioException.InnerException is SocketException socketInner)
        {
            return IsClientDisconnect(socketInner.SocketErrorCode);
        }

        return false;
    }

    /// <summary>
    /// Determines whether a socket error code indicates a disconnected/aborted client stream.
    /// </summary>
    private static bool IsClientDisconnect(SocketError error)
    {
        // Abort, reset, shutdown, interrupted, not-connected and no-buffer-space codes count as
        // disconnects; any other socket code lets the exception escape.
        return error is SocketError.OperationAborted
            or SocketError.Interrupted
            or SocketError.ConnectionAborted
            or SocketError.ConnectionReset
            or SocketError.NoBufferSpaceAvailable
            or SocketError.NotConnected
            or SocketError.Shutdown;
    }
}
