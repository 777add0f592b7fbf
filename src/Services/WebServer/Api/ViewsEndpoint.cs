/*
 * Serves an HTTP API for the active Rhino document. It lists the view windows and named views as
 * JSON and returns PNG images of them: a plain screenshot, a capture in a Rendered or Shaded
 * display mode, a grayscale depth image read from the z-buffer, and a text-only placeholder for
 * named views. HandleAsync dispatches on the request path, and each capture handler reads name,
 * maxEdge, type and aspectRatio from the query. The work then runs on the Rhino UI thread through
 * InvokeOnUiThread and comes back to the async caller through a TaskCompletionSource. A capture
 * picks a window and may apply a named view's projection to it for the duration of the capture,
 * restoring the original in a finally block. It fits the image within maxEdge and can center-crop
 * it to a requested aspect ratio before PNG encoding, and the static CaptureLock serializes the
 * display-mode and depth captures.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Processing;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Font = SixLabors.Fonts.Font;

namespace RhinoBanana.Services.WebServer.Api;

/// <summary>
/// Endpoint object used through IApiEndpoint: Matches decides whether a request path belongs here,
/// and HandleAsync writes the whole response to the stream.
/// </summary>
internal sealed class ViewsEndpoint : IApiEndpoint
{
    /// <summary>
    /// Pixel rectangle for a center crop, in the coordinates of the scaled capture; X and Y are the
    /// top-left offsets and Width and Height the kept size.
    /// </summary>
    private readonly struct CropBox
    {
        public CropBox(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>
    /// Bit flags naming where a capture may take its projection from; Auto sets both bits, so
    /// ResolveViewForCapture may use either a matching window or a named view.
    /// </summary>
    [Flags]
    private enum ViewSelection
    {
        None = 0,
        Window = 1,
        NamedView = 2,
        Auto = Window | NamedView,
    }

    /// <summary>
    /// View is the window to capture, NamedViewportInfo is a copy of a matching named view's
    /// projection, and ShouldApplyNamedView says whether that projection is put on the window for
    /// the capture.
    /// </summary>
    private sealed record ViewResolution(RhinoView? View, ViewportInfo? NamedViewportInfo, bool ShouldApplyNamedView);
    /// <summary>
    /// Depth PNG bytes plus the near and far depth in meters; either depth is null when
    /// GetDepthRangeMeters cannot compute it, and BuildDepthHeaders then sends neither header.
    /// </summary>
    private sealed record DepthCaptureResult(byte[]? Bytes, double? MinMeters, double? MaxMeters);

    private const string DisplayModePresetFolder = "display-modes";
    private const string RenderedPresetName = "RhinoBanana Capture Rendered";
    private const string ShadedPresetName = "RhinoBanana Capture Shaded";
    private const string RenderedPresetFile = "Rendered.ini";
    private const string ShadedPresetFile = "Shaded.ini";
    /// <summary>
    /// Single-slot semaphore shared by every instance; it makes the display-mode and depth captures
    /// run one at a time, while the plain screenshot path does not wait on it.
    /// </summary>
    private static readonly SemaphoreSlim CaptureLock = new(1, 1);
    /// <summary>
    /// Both presets are static, so each custom display mode is looked up or imported at most once
    /// per process, on the first capture that asks for it.
    /// </summary>
    private static readonly DisplayModePreset ShadedCaptureMode = new(ShadedPresetName, ShadedPresetFile);
    private static readonly DisplayModePreset RenderedCaptureMode = new(RenderedPresetName, RenderedPresetFile);

    /// <summary>
    /// Resolves a custom display mode lazily: it reuses an existing mode with the given name,
    /// otherwise imports the .ini file of the same preset from the display-modes folder next to the
    /// assembly. Mode is null when neither works, and that null is kept for later calls.
    /// </summary>
    private sealed class DisplayModePreset
    {
        private readonly Lazy<DisplayModeDescription?> _lazyMode;

        public DisplayModePreset(string displayModeName, string fileName)
        {
            // isThreadSafe true makes concurrent first reads run this factory only once; if the
            // factory throws, Lazy keeps the exception and rethrows it on every later read of
            // Mode.
            _lazyMode = new Lazy<DisplayModeDescription?>(() =>
            {
                var existing = DisplayModeDescription.FindByName(displayModeName);
                if (existing is not null)
                {
                    // A mode found by name gets the same settings as an imported one, and
                    // UpdateDisplayMode stores them so the capture uses the configured copy.
                    ConfigurePreset(existing);
                    DisplayModeDescription.UpdateDisplayMode(existing);
                    return existing;
                }

                var presetPath = ResolvePresetFilePath(fileName);
                if (string.IsNullOrEmpty(presetPath))
                    return null;

                var id = DisplayModeDescription.ImportFromFile(presetPath);
                // An empty Guid is treated as a failed import, and the preset then resolves to
                // null.
                if (id == Guid.Empty)
                    return null;

                var mode = DisplayModeDescription.GetDisplayMode(id);
                if (mode is null)
                    return null;

                ConfigurePreset(mode);
                DisplayModeDescription.UpdateDisplayMode(mode);
                return mode;
            }, isThreadSafe: true);
        }

        public DisplayModeDescription? Mode => _lazyMode.Value;

        /// <summary>
        /// Takes the mode out of the display-mode menus and sets PipelineLocked; both the found and
        /// the imported path call this before UpdateDisplayMode.
        /// </summary>
        private static void ConfigurePreset(DisplayModeDescription mode)
        {
            mode.InMenu = false;
            mode.PipelineLocked = true;
        }
    }

    /// <summary>
    /// Accepts the exact views-list route, case-insensitively, or any path under the API base path
    /// followed by /view/. For example, a base path of "/api/" is trimmed to "/api", so the prefix
    /// becomes "/api/view/". Matching uses Path, while HandleAsync later compares RawPath, which is
    /// also what the query parser reads.
    /// </summary>
    public bool Matches(HttpRequest request)
    {
        var constants = AppConstantsProvider.Current;
        var apiRoutes = constants.WebServer.Api.Routes;
        if (string.Equals(request.Path, apiRoutes.Views, StringComparison.OrdinalIgnoreCase))
            return true;
        var prefix = constants.WebServer.Api.BasePath.TrimEnd('/') + "/view/";
        if (request.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Dispatches in a fixed order: the views list by exact Path match, then the render, shaded,
    /// depth, screenshot and thumb routes by RawPath prefix, and 404 for anything else. Because the
    /// prefix checks run in this order, a route that is a prefix of a later one would take that
    /// route's requests.
    /// </summary>
    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        var constants = AppConstantsProvider.Current;
        var apiRoutes = constants.WebServer.Api.Routes;
        var apiDefaults = constants.WebServer.Api.Defaults;
        if (string.Equals(request.Path, apiRoutes.Views, StringComparison.OrdinalIgnoreCase))
        {
            // Every route here answers only GET; other methods get 405 with an empty body.
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
                return;
            }

            // Exceptions thrown on the UI thread reach this point through the awaited task and are
            // turned into an error response instead of escaping the handler.
            try
            {
                var json = await GetViewsJsonAsync(token).ConfigureAwait(false);
                await HttpResponseWriter.WriteResponseAsync(
                    stream,
                    200,
                    "OK",
                    json,
                    "application/json; charset=utf-8").ConfigureAwait(false);
            }
            catch (Exception error)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, error).ConfigureAwait(false);
            }
            return;
        }

        // The render preview asks for the built-in Rendered id, which ResolveCaptureDisplayMode
        // maps to the custom Rendered preset when it is available.
        if (request.RawPath.StartsWith(apiRoutes.ViewRenderPreview, StringComparison.OrdinalIgnoreCase))
        {
            await HandlePreviewAsync(stream, request, DisplayModeDescription.RenderedId, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(apiRoutes.ViewShadedPreview, StringComparison.OrdinalIgnoreCase))
        {
            await HandlePreviewAsync(stream, request, DisplayModeDescription.ShadedId, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(apiRoutes.ViewDepthPreview, StringComparison.OrdinalIgnoreCase))
        {
            await HandleDepthPreviewAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(apiRoutes.ViewScreenshot, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
                return;
            }

            // Without a name, viewName stays null and the capture uses the active view.
            var name = QueryStringParser.TryGet(request.RawPath, "name", out var viewName) ? viewName : null;
            // maxEdge bounds the longer side of the image; when the parameter is absent, the
            // configured screenshot default is used.
            var maxEdge = QueryStringParser.GetIntOrDefault(request.RawPath, "maxEdge", apiDefaults.ScreenshotMaxEdge);
            var viewSelection = ParseViewSelection(QueryStringParser.TryGet(request.RawPath, "type", out var viewTypeValue)
                ? viewTypeValue
                : null);
            try
            {
                // The plain screenshot keeps the view's current display mode and is never cropped,
                // because aspectRatio is null; it also skips CaptureLock.
                var png = await CaptureViewPngAsync(name, maxEdge, viewSelection, aspectRatio: null, token).ConfigureAwait(false);
                // A null or empty result means there was no document or view, or nothing was
                // encoded, and it is reported as 404.
                if (png is null || png.Length == 0)
                {
                    await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
                    return;
                }

                await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", png, "image/png").ConfigureAwait(false);
            }
            catch (Exception error)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, error).ConfigureAwait(false);
            }
            return;
        }

        if (request.RawPath.StartsWith(apiRoutes.ViewThumb, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
                return;
            }

            // Named-view thumbnails are not captures: the requested name, or this default label
            // when the name is absent or blank, is drawn as text onto a fixed-size image.
            var label = "Named View";
            if (QueryStringParser.TryGet(request.RawPath, "name", out var requestedView)
                && !string.IsNullOrWhiteSpace(requestedView))
            {
                label = requestedView;
            }

            try
            {
                var png = RenderTextPng(label ?? "Named View");
                await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", png, "image/png").ConfigureAwait(false);
            }
            catch (Exception error)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, error).ConfigureAwait(false);
            }
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the render and shaded routes; modeId is the only difference between them, and
    /// ResolveCaptureDisplayMode turns it into the mode actually used.
    /// </summary>
    private static async Task HandlePreviewAsync(Stream stream, HttpRequest request, Guid modeId, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        var name = QueryStringParser.TryGet(request.RawPath, "name", out var viewName) ? viewName : null;
        var maxEdge = QueryStringParser.GetIntOrDefault(request.RawPath, "maxEdge", AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge);
        var viewSelection = ParseViewSelection(QueryStringParser.TryGet(request.RawPath, "type", out var viewTypeValue)
            ? viewTypeValue
            : null);
        // For example, aspectRatio=16:9 gives about 1.778; a malformed value gives null and the
        // image is not cropped.
        var aspectRatio = ParseAspectRatio(QueryStringParser.TryGet(request.RawPath, "aspectRatio", out var aspectRatioValue)
            ? aspectRatioValue
            : null);
        try
        {
            var png = await CaptureViewPngWithModeAsync(name, maxEdge, modeId, viewSelection, aspectRatio, token).ConfigureAwait(false);
            if (png is null || png.Length == 0)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
                return;
            }

            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", png, "image/png").ConfigureAwait(false);
        }
        catch (Exception error)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, error).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same query handling as HandlePreviewAsync, but captures depth instead of color and adds the
    /// near and far distances in meters as response headers when both are known.
    /// </summary>
    private static async Task HandleDepthPreviewAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        var name = QueryStringParser.TryGet(request.RawPath, "name", out var viewName) ? viewName : null;
        var maxEdge = QueryStringParser.GetIntOrDefault(request.RawPath, "maxEdge", AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge);
        var viewSelection = ParseViewSelection(QueryStringParser.TryGet(request.RawPath, "type", out var viewTypeValue)
            ? viewTypeValue
            : null);
        var aspectRatio = ParseAspectRatio(QueryStringParser.TryGet(request.RawPath, "aspectRatio", out var aspectRatioValue)
            ? aspectRatioValue
            : null);
        try
        {
            var result = await CaptureDepthPngAsync(name, maxEdge, viewSelection, aspectRatio, token).ConfigureAwait(false);
            var png = result?.Bytes;
            if (png is null || png.Length == 0)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
                return;
            }

            // headers is null when either depth is missing, and the response is then sent with
            // only the PNG.
            var headers = BuildDepthHeaders(result);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", png, "image/png", headers).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, error).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the list on the UI thread and completes the task from inside the callback. The JSON
    /// holds current, the active viewport's name or an empty string, and views. Views first has one
    /// entry per window whose viewport name is not blank, linking to the screenshot route with
    /// type=window and the default maxEdge. It then has one entry per named view, linking to the
    /// thumb route, so a window and a named view with the same name both appear.
    /// </summary>
    private static Task<byte[]> GetViewsJsonAsync(CancellationToken token)
    {
        // Created without RunContinuationsAsynchronously, so an awaiting caller may resume inline
        // on the UI thread when SetResult runs.
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var views = new List<object>();
                var current = string.Empty;
                if (doc?.Views is not null)
                {
                    current = doc.Views.ActiveView?.ActiveViewport.Name ?? string.Empty;
                    foreach (var view in doc.Views)
                    {
                        var name = view?.ActiveViewport.Name ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            // Example: a window named "Top" yields the screenshot route plus
                            // ?name=Top&type=window&maxEdge= and the configured default; the name
                            // is escaped with Uri.EscapeDataString.
                            var previewUrl = $"{AppConstantsProvider.Current.WebServer.Api.Routes.ViewScreenshot}?name={Uri.EscapeDataString(name)}&type=window&maxEdge={AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge}";
                            views.Add(new
                            {
                                name,
                                title = name,
                                url = previewUrl,
                                projection = "window",
                            });
                        }
                    }
                }

                if (doc?.NamedViews is not null)
                {
                    var namedViews = doc.NamedViews;
                    for (var i = 0; i < namedViews.Count; i++)
                    {
                        var namedView = namedViews[i];
                        var name = namedView?.Name ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(name))
                            continue;
                        views.Add(new
                        {
                            name,
                            title = name,
                            url = AppConstantsProvider.Current.WebServer.Api.Routes.ViewThumb
                                  + "?name=" + Uri.EscapeDataString(name),
                            projection = "named",
                        });
                    }
                }

                var json = JsonSerializer.Serialize(new
                {
                    current,
                    views,
                });
                // Serialized as UTF-8, matching the charset in the content type that HandleAsync
                // sends.
                tcs.SetResult(Encoding.UTF8.GetBytes(json));
            }
            catch (Exception error)
            {
                // Any exception is passed to the awaiting caller instead of escaping into the
                // UI-thread callback.
                tcs.SetException(error);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Screenshot entry point: it passes a null display mode, so CaptureToBitmap uses the view's
    /// own mode, and unlike the other capture entry points it does not wait on CaptureLock.
    /// </summary>
    private static Task<byte[]?> CaptureViewPngAsync(string? viewName, int maxEdge, ViewSelection viewSelection, double? aspectRatio, CancellationToken token)
    {
        return CaptureViewPngInternalAsync(viewName, maxEdge, null, viewSelection, aspectRatio);
    }

    /// <summary>
    /// Holds CaptureLock from before the UI-thread work until the capture task finishes, so the
    /// projection swap and the capture happen together. A cancelled token throws from WaitAsync
    /// before the try, so Release is only reached after a successful wait.
    /// </summary>
    private static async Task<byte[]?> CaptureViewPngWithModeAsync(
        string? viewName,
        int maxEdge,
        Guid displayModeId,
        ViewSelection viewSelection,
        double? aspectRatio,
        CancellationToken token)
    {
        await CaptureLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await CaptureViewPngInternalAsync(viewName, maxEdge, displayModeId, viewSelection, aspectRatio).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                CaptureLock.Release();
            }
            catch
            {
                // already released or disposed
            }
        }
    }

    /// <summary>
    /// Same locking pattern as CaptureViewPngWithModeAsync, so depth and display-mode captures
    /// never overlap each other.
    /// </summary>
    private static async Task<DepthCaptureResult?> CaptureDepthPngAsync(string? viewName, int maxEdge, ViewSelection viewSelection, double? aspectRatio, CancellationToken token)
    {
        await CaptureLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await CaptureDepthPngInternalAsync(viewName, maxEdge, viewSelection, aspectRatio).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                CaptureLock.Release();
            }
            catch
            {
                // already released or disposed
            }
        }
    }

    /// <summary>
    /// Runs entirely on the UI thread. It resolves the view, scales the size to maxEdge, may apply
    /// a named projection, captures and restores, then crops and encodes. The result is null when
    /// there is no active document or view, or when CaptureToBitmap returns null.
    /// </summary>
    private static Task<byte[]?> CaptureViewPngInternalAsync(string? viewName, int maxEdge, Guid? displayModeId, ViewSelection viewSelection, double? aspectRatio)
    {
        var tcs = new TaskCompletionSource<byte[]?>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc?.Views is null)
                {
                    tcs.SetResult(null);
                    return;
                }

                var resolved = ResolveViewForCapture(doc, viewName, viewSelection);
                var view = resolved.View;
                if (view is null)
                {
                    tcs.SetResult(null);
                    return;
                }
                // The bitmap is requested at the scaled size, so the encoder and the crop box
                // below work in these same width and height values.
                GetCaptureSize(view, maxEdge, out var width, out var height);
                var size = new Size(width, height);

                // With no requested mode, captureMode stays null and the view keeps its current
                // display mode.
                DisplayModeDescription? captureMode = null;
                if (displayModeId.HasValue)
                {
                    captureMode = ResolveCaptureDisplayMode(displayModeId.Value);
                }
                Bitmap bitmap;
                ViewportInfo? originalViewport = null;
                var viewport = view.ActiveViewport;
                try
                {
                    // The current projection is copied first, so the finally block can put it back
                    // even when the capture throws; a new ViewportInfo built from the resolved one
                    // is what gets applied.
                    if (resolved.ShouldApplyNamedView && resolved.NamedViewportInfo is not null && viewport is not null)
                    {
                        originalViewport = new ViewportInfo(viewport);
                        viewport.SetViewProjection(new ViewportInfo(resolved.NamedViewportInfo), false);
                    }

                    bitmap = captureMode is not null
                        ? view.CaptureToBitmap(size, captureMode)
                        : view.CaptureToBitmap(size);
                }
                finally
                {
                    // Restores the window's own projection only when a named one was applied,
                    // leaving the view as the user had it.
                    if (originalViewport is not null && viewport is not null)
                        viewport.SetViewProjection(originalViewport, false);
                }
                if (bitmap is null)
                {
                    tcs.SetResult(null);
                    return;
                }
                // The crop box is computed from the scaled width and height, matching the bitmap
                // just captured.
                var cropBox = ResolveCropBox(width, height, aspectRatio);
                // The using block disposes the bitmap once encoding has finished with it.
                using (bitmap)
                    tcs.SetResult(EncodeBitmapToPngWithCrop(bitmap, width, height, cropBox));
            }
            catch (Exception error)
            {
                tcs.SetException(error);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Uses the same view resolution and projection swap as the color capture, but reads the depth
    /// buffer through ZBufferCapture in the Shaded capture mode. Isocurves, mesh wires, curves,
    /// points, text, annotations and lights are switched off in the capture. The result carries the
    /// PNG and the frustum depth range in meters, or is null when there is no document or view.
    /// </summary>
    private static Task<DepthCaptureResult?> CaptureDepthPngInternalAsync(string? viewName, int maxEdge, ViewSelection viewSelection, double? aspectRatio)
    {
        var tcs = new TaskCompletionSource<DepthCaptureResult?>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc?.Views is null)
                {
                    tcs.SetResult(null);
                    return;
                }

                var resolved = ResolveViewForCapture(doc, viewName, viewSelection);
                var view = resolved.View;
                if (view is null)
                {
                    tcs.SetResult(null);
                    return;
                }
                GetCaptureSize(view, maxEdge, out var width, out var height);

                ViewportInfo? originalViewport = null;
                var viewport = view.ActiveViewport;
                try
                {
                    if (resolved.ShouldApplyNamedView && resolved.NamedViewportInfo is not null && viewport is not null)
                    {
                        originalViewport = new ViewportInfo(viewport);
                        viewport.SetViewProjection(new ViewportInfo(resolved.NamedViewportInfo), false);
                    }

                    // Built after the projection swap, from the viewport now holding the named
                    // projection, and disposed by using before the finally block restores the
                    // original.
                    using var capture = new ZBufferCapture(view.ActiveViewport);
                    var displayMode = ResolveCaptureDisplayMode(DisplayModeDescription.ShadedId);
                    if (displayMode is not null)
                        capture.SetDisplayMode(displayMode.Id);
                    capture.ShowIsocurves(false);
                    capture.ShowMeshWires(false);
                    capture.ShowCurves(false);
                    capture.ShowPoints(false);
                    capture.ShowText(false);
                    capture.ShowAnnotations(false);
                    capture.ShowLights(false);
                    // EncodeZBufferToPng samples the buffer by the unscaled viewport size and
                    // writes an image of the scaled width and height.
                    var sourceSize = view.ActiveViewport.Size;
                    var cropBox = ResolveCropBox(width, height, aspectRatio);
                    var pngBytes = EncodeZBufferToPng(capture, width, height, sourceSize.Width, sourceSize.Height, cropBox);
                    // The metre range comes from the viewport frustum, not from the buffer values
                    // used for the gray levels.
                    var depthRange = GetDepthRangeMeters(doc, view.ActiveViewport);
                    var minMeters = depthRange.MinMeters;
                    var maxMeters = depthRange.MaxMeters;
                    tcs.SetResult(new DepthCaptureResult(pngBytes, minMeters, maxMeters));
                }
                finally
                {
                    if (originalViewport is not null && viewport is not null)
                        viewport.SetViewProjection(originalViewport, false);
                }
            }
            catch (Exception error)
            {
                tcs.SetException(error);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Picks the first window whose active viewport name matches viewName case-insensitively,
    /// otherwise the active view, and separately looks up a named view with the same name. With
    /// Auto, a name matching both keeps the window's own projection, while a name matching only a
    /// named view applies it to the active view. Window never applies a named projection, and
    /// NamedView applies it whenever one is found.
    /// </summary>
    private static ViewResolution ResolveViewForCapture(RhinoDoc doc, string? viewName, ViewSelection viewSelection)
    {
        var fallbackView = doc.Views.ActiveView;
        var usedRequestedWindow = false;
        ViewportInfo? namedViewportInfo = null;
        if (!string.IsNullOrWhiteSpace(viewName))
        {
            foreach (var view in doc.Views)
            {
                if (view is null)
                    continue;
                var candidateName = view.ActiveViewport?.Name ?? string.Empty;
                if (!string.Equals(candidateName, viewName, StringComparison.OrdinalIgnoreCase))
                    continue;
                fallbackView = view;
                usedRequestedWindow = true;
                break;
            }
            var namedViews = doc.NamedViews;
            if (namedViews is not null)
            {
                // A negative index is treated as no named view by that name.
                var namedViewIndex = namedViews.FindByName(viewName);
                if (namedViewIndex >= 0)
                {
                    var namedView = namedViews[namedViewIndex];
                    if (namedView?.Viewport is not null)
                        namedViewportInfo = new ViewportInfo(namedView.Viewport);
                }
            }
        }
        // When the document has no active view, View stays null and the capture methods return
        // null.
        fallbackView ??= doc.Views.ActiveView;

        var preferNamedView = viewSelection.HasFlag(ViewSelection.NamedView);
        var preferWindow = viewSelection.HasFlag(ViewSelection.Window);
        var shouldApplyNamedView = namedViewportInfo is not null && preferNamedView && (!preferWindow || !usedRequestedWindow);

        return new ViewResolution(fallbackView, namedViewportInfo, shouldApplyNamedView);
    }

    /// <summary>
    /// Trims and lower-cases the value; empty or unknown values fall back to Auto instead of
    /// failing. For example, "Named-View" gives NamedView and "top" gives Auto.
    /// </summary>
    private static ViewSelection ParseViewSelection(string? typeValue)
    {
        var value = (typeValue ?? string.Empty).Trim();
        if (value.Length == 0)
            return ViewSelection.Auto;
        return value.ToLowerInvariant() switch
        {
            "window" or "viewport" or "view" => ViewSelection.Window,
            "named" or "namedview" or "named-view" => ViewSelection.NamedView,
            _ => ViewSelection.Auto,
        };
    }

    /// <summary>
    /// Accepts only "W:H" with a colon that is neither first nor last, and two positive finite
    /// numbers parsed with the invariant culture. For example, "4:3" gives about 1.333, while
    /// "1.5", ":9", "16:" and "0:1" give null. Only the first colon splits the text, so "16:9:1"
    /// fails on "9:1".
    /// </summary>
    private static double? ParseAspectRatio(string? value)
    {
        if (value is null)
            return null;
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
            return null;
        var colonIndex = trimmed.IndexOf(':');
        if (colonIndex <= 0 || colonIndex >= trimmed.Length - 1)
            return null;
        var left = trimmed[..colonIndex];
        var right = trimmed[(colonIndex + 1)..];
        if (!double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftValue))
            return null;
        if (!double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightValue))
            return null;
        if (!IsFinite(leftValue) || !IsFinite(rightValue) || leftValue <= 0 || rightValue <= 0)
            return null;
        return leftValue / rightValue;
    }

    /// <summary>
    /// Center crop that keeps the full extent of the limiting side. Example: 1600×900 at 1:1 has
    /// currentRatio 1.778, which is above 1, so newWidth = round(900×1) = 900 and x = (1600−900)/2
    /// = 350, giving a box at 350,0 of 900×900. At 9:16 (0.5625), newWidth = round(506.25) = 506
    /// and x = 547.
    /// </summary>
    private static CropBox? ResolveCropBox(int width, int height, double? aspectRatio)
    {
        if (aspectRatio is null || width <= 0 || height <= 0)
            return null;
        var targetRatio = aspectRatio.Value;
        if (!IsFinite(targetRatio) || targetRatio <= 0)
            return null;
        var currentRatio = width / (double)height;
        if (!IsFinite(currentRatio))
            return null;
        // Ratios closer than 0.001 count as already matching and return null, so a near match does
        // not trim a pixel or two.
        if (Math.Abs(currentRatio - targetRatio) < 0.001)
            return null;
        var newWidth = width;
        var newHeight = height;
        if (currentRatio > targetRatio)
        {
            newWidth = (int)Math.Round(height * targetRatio);
        }
        else
        {
            newHeight = (int)Math.Round(width / targetRatio);
        }
        // Clamping keeps the box inside the image and at least one pixel wide and high; for
        // example, 1:10000 on 1600×900 gives round(0.09) = 0, which becomes 1.
        newWidth = Clamp(newWidth, 1, width);
        newHeight = Clamp(newHeight, 1, height);
        var x = (width - newWidth) / 2;
        var y = (height - newHeight) / 2;
        // Returns null whenever the box would cover the whole image, so the encoders skip
        // cropping.
        if (x == 0 && y == 0 && newWidth == width && newHeight == height)
            return null;
        return new CropBox(x, y, newWidth, newHeight);
    }

    /// <summary>
    /// The Rendered and Shaded ids map to the custom presets; if a preset is null, the built-in
    /// mode is looked up by id and then by the name "Rendered" or "Shaded". Any other id goes
    /// straight to lookup by id.
    /// </summary>
    private static DisplayModeDescription? ResolveCaptureDisplayMode(Guid modeId)
    {
        if (modeId == DisplayModeDescription.RenderedId)
            return RenderedCaptureMode.Mode ?? FallbackDisplayMode(modeId, "Rendered");

        if (modeId == DisplayModeDescription.ShadedId)
            return ShadedCaptureMode.Mode ?? FallbackDisplayMode(modeId, "Shaded");

        return FallbackDisplayMode(modeId, null);
    }

    /// <summary>
    /// Lookup by id comes first; the name is tried only when the id finds nothing and a name was
    /// given, so the result can still be null.
    /// </summary>
    private static DisplayModeDescription? FallbackDisplayMode(Guid modeId, string? alternateName)
    {
        var mode = DisplayModeDescription.GetDisplayMode(modeId);
        if (mode is not null)
            return mode;

        if (!string.IsNullOrEmpty(alternateName))
            mode = DisplayModeDescription.FindByName(alternateName);

        return mode;
    }

    /// <summary>
    /// Looks for the preset as display-modes/&lt;fileName&gt; in the assembly's directory; it
    /// returns null when no directory can be taken from the assembly location or the file does not
    /// exist, and the preset then resolves to null.
    /// </summary>
    private static string? ResolvePresetFilePath(string fileName)
    {
        var assemblyLocation = typeof(ViewsEndpoint).Assembly.Location;
        var baseDirectory = Path.GetDirectoryName(assemblyLocation);
        if (string.IsNullOrEmpty(baseDirectory))
            return null;

        var candidate = Path.Combine(baseDirectory, DisplayModePresetFolder, fileName);
        if (!File.Exists(candidate))
            return null;

        return candidate;
    }

    /// <summary>
    /// Scales the viewport size down so its longer side fits maxEdge, keeping at least one pixel
    /// per side. Example: 1920×1080 with maxEdge 1024 gives scale 1024/1920 ≈ 0.533, so 1024×576. A
    /// maxEdge of zero or less, or a viewport already within it, keeps the viewport size, so the
    /// image is never enlarged.
    /// </summary>
    private static void GetCaptureSize(RhinoView view, int maxEdge, out int w, out int h)
    {
        var size = view.ActiveViewport.Size;
        w = Math.Max(1, size.Width);
        h = Math.Max(1, size.Height);
        if (maxEdge > 0)
        {
            var max = Math.Max(w, h);
            if (max > maxEdge)
            {
                var scale = maxEdge / (double)max;
                w = Math.Max(1, (int)Math.Round(w * scale));
                h = Math.Max(1, (int)Math.Round(h * scale));
            }
        }
    }

    private static byte[] EncodeBitmapToPngWithCrop(Bitmap bitmap, int width, int height, CropBox? crop) =>
        EncodeBitmapToPng(bitmap, width, height, crop);

    /// <summary>
    /// Draws the text in bold 16 point type, centered on the configured thumbnail size and wrapped
    /// at the width minus 16 pixels, then returns the PNG bytes.
    /// </summary>
    private static byte[] RenderTextPng(string text)
    {
        var thumb = AppConstantsProvider.Current.Internal.ViewsEndpoint.ThumbTextImage;
        var width = thumb.Width;
        var height = thumb.Height;
        using var image = new Image<Rgba32>(width, height);
        image.Mutate(ctx => ctx.Clear(Color.FromRgb(36, 36, 36)));
        var font = ResolveUiFont(16f, FontStyle.Bold);
        var textOptions = new RichTextOptions(font)
        {
            Origin = new PointF(width / 2f, height / 2f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            WrappingLength = width - 16,
            LineSpacing = 1.0f,
        };
        image.Mutate(ctx => ctx.DrawText(textOptions, text, Color.White));
        using var ms = new MemoryStream();
        image.Save(ms, PngFormat.Instance);
        return ms.ToArray();
    }

    /// <summary>
    /// Tries a fixed list of preferred family names in order, then the first family the system font
    /// collection enumerates; it throws only when no system font is available at all.
    /// </summary>
    private static Font ResolveUiFont(float size, FontStyle style)
    {
        var candidates = new[]
        {
            "SF Pro Display",
            "San Francisco",
            "Segoe UI",
            "Helvetica Neue",
            "Helvetica",
            "Arial",
        };

        foreach (var name in candidates)
        {
            if (SystemFonts.TryGet(name, out var family))
                return family.CreateFont(size, style);
        }

        // Returns inside the first iteration, so this loop only picks the first family, if there
        // is one.
        foreach (var family in SystemFonts.Collection.Families)
            return family.CreateFont(size, style);

        throw new InvalidOperationException("Unable to resolve a system font for text rendering.");
    }

    /// <summary>
    /// Copies the locked bitmap row by row into a tightly packed buffer, because Stride can include
    /// padding beyond width×bytesPerPixel. Format32bppArgb is laid out in memory as B, G, R, A
    /// bytes, which is why the buffer is loaded as Bgra32. An optional crop is applied before PNG
    /// encoding, and a zero width or height gives an empty array.
    /// </summary>
    private static byte[] EncodeBitmapToPng(Bitmap bitmap, int width, int height, CropBox? crop)
    {
        if (width <= 0 || height <= 0)
            return Array.Empty<byte>();

        // The lock rectangle starts at the origin and spans the requested capture size, so the
        // bitmap must be at least width×height.
        var rect = new Rectangle(0, 0, width, height);
        Bitmap? managedClone = null;
        var currentBitmap = bitmap;
        BitmapData? data = null;

        try
        {
            try
            {
                data = currentBitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }
            catch
            {
                // Fall back to cloning if direct lock fails
                managedClone = bitmap.Clone(rect, PixelFormat.Format32bppArgb);
                currentBitmap = managedClone;
                data = currentBitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }

            var stride = data.Stride;
            var bytesPerPixel = AppConstantsProvider.Current.Internal.ViewsEndpoint.BitmapBytesPerPixel;
            // The buffer size and the row copy both use the configured BitmapBytesPerPixel, while
            // LoadPixelData<Bgra32> reads four bytes per pixel.
            var bytes = new byte[width * height * bytesPerPixel];
            for (var y = 0; y < height; y++)
            {
                // For example, with width 1024 and 4 bytes per pixel, row y is read from Scan0 +
                // y×stride and written at offset y×4096.
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * stride, bytes, y * width * bytesPerPixel, width * bytesPerPixel);
            }
            using var image = Image.LoadPixelData<Bgra32>(bytes, width, height);
            if (crop is not null)
            {
                var cropRect = crop.Value;
                if (cropRect.Width > 0 && cropRect.Height > 0)
                {
                    image.Mutate(ctx =>
                        ctx.Crop(new SixLabors.ImageSharp.Rectangle(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height)));
                }
            }
            using var ms = new MemoryStream();
            image.Save(ms, PngFormat.Instance);
            return ms.ToArray();
        }
        finally
        {
            // Unlocks whichever bitmap was locked, the original or the clone, before the clone is
            // disposed; the original bitmap stays owned and disposed by the caller.
            if (data is not null)
            {
                currentBitmap.UnlockBits(data);
            }
            managedClone?.Dispose();
        }
    }

    /// <summary>
    /// Formats each depth with up to three decimals in the invariant culture; for example, 0.1
    /// becomes "0.1" and 1234.56789 becomes "1234.568". Both headers are omitted unless both depths
    /// exist.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildDepthHeaders(DepthCaptureResult? result)
    {
        if (result is null || result.MinMeters is null || result.MaxMeters is null)
            return null;
        return new Dictionary<string, string>
        {
            ["X-RhinoBanana-Depth-MinMeters"] = result.MinMeters.Value.ToString("0.###", CultureInfo.InvariantCulture),
            ["X-RhinoBanana-Depth-MaxMeters"] = result.MaxMeters.Value.ToString("0.###", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Measures the depth of the first corner of the near and far frustum rectangles with
    /// viewport.GetDepth and converts model units to meters. Both depths are negated when both are
    /// negative and swapped so that min ≤ max. Example: a millimeter model (0.001 m per unit) with
    /// depths 100 and 50000 gives 0.1 and 50 meters; any failed step gives (null, null).
    /// </summary>
    private static (double? MinMeters, double? MaxMeters) GetDepthRangeMeters(RhinoDoc doc, RhinoViewport viewport)
    {
        var unitScale = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
        if (!IsFinite(unitScale) || unitScale <= 0)
            return (null, null);

        var nearRect = viewport.GetNearRect();
        var farRect = viewport.GetFarRect();
        if (nearRect is null || nearRect.Length == 0 || farRect is null || farRect.Length == 0)
            return (null, null);

        if (!TryDepthFromPoint(viewport, nearRect[0], out var nearDepth))
            return (null, null);
        if (!TryDepthFromPoint(viewport, farRect[0], out var farDepth))
            return (null, null);

        if (!IsFinite(nearDepth) || !IsFinite(farDepth))
            return (null, null);

        if (nearDepth < 0 && farDepth < 0)
        {
            nearDepth = -nearDepth;
            farDepth = -farDepth;
        }

        if (farDepth < nearDepth)
        {
            (nearDepth, farDepth) = (farDepth, nearDepth);
        }

        return (nearDepth * unitScale, farDepth * unitScale);
    }

    /// <summary>
    /// An invalid point returns false with depth left at 0, so GetDepth is only called with valid
    /// points.
    /// </summary>
    private static bool TryDepthFromPoint(RhinoViewport viewport, Point3d point, out double depth)
    {
        depth = 0;
        if (!point.IsValid)
            return false;
        return viewport.GetDepth(point, out depth);
    }

    /// <summary>
    /// Maps each z value linearly between the buffer's MinZ and MaxZ onto gray levels 0–255,
    /// sampling source pixels by nearest neighbor to fill the target size. Example: minZ 0.2, maxZ
    /// 0.8 and z 0.5 give normalized 0.5, and round(127.5) gives gray 128. A non-finite MinZ
    /// becomes 0 and a non-finite MaxZ becomes MinZ+1, and a range of zero or less becomes 1, so
    /// the division stays defined.
    /// </summary>
    private static byte[] EncodeZBufferToPng(
        ZBufferCapture capture,
        int targetWidth,
        int targetHeight,
        int sourceWidth,
        int sourceHeight,
        CropBox? crop)
    {
        targetWidth = Math.Max(1, targetWidth);
        targetHeight = Math.Max(1, targetHeight);
        // Source sizes are raised to at least 1, so the Clamp upper bounds sourceWidth−1 and
        // sourceHeight−1 below are never negative.
        sourceWidth = Math.Max(1, sourceWidth);
        sourceHeight = Math.Max(1, sourceHeight);
        var minZ = capture.MinZ();
        var maxZ = capture.MaxZ();
        if (!IsFinite(minZ)) minZ = 0f;
        if (!IsFinite(maxZ)) maxZ = minZ + 1f;
        var range = maxZ - minZ;
        if (!IsFinite(range) || range <= 0f) range = 1f;

        var bytes = new byte[targetWidth * targetHeight * 4];
        // Maps the first and last target pixels onto the first and last source pixels; for
        // example, source 1920 to target 1024 gives xScale 1919/1023 ≈ 1.876, so x = 1023 samples
        // source column 1919.
        var xScale = targetWidth > 1 ? (sourceWidth - 1) / (double)(targetWidth - 1) : 0;
        var yScale = targetHeight > 1 ? (sourceHeight - 1) / (double)(targetHeight - 1) : 0;
        var offset = 0;
        for (var y = 0; y < targetHeight; y++)
        {
            var sourceY = targetHeight > 1 ? (int)Math.Round(y * yScale) : 0;
            sourceY = Clamp(sourceY, 0, sourceHeight - 1);
            for (var x = 0; x < targetWidth; x++)
            {
                var sourceX = targetWidth > 1 ? (int)Math.Round(x * xScale) : 0;
                sourceX = Clamp(sourceX, 0, sourceWidth - 1);
                var z = capture.ZValueAt(sourceX, sourceY);
                if (!IsFinite(z))
                {
                    // Missing depth takes the maxZ value and so becomes full white.
                    z = maxZ;
                }
                var normalized = (z - minZ) / range;
                if (normalized < 0f) normalized = 0f;
                if (normalized > 1f) normalized = 1f;
                var gray = (byte)Math.Round(normalized * 255f);
                bytes[offset++] = gray; // B
                bytes[offset++] = gray; // G
                bytes[offset++] = gray; // R
                bytes[offset++] = 255;  // A
            }
        }

        // Crops the raw pixel buffer before encoding; the bounds check tests only the box size,
        // and ResolveCropBox, working from the same width and height, keeps X and Y inside the
        // image.
        if (crop is not null)
        {
            var cropBox = crop.Value;
            if (cropBox.Width > 0 &&
                cropBox.Height > 0 &&
                cropBox.Width <= targetWidth &&
                cropBox.Height <= targetHeight)
            {
                var cropRowBytes = cropBox.Width * 4;
                var cropped = new byte[cropBox.Width * cropBox.Height * 4];
                for (var row = 0; row < cropBox.Height; row++)
                {
                    var srcOffset = ((row + cropBox.Y) * targetWidth + cropBox.X) * 4;
                    Buffer.BlockCopy(bytes, srcOffset, cropped, row * cropRowBytes, cropRowBytes);
                }
                bytes = cropped;
                targetWidth = cropBox.Width;
                targetHeight = cropBox.Height;
            }
        }

        using var image = Image.LoadPixelData<Bgra32>(bytes, targetWidth, targetHeight);
        using var stream = new MemoryStream();
        image.Save(stream, PngFormat.Instance);
        return stream.ToArray();
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Inclusive bounds: the value below min returns min, above max returns max, otherwise it is
    /// unchanged.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
