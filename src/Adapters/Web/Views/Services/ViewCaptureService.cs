/*
 * Entry point for view captures. It builds a ViewCaptureRequest from the caller's arguments and
 * passes it to a strategy: bitmap kinds are looked up in a dictionary, and depth uses its own
 * strategy. Every capture runs under one static semaphore, so captures across all instances run
 * one at a time. The token cancels only the wait for that semaphore; it is not passed to the
 * strategy. Camera info, input parsing and target validation run outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Services;
using RhinoBanana.Adapters.Web.Views.Services.Capture;
using Rhino;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed class ViewCaptureService
{
    /// <summary>
    /// Static, so the one-capture-at-a-time rule spans every instance of this service.
    /// </summary>
    private static readonly SemaphoreSlim CaptureLock = new(1, 1);
    private readonly ViewCaptureInputParser _inputParser;
    private readonly ViewCameraInfoService _cameraInfoService;
    private readonly ViewDepthCaptureStrategy _depthCaptureStrategy;
    private readonly IReadOnlyDictionary<ViewCaptureImageKind, IViewBitmapCaptureStrategy> _bitmapStrategies;

    /// <summary>
    /// All strategies share the same ImageEncodingService instance.
    /// </summary>
    internal ViewCaptureService(ImageEncodingService imageEncoding)
    {
        _inputParser = new ViewCaptureInputParser();
        _cameraInfoService = new ViewCameraInfoService();
        _depthCaptureStrategy = new ViewDepthCaptureStrategy(imageEncoding);
        _bitmapStrategies = new Dictionary<ViewCaptureImageKind, IViewBitmapCaptureStrategy>
        {
            [ViewCaptureImageKind.Standard] = new ViewStandardBitmapCaptureStrategy(imageEncoding),
            [ViewCaptureImageKind.LayerColorPreview] = new ViewLayerColorBitmapCaptureStrategy(imageEncoding),
            [ViewCaptureImageKind.LayoutPreview] = new ViewLayoutBitmapCaptureStrategy(imageEncoding),
        };
    }

    /// <summary>
    /// Exceptions are swallowed. Call this only at shutdown, because later captures wait on this
    /// semaphore and cannot do so once it is disposed.
    /// </summary>
    internal static void Dispose()
    {
        try
        {
            CaptureLock.Dispose();
        }
        catch
        {
        }
    }

    internal Task<byte[]> CaptureViewPngAsync(
        string? viewName,
        int maxEdge,
        ViewSelection viewSelection,
        double? aspectRatio,
        CancellationToken token)
    {
        var request = new ViewCaptureRequest(
            viewName,
            maxEdge,
            viewSelection,
            aspectRatio);
        return CaptureBitmapAsync(ViewCaptureImageKind.Standard, request, token);
    }

    /// <summary>
    /// Same as the standard capture, except the request also carries a display mode id.
    /// </summary>
    internal Task<byte[]> CaptureViewPngWithModeAsync(
        string? viewName,
        int maxEdge,
        Guid displayModeId,
        ViewSelection viewSelection,
        double? aspectRatio,
        CancellationToken token)
    {
        var request = new ViewCaptureRequest(
            viewName,
            maxEdge,
            viewSelection,
            aspectRatio,
            displayModeId);
        return CaptureBitmapAsync(ViewCaptureImageKind.Standard, request, token);
    }

    internal Task<byte[]> CaptureLayerColorPreviewPngAsync(
        string? viewName,
        int maxEdge,
        ViewSelection viewSelection,
        double? aspectRatio,
        CancellationToken token)
    {
        var request = new ViewCaptureRequest(
            viewName,
            maxEdge,
            viewSelection,
            aspectRatio);
        return CaptureBitmapAsync(ViewCaptureImageKind.LayerColorPreview, request, token);
    }

    internal Task<byte[]> CaptureLayoutPreviewPngAsync(
        string? viewName,
        int maxEdge,
        ViewSelection viewSelection,
        CancellationToken token)
    {
        // Keeps the caller's selection when it already includes the Layout flag and otherwise
        // forces Layout, so Window becomes Layout. No aspect ratio is passed for layouts.
        var effectiveSelection = viewSelection.HasFlag(ViewSelection.Layout)
            ? viewSelection
            : ViewSelection.Layout;
        var request = new ViewCaptureRequest(viewName, maxEdge, effectiveSelection);
        return CaptureBitmapAsync(ViewCaptureImageKind.LayoutPreview, request, token);
    }

    internal Task<DepthCaptureResult> CaptureDepthPngAsync(
        string? viewName,
        int maxEdge,
        ViewSelection viewSelection,
        double? aspectRatio,
        CancellationToken token)
    {
        var request = new ViewCaptureRequest(
            viewName,
            maxEdge,
            viewSelection,
            aspectRatio);
        return ExecuteWithCaptureLockAsync(
            "depth",
            () => _depthCaptureStrategy.CaptureAsync(request),
            token);
    }

    internal Task<CameraInfoResult> GetCameraInfoAsync(
        string? viewName,
        ViewSelection viewSelection,
        CancellationToken token)
    {
        // Runs without the capture lock, so it can overlap a capture in progress.
        return _cameraInfoService.GetCameraInfoAsync(viewName, viewSelection);
    }

    internal ViewSelection ParseViewSelection(string? typeValue)
    {
        return _inputParser.ParseViewSelection(typeValue);
    }

    internal Task<string?> ValidateCaptureTargetAsync(
        CaptureTargetRequest request,
        CancellationToken token)
    {
        // Document access runs on the host's thread; returns null when valid, otherwise the error
        // code.
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            var existence = ViewCaptureSupport.GetCaptureTargetExistence(doc, request.ViewName);
            return CaptureTargetRequestValidator.TryValidate(
                request,
                existence,
                out var errorCode)
                ? null
                : errorCode;
        });
    }

    internal double? ParseAspectRatio(string? value)
    {
        return _inputParser.ParseAspectRatio(value);
    }

    private Task<byte[]> CaptureBitmapAsync(
        ViewCaptureImageKind kind,
        ViewCaptureRequest request,
        CancellationToken token)
    {
        // An unknown kind throws here, before the lock is requested.
        if (!_bitmapStrategies.TryGetValue(kind, out var strategy))
        {
            throw new InvalidOperationException($"No capture strategy configured for {kind}.");
        }

        // The label, such as "bitmap-layercolorpreview", is used only in the debug log line.
        var operation = $"bitmap-{kind.ToString().ToLowerInvariant()}";
        return ExecuteWithCaptureLockAsync(
            operation,
            () => strategy.CaptureAsync(request),
            token);
    }

    /// <summary>
    /// If the wait is cancelled, OperationCanceledException propagates before the try block, so no
    /// release happens for a lock that was never taken. After acquisition, the finally block
    /// releases the lock even when the callback throws. Timers are created only while debug logging
    /// is on.
    /// </summary>
    private static async Task<T> ExecuteWithCaptureLockAsync<T>(
        string operation,
        Func<Task<T>> callback,
        CancellationToken token)
    {
        var debug = DebugLogging.Enabled;
        var totalTimer = debug ? Stopwatch.StartNew() : null;
        Stopwatch? waitTimer = debug ? Stopwatch.StartNew() : null;

        await CaptureLock.WaitAsync(token).ConfigureAwait(false);
        var waitMs = waitTimer?.ElapsedMilliseconds ?? 0;
        try
        {
            var execTimer = debug ? Stopwatch.StartNew() : null;
            var result = await callback().ConfigureAwait(false);
            var execMs = execTimer?.ElapsedMilliseconds ?? 0;
            // Uses the total timer when debugging; the summed fallback is only reached when no
            // timers exist, and it is then never logged.
            var totalMs = totalTimer?.ElapsedMilliseconds ?? waitMs + execMs;

            if (debug)
            {
                DebugLogging.WriteLine(
                    $"RhinoBanana: capture lock op='{operation}' waitMs={waitMs} execMs={execMs} totalMs={totalMs} result={DescribeResult(result)}");
            }

            return result;
        }
        finally
        {
            try
            {
                CaptureLock.Release();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds a short summary of the result for the log: null, a byte count, a depth byte count, or
    /// else the type name.
    /// </summary>
    private static string DescribeResult<T>(T? result)
    {
        if (result is null)
        {
            return "null";
        }

        if (result is byte[] bytes)
        {
            return $"bytes:{bytes.Length}";
        }

        if (result is DepthCaptureResult depth)
        {
            var length = depth.Bytes?.Length ?? 0;
            return $"depth-bytes:{length}";
        }

        return result.GetType().Name;
    }
}
