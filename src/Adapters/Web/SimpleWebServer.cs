/*
 * Serves HTTP on a loopback TCP listener, sending paths under the configured API base path to
 * ApiRouter and all other paths to StaticFileHandler. The constructor binds the listener, and
 * StartAsync launches a single accept loop. That loop hands each connection to its own task once
 * one of the client slots is free. Shutdown cancels the shared token, stops the listener, closes
 * tracked clients, waits for tracked tasks, and then disposes the token source and semaphore.
 * Unexpected failures are always echoed to the Rhino command line, but are spooled as incidents
 * only at selected occurrence counts.
 */
using System.IO;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;
using RhinoBanana.Adapters.Storage;
using RhinoBanana.Services;
using RhinoBanana.Adapters.Web.Api;

namespace RhinoBanana.Adapters.Web;

public sealed class SimpleWebServer : IDisposable
{
    /// <summary>
    /// Caps connections handled at once; further accepted connections wait in the accept loop until
    /// a slot frees.
    /// </summary>
    private const int MaxConcurrentClients = 24;

    internal readonly record struct LifecycleSnapshot(
        bool HasStarted,
        bool ShutdownRequested,
        bool IsDisposed);

    public int Port { get; }
    /// <summary>
    /// Becomes true once the accept loop is assigned, and stays true after shutdown.
    /// </summary>
    internal bool HasStarted => _loopTask is not null;
    internal bool IsShutdownRequested => Volatile.Read(ref _shutdownStarted) != 0;
    internal bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    private readonly string _root;
    private TcpListener? _listener;
    private readonly StaticFileHandler _staticFiles;
    private readonly ApiRouter _apiRouter = new();
    private readonly SemaphoreSlim _clientSlots = new(MaxConcurrentClients, MaxConcurrentClients);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Both dictionaries serve as concurrent sets; the byte values are unused.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _backgroundTasks = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _activeClients = new();
    private readonly object _startGate = new();
    private Task? _loopTask;
    private int _shutdownStarted;
    private int _disposed;

    /// <summary>
    /// Throws if the root does not exist. The listener is bound here, before StartAsync, so Port is
    /// known right away; a port of 0 lets the system choose one.
    /// </summary>
    public SimpleWebServer(string root, int port = 0)
    {
        _root = System.IO.Path.GetFullPath(root);
        if (!System.IO.Directory.Exists(_root))
        {
            throw new System.IO.DirectoryNotFoundException("Web root not found: " + _root);
        }

        _staticFiles = new StaticFileHandler(_root);
        _listener = TcpListenerFactory.StartListenerWithFallback(port);
        Port = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public Task StartAsync()
    {
        // Starting after a stop or a dispose throws. Under the lock, repeated starts are no-ops,
        // and the returned task completes at once while the loop runs in the background.
        if (Volatile.Read(ref _shutdownStarted) != 0 || Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(SimpleWebServer));
        }

        lock (_startGate)
        {
            if (_loopTask is not null)
            {
                return Task.CompletedTask;
            }

            _loopTask = AcceptLoopAsync(_cts.Token);
            // Tracking the loop lets DisposeGracefullyAsync wait for it to finish.
            TrackTask(_loopTask);
        }

        return Task.CompletedTask;
    }

    internal LifecycleSnapshot GetLifecycleSnapshot()
        => new(HasStarted, IsShutdownRequested, IsDisposed);

    /// <summary>
    /// Accept errors that arrive after cancellation end the loop. Any other accept error is
    /// reported and the loop continues. The slot taken here is released in HandleClientSafeAsync.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient? client = null;

            try
            {
                client = await _listener!.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                ReportUnexpectedFailure(
                    "web-server:accept",
                    "Unexpected web server accept failure.",
                    ex);
                TryWriteRhinoLine($"RhinoBanana: web server accept failed: {ex}");
                continue;
            }

            if (client is null)
            {
                continue;
            }

            try
            {
                // The slot is awaited after accepting, so the connection is already open while it
                // waits.
                await _clientSlots.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                try
                {
                    // This client was never handed to a handler, so it has to be closed here.
                    client.Dispose();
                    break;
                }
                catch
                {
                    break;
                }
            }

