/*
 * Runs a minimal HTTP/1.1 server that handles one request per TCP connection. Paths under the
 * configured API base go to ApiRouter, and all other paths go to StaticFileHandler rooted at the
 * given folder. The constructor binds the listener and fixes Port. Start launches the accept loop.
 * Dispose cancels the shared token, stops the listener and waits briefly for the loop to end.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Services.WebServer;
using RhinoBanana.Services.WebServer.Api;

namespace RhinoBanana.Services;

public sealed class SimpleWebServer : IDisposable
{
    private readonly string _root;
    private readonly StaticFileHandler _staticFiles;
    private readonly ApiRouter _apiRouter = new();
    private readonly CancellationTokenSource _cts = new();
    private TcpListener _listener;
    private Task _loopTask;

    public int Port { get; }

    /// <summary>
    /// Throws before binding if the root folder is missing, so a failed construction never holds a
    /// port.
    /// </summary>
    public SimpleWebServer(string root, int port = 0)
    {
        _root = Path.GetFullPath(root);
        if (!Directory.Exists(_root))
            throw new DirectoryNotFoundException("Web root not found: " + _root);

        _staticFiles = new StaticFileHandler(_root);

        // Kick off listener (fast fallback handled inside).
        _listener = TcpListenerFactory.StartListenerWithFallback(port);

        // Reads the actually bound port, which can differ from the argument when 0 was passed or
        // the fallback chose another port.
        Port = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Start()
    {
        _loopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                // Each client runs on its own task that is not awaited, so one slow client does
                // not hold up accepting the next one.
                _ = Task.Run(() => HandleClientAsync(client, token), token);
            }
            catch (OperationCanceledException) { break; }
            catch { /* ignore sporadic socket errors */ }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            // Set a sane timeout so we don't block forever on a bad client.
            stream.ReadTimeout = 5000;

            if (!HttpRequestParser.TryParse(stream, out var request) || request == null)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 400, "Bad Request", "").ConfigureAwait(false);
                return;
            }

            // Route by configured base path (default "/api")
            var apiBase = AppConstantsProvider.Current.WebServer.Api.BasePath.TrimEnd('/') + "/";
            if (request.RawPath.StartsWith(apiBase, StringComparison.OrdinalIgnoreCase))
            {
                await _apiRouter.HandleAsync(stream, request, token).ConfigureAwait(false);
                return;
            }

            await _staticFiles.HandleAsync(stream, request, token).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        // Waits at most one second for the loop to exit before disposing the token source that the
        // loop reads.
        try { _loopTask?.Wait(1000); } catch { }
        _cts.Dispose();
    }
}
