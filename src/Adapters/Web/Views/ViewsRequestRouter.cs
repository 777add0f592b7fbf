/*
 * Routes the views API. A case-insensitive exact match on the path lists capture targets, and
 * prefix matches on the raw path dispatch to rendered, layer-colour, layout and depth previews,
 * camera info, screenshots and text thumbnails. Each capture route first requires GET, then
 * resolves the target id through ResolveCaptureTargetAsync, which writes its own 400 error and
 * returns null when the id is bad or stale. Image size comes from the maxEdge query value clamped
 * by NormalizeCaptureEdge. Previews that yield no image answer 404 with a marker header. The
 * capture service shares the router's single image encoder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using RhinoBanana.Adapters.Web.Api;
using RhinoBanana.Adapters.Web.Views.Services;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Views;

internal sealed class ViewsRequestRouter
{
    private readonly ViewsListService _listService;
    private readonly ViewCaptureService _captureService;
    private readonly ImageEncodingService _imageEncodingService;

    internal ViewsRequestRouter()
    {
        // This one encoder instance backs both the capture service and the thumbnail text
        // rendering in HandleAsync.
        _imageEncodingService = new ImageEncodingService();
        _captureService = new ViewCaptureService(_imageEncodingService);
        _listService = new ViewsListService();
    }

    /// <summary>
    /// Hard upper bound in pixels on the capture edge. NormalizeCaptureEdge applies it even to the
    /// configured default.
    /// </summary>
    private const int MaxCaptureEdge = 8192;

    internal async Task HandleAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token)
    {
        // Routes and defaults are read from the current app constants on every request, not cached
        // in the router.
        var appConstants = AppConstantsProvider.Current;
        var routes = appConstants.WebServer.Api.Routes;
        var defaults = appConstants.WebServer.Api.Defaults;

        // Only the list route is compared with the whole Path. Every route below is a prefix test
        // on RawPath, which the query parsers also read. The tests run in this order, so the first
        // matching prefix wins.
        if (string.Equals(request.Path, routes.Views, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsGet)
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            else
            {
                // The target list is wrapped in the JSON data envelope with status 200.
                var response = await _listService.GetCaptureTargetsAsync(token).ConfigureAwait(false);
                await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", response)
                                     .ConfigureAwait(false);
            }
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewRenderPreview, StringComparison.OrdinalIgnoreCase))
        {
            // The render preview passes Rhino's Rendered display mode id to the mode-specific
            // capture.
            await HandlePreviewAsync(
                    stream,
                    request,
                    Rhino.Display.DisplayModeDescription.RenderedId,
                    token)
                .ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewShadedPreview, StringComparison.OrdinalIgnoreCase))
        {
            // The shaded route is served by the layer-colour preview, not by a display-mode
            // capture.
            await HandleLayerPreviewAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewLayoutPreview, StringComparison.OrdinalIgnoreCase))
        {
            await HandleLayoutPreviewAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewDepthPreview, StringComparison.OrdinalIgnoreCase))
        {
            await HandleDepthPreviewAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewCameraInfo, StringComparison.OrdinalIgnoreCase))
        {
            await HandleCameraInfoAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewScreenshot, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                        .ConfigureAwait(false);
                return;
            }

            // A null target means ResolveCaptureTargetAsync has already written the 400 response,
            // so the handler only returns.
            var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                             .ConfigureAwait(false);
            if (target is null)
                return;

            var captureTarget = target.Value;
            // The maxEdge query value, with the configured default given to the parser, is
            // clamped. For example, maxEdge=20000 becomes 8192.
            var maxEdge = NormalizeCaptureEdge(
                QueryStringParser.GetIntOrDefault(
                    request.RawPath,
                    "maxEdge",
                    defaults.ScreenshotMaxEdge));
            // Screenshots pass no aspect ratio, unlike the preview routes.
            var pngBytes = await _captureService
                                 .CaptureViewPngAsync(captureTarget.ViewName,
                                                      maxEdge,
                                                      captureTarget.ViewSelection,
                                                      null,
                                                      token)
                                 .ConfigureAwait(false);
            // A null or empty image gives a plain 404, without the preview-missing header that the
            // preview routes send.
            if (pngBytes is not { Length: > 0 })
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "")
                                        .ConfigureAwait(false);
                return;
            }

            await HttpResponseWriter
                  .WriteResponseAsync(stream, 200, "OK", pngBytes, "image/png")
                  .ConfigureAwait(false);
            return;
        }

        if (request.RawPath.StartsWith(routes.ViewThumb, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                        .ConfigureAwait(false);
                return;
            }

            var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                             .ConfigureAwait(false);
            if (target is null)
                return;

            var captureTarget = target.Value;

            // The thumbnail is not a capture: it is a PNG of the view name drawn as text. "Saved
            // View" is used when the name is blank.
            var viewName = string.IsNullOrWhiteSpace(captureTarget.ViewName)
                               ? "Saved View"
                               : captureTarget.ViewName;
            var pngBytes = _imageEncodingService.RenderTextPng(viewName);
            await HttpResponseWriter.WriteResponseAsync(stream,
                                                        200,
                                                        "OK",
                                                        pngBytes,
                                                        "image/png")
                                    .ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
    }

    /// <summary>
    /// Serves a PNG captured in the given display mode. The render preview route calls it with the
    /// Rendered mode id.
    /// </summary>
    private async Task HandlePreviewAsync(
        Stream stream,
        HttpRequest request,
        Guid modeId,
        CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                    .ConfigureAwait(false);
            return;
        }

        var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                         .ConfigureAwait(false);
        if (target is null)
            return;

        var captureTarget = target.Value;
        var maxEdge = NormalizeCaptureEdge(
            QueryStringParser.GetIntOrDefault(
                request.RawPath,
                "maxEdge",
                AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge));
        // The raw aspectRatio text is handed to the capture service for parsing, and a missing
        // parameter is passed as null.
        var aspectRatio = _captureService.ParseAspectRatio(
            QueryStringParser.TryGet(request.RawPath, "aspectRatio", out var raw) ? raw : null);

        var pngBytes =
            await _captureService
                .CaptureViewPngWithModeAsync(captureTarget.ViewName,
                                             maxEdge,
                                             modeId,
                                             captureTarget.ViewSelection,
                                             aspectRatio,
                                             token)
                .ConfigureAwait(false);
        // Empty output becomes the header-marked 404 from WriteExpectedPreviewMissingAsync rather
        // than an error envelope.
        if (pngBytes is not { Length: > 0 })
        {
            await WriteExpectedPreviewMissingAsync(stream).ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", pngBytes, "image/png")
                                .ConfigureAwait(false);
    }

    /// <summary>
    /// Layer-colour preview for the shaded route. It uses the same GET check, target resolution,
    /// size clamp and aspect ratio handling as HandlePreviewAsync.
    /// </summary>
    private async Task HandleLayerPreviewAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                    .ConfigureAwait(false);
            return;
        }

        var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                         .ConfigureAwait(false);
        if (target is null)
            return;

        var captureTarget = target.Value;
        var maxEdge = NormalizeCaptureEdge(
            QueryStringParser.GetIntOrDefault(
                request.RawPath,
                "maxEdge",
                AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge));
        var aspectRatio = _captureService.ParseAspectRatio(
            QueryStringParser.TryGet(request.RawPath, "aspectRatio", out var raw) ? raw : null);

        var pngBytes =
            await _captureService
                .CaptureLayerColorPreviewPngAsync(captureTarget.ViewName,
                                                  maxEdge,
                                                  captureTarget.ViewSelection,
                                                  aspectRatio,
                                                  token)
                .ConfigureAwait(false);
        if (pngBytes is not { Length: > 0 })
        {
            await WriteExpectedPreviewMissingAsync(stream).ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", pngBytes, "image/png")
                                .ConfigureAwait(false);
    }

    /// <summary>
    /// The layout preview takes no aspect ratio but otherwise follows the same steps as the other
    /// previews.
    /// </summary>
    private async Task HandleLayoutPreviewAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                    .ConfigureAwait(false);
            return;
        }

        var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                         .ConfigureAwait(false);
        if (target is null)
            return;

        var captureTarget = target.Value;
        var maxEdge = NormalizeCaptureEdge(
            QueryStringParser.GetIntOrDefault(
                request.RawPath,
                "maxEdge",
                AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge));
        var pngBytes =
            await _captureService
                .CaptureLayoutPreviewPngAsync(captureTarget.ViewName,
                                              maxEdge,
                                              captureTarget.ViewSelection,
                                              token)
                .ConfigureAwait(false);
        if (pngBytes is not { Length: > 0 })
        {
            await WriteExpectedPreviewMissingAsync(stream).ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", pngBytes, "image/png")
                                .ConfigureAwait(false);
    }

    /// <summary>
    /// The depth preview returns the PNG plus optional depth-range headers built from the same
    /// capture result.
    /// </summary>
    private async Task HandleDepthPreviewAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                    .ConfigureAwait(false);
            return;
        }

        var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                         .ConfigureAwait(false);
        if (target is null)
            return;

        var captureTarget = target.Value;
        var maxEdge = NormalizeCaptureEdge(
            QueryStringParser.GetIntOrDefault(
                request.RawPath,
                "maxEdge",
                AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge));
        var aspectRatio = _captureService.ParseAspectRatio(
            QueryStringParser.TryGet(request.RawPath, "aspectRatio", out var raw) ? raw : null);
        var depthCapture = await _captureService
                                 .CaptureDepthPngAsync(
                                     captureTarget.ViewName,
                                     maxEdge,
                                     captureTarget.ViewSelection,
                                     aspectRatio,
                                     token)
                                 .ConfigureAwait(false);
        // A null capture result and an empty byte array both lead to the preview-missing 404.
        var pngBytes =
            depthCapture?.Bytes;
        if (pngBytes is not { Length: > 0 })
        {
            await WriteExpectedPreviewMissingAsync(stream).ConfigureAwait(false);
            return;
        }

        // Headers are null when the range is unknown, and the image is still sent with 200.
        var headers = BuildDepthHeaders(depthCapture);
        await HttpResponseWriter
              .WriteResponseAsync(stream, 200, "OK", pngBytes, "image/png", headers)
              .ConfigureAwait(false);
    }

    /// <summary>
    /// Reports the target's lens length and projection as JSON. A null result from the capture
    /// service gives the preview-missing 404.
    /// </summary>
    private async Task HandleCameraInfoAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                                    .ConfigureAwait(false);
            return;
        }

        var target = await ResolveCaptureTargetAsync(stream, request.RawPath, token)
                         .ConfigureAwait(false);
        if (target is null)
            return;

        var captureTarget = target.Value;
        var cameraInfo = await _captureService
                               .GetCameraInfoAsync(captureTarget.ViewName,
                                                   captureTarget.ViewSelection,
                                                   token)
                               .ConfigureAwait(false);
        if (cameraInfo is null)
        {
            await WriteExpectedPreviewMissingAsync(stream).ConfigureAwait(false);
            return;
        }

        // Projection is reduced to the string "perspective" or "parallel" from IsPerspective.
        var payload = new ViewCameraInfoResponse
        {
            LensMm     = cameraInfo.LensMm,
            Projection = cameraInfo.IsPerspective ? "perspective" : "parallel"
        };
        await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", payload)
                             .ConfigureAwait(false);
    }

    /// <summary>
    /// One shared read-only header set is attached to every preview-missing 404. It lets clients
    /// tell that 404 apart from the bare 404 sent for unknown routes, empty screenshots and
    /// non-matching paths.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string>
        PreviewMissingHeaders =
            new Dictionary<string, string>(1)
            {
                ["X-RhinoBanana-Expected-State"] = "preview-missing"
            };

    /// <summary>
    /// Both MinMeters and MaxMeters must be present, or no headers are returned. Values use
    /// invariant culture with at most three decimals, so 1.23456 becomes "1.235" and 2.0 becomes
    /// "2".
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildDepthHeaders(DepthCaptureResult? result)
    {
        if (result?.MinMeters is null || result.MaxMeters is null)
            return null;

        return new Dictionary<string, string>(2)
        {
            ["X-RhinoBanana-Depth-MinMeters"] =
                result.MinMeters.Value.ToString("0.###", CultureInfo.InvariantCulture),
            ["X-RhinoBanana-Depth-MaxMeters"] =
                result.MaxMeters.Value.ToString("0.###", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// A zero or negative request takes the configured default, and the result never exceeds
    /// MaxCaptureEdge. For example, 0 gives the default (capped), 12000 gives 8192, and 1024 stays
    /// 1024.
    /// </summary>
    private static int NormalizeCaptureEdge(int requested)
    {
        var defaultMaxEdge = AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge;
        return Math.Min(requested > 0 ? requested : defaultMaxEdge, MaxCaptureEdge);
    }

    /// <summary>
    /// Parses the target id from the raw path, then asks the capture service whether the target
    /// still exists. It returns the target when the returned code is blank. Otherwise it writes a
    /// 400 JSON error and returns null, so callers must stop without writing a second response.
    /// </summary>
    private async Task<CaptureTargetRequest?> ResolveCaptureTargetAsync(
        Stream stream,
        string rawPath,
        CancellationToken token)
    {
        if (CaptureTargetRequestParser.TryParse(
                rawPath,
                out var captureTarget,
                out var error))
        {
            var staleTargetCode = await _captureService
                                        .ValidateCaptureTargetAsync(captureTarget, token)
                                        .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(staleTargetCode))
                return captureTarget;

            // The stale code from the service becomes the error code, and the message is fixed
            // text.
            await WriteCaptureTargetErrorAsync(
                      stream,
                      staleTargetCode!,
                      "Requested capture target no longer exists. Refresh capture targets and choose another view.")
                  .ConfigureAwait(false);
            return null;
        }

        // Parse failures use the invalid_target_id code with the parser's message.
        await WriteCaptureTargetErrorAsync(stream, "invalid_target_id", error).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Sends a 404 with an empty body, a plain-text UTF-8 content type and the preview-missing
    /// header.
    /// </summary>
    private static Task WriteExpectedPreviewMissingAsync(Stream stream)
    {
        return HttpResponseWriter.WriteResponseAsync(
            stream,
            404,
            "Not Found",
            [],
            "text/plain; charset=utf-8",
            PreviewMissingHeaders);
    }

    /// <summary>
    /// Every target error is a 400 JSON error envelope. A blank message falls back to the generic
    /// invalid-id text.
    /// </summary>
    private static Task WriteCaptureTargetErrorAsync(
        Stream stream,
        string code,
        string? error)
    {
        var message = !string.IsNullOrWhiteSpace(error)
                          ? error!
                          : "Invalid capture target id.";
        return ApiEndpointBase.WriteJsonErrorEnvelopeAsync(
            stream,
            400,
            "Bad Request",
            code,
            message);
    }
}