            // Registered before Task.Run so that BeginStop can close it even if its handler has
            // not started yet.
            _activeClients.TryAdd(client, 0);
            var clientTask = Task.Run(() => HandleClientSafeAsync(client, token));
            TrackTask(clientTask);
        }
    }

    /// <summary>
    /// Swallows cancellation and expected socket failures and reports anything else. It always
    /// unregisters the client and returns its slot; Release is guarded because the semaphore may
    /// already be disposed.
    /// </summary>
    private async Task HandleClientSafeAsync(TcpClient client, CancellationToken token)
    {
        try
        {
            await HandleClientAsync(client, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsExpectedClientFailure(ex, token))
        {
        }
        catch (Exception ex)
        {
            ReportUnexpectedFailure(
                "web-server:client",
                "Unexpected web server client failure.",
                ex);
            TryWriteRhinoLine($"RhinoBanana: web server client failed: {ex}");
        }
        finally
        {
            _activeClients.TryRemove(client, out _);
            try
            {
                _clientSlots.Release();
            }
            catch
            {
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        // Disposing the client at the end of the handler closes the connection, so each connection
        // serves a single request.
        using var _ = client;
        using var stream = client.GetStream();
        // Reads on the stream time out after 5000 ms.
        stream.ReadTimeout = 5000;
        if (!HttpRequestParser.TryParse(stream, out var request) || request is null)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 400, "Bad Request", "").ConfigureAwait(false);
            return;
        }

        // The base path is normalized to one trailing slash, so "/api" and "/api/" both give
        // "/api/". Matching ignores case, and a bare "/api" goes to the static handler.
        var apiPrefix = AppConstantsProvider.Current.WebServer.Api.BasePath.TrimEnd('/') + "/";
        if (request.RawPath.StartsWith(apiPrefix, System.StringComparison.OrdinalIgnoreCase))
        {
            await _apiRouter.HandleAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        await _staticFiles.HandleAsync(stream, request, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops and closes clients without waiting for tasks or disposing resources.
    /// </summary>
    internal void AbortForProcessShutdown()
    {
        BeginStop(forceCloseClients: true);
    }

    /// <summary>
    /// The token only decides which cancellation exception is ignored; it does not cut the wait
    /// short.
    /// </summary>
    internal async Task DisposeGracefullyAsync(CancellationToken token = default)
    {
        BeginStop(forceCloseClients: true);

        // Snapshot of the tasks still tracked at this moment.
        var tasks = _backgroundTasks.Keys.ToArray();
        if (tasks.Length > 0)
        {
            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || _cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                ReportUnexpectedFailure(
                    "web-server:shutdown",
                    "Unexpected web server shutdown failure.",
                    ex);
                TryWriteRhinoLine($"RhinoBanana: web server shutdown error: {ex}");
            }
        }

        DisposeResources();
    }

    public Task DisposeAsync()
    {
        return DisposeGracefullyAsync();
    }

    public void Dispose()
    {
        // Blocks the calling thread until the graceful shutdown completes.
        DisposeGracefullyAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The continuation removes the task from the set whenever it finishes, whatever the outcome.
    /// </summary>
    private void TrackTask(Task task)
    {
        _backgroundTasks.TryAdd(task, 0);
        _ = task.ContinueWith(
            static (continuationTask, state) =>
            {
                var entries = (ConcurrentDictionary<Task, byte>)state!;
                return entries.TryRemove(continuationTask, out _);
            },
            _backgroundTasks,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The exchange makes cancelling and stopping the listener happen once; closing clients repeats
    /// on every call that forces it.
    /// </summary>
    private void BeginStop(bool forceCloseClients)
    {
        if (Interlocked.Exchange(ref _shutdownStarted, 1) == 0)
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            try
            {
                _listener?.Stop();
            }
            catch
            {
            }
        }

        if (!forceCloseClients)
        {
            return;
        }

        foreach (var client in _activeClients.Keys.ToArray())
        {
            try
            {
                client.Dispose();
            }
            catch
            {
            }
        }
    }

    private void DisposeResources()
    {
        // Only the first call disposes; later calls return.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _cts.Dispose();
        }
        catch
        {
        }

        try
        {
            _clientSlots.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any failure counts as expected once cancellation is requested. Otherwise, disposed objects
    /// are expected, as are the listed socket errors whether thrown directly or wrapped in an
    /// IOException.
    /// </summary>
    internal static bool IsExpectedClientFailure(Exception ex, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return true;
        }

        if (ex is ObjectDisposedException)
        {
            return true;
        }

        if (ex is SocketException socketException)
        {
            return IsExpectedClientSocketError(socketException.SocketErrorCode);
        }

        if (ex is IOException ioException &&
            ioException.InnerException is SocketException innerSocket)
        {
            return IsExpectedClientSocketError(innerSocket.SocketErrorCode);
        }

        return false;
    }

    private static bool IsExpectedClientSocketError(SocketError error)
    {
        return error is SocketError.OperationAborted
            or SocketError.Interrupted
            or SocketError.ConnectionAborted
            or SocketError.ConnectionReset
            or SocketError.NoBufferSpaceAvailable
            or SocketError.NotConnected
            or SocketError.Shutdown
            or SocketError.TimedOut;
    }

    /// <summary>
    /// Emits at counts 1, 5, 25 and then every multiple of 100, so 50 gives false and 300 gives
    /// true.
    /// </summary>
    internal static bool ShouldEmitAggregatedWarning(int occurrenceCount)
    {
        if (occurrenceCount <= 0)
        {
            return false;
        }

        return occurrenceCount is 1 or 5 or 25 or 100 || occurrenceCount % 100 == 0;
    }

    private void ReportUnexpectedFailure(
        string feature,
        string message,
        Exception ex)
    {
        // The per-feature count is incremented before the throttle check, so suppressed
        // occurrences still count.
        var occurrenceCount = _unexpectedFailureCounts.AddOrUpdate(
            feature,
            1,
            static (_, current) => current + 1);

        if (!ShouldEmitAggregatedWarning(occurrenceCount))
        {
            return;
        }

        IncidentSpool.AppendHostIncident(
            feature,
            "warning",
            message,
            ex,
            new
            {
                occurrenceCount,
                exceptionType = ex.GetType().Name,
                exceptionMessage = ex.Message
            });
    }

    /// <summary>
    /// Finds RhinoApp.WriteLine(string) by reflection; if the type or method is not found, or the
    /// call throws, nothing happens.
    /// </summary>
    private static void TryWriteRhinoLine(string message)
    {
        try
        {
            var rhinoApp = Type.GetType("Rhino.RhinoApp, RhinoCommon", throwOnError: false);
            var writeLine = rhinoApp?.GetMethod(
                "WriteLine",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                binder: null,
                types: [typeof(string)],
                modifiers: null);

            if (writeLine is null)
            {
                return;
            }

            writeLine.Invoke(null, [message]);
        }
        catch
        {
        }
    }

    private readonly ConcurrentDictionary<string, int> _unexpectedFailureCounts = new();
}
