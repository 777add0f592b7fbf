/*
 * Captures a regular view as PNG bytes, drawn through a capture display target and cropped to the
 * requested aspect ratio. Inside the delegate passed to RhinoThreadHelper, it resolves the view
 * with the request's own selection. It then computes size, display target and crop box, and opens
 * a viewport-state scope. For Shaded or Rendered requests only, it also opens a scope that hides
 * artifacts in the document. Both scopes stay open through capture and encoding; the using
 * declarations dispose bitmap, visibility scope and viewport scope in that order when the delegate
 * returns. A missing document, view or bitmap yields null.
 */
using System.Diagnostics;
using System.Drawing;
using Rhino;
using Rhino.Display;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;
using RhinoBanana.Services;
using RhinoDoc = Rhino.RhinoDoc;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

internal sealed class ViewStandardBitmapCaptureStrategy : IViewBitmapCaptureStrategy
{
    private readonly ImageEncodingService _imageEncoding;

    internal ViewStandardBitmapCaptureStrategy(ImageEncodingService imageEncoding)
    {
        _imageEncoding = imageEncoding;
    }

    public ViewCaptureImageKind Kind => ViewCaptureImageKind.Standard;

    public Task<byte[]?> CaptureAsync(ViewCaptureRequest request)
    {
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => {
            var enableDebugLogging = DebugLogging.Enabled;
            var totalSw = enableDebugLogging ? Stopwatch.StartNew() : null;
            var doc = RhinoDoc.ActiveDoc;
            if (doc?.Views is null)
                return null;

            var resolveResult = ViewCaptureSupport.ResolveViewForCapture(doc, request.ViewName, request.ViewSelection);
            var rhinoView = resolveResult.View;
            if (rhinoView is null)
                return null;

            ViewCaptureSupport.GetCaptureSize(rhinoView, request.MaxEdge, out var captureWidth, out var captureHeight);
            var captureSize = new Size(captureWidth, captureHeight);
            var displayTarget = ViewCaptureSupport.ResolveCaptureDisplayTarget(request.DisplayModeId);
            var cropBox = ViewCaptureSupport.ResolveCropBox(captureWidth, captureHeight, request.AspectRatio);

            using var viewportStateScope = CaptureViewportStateScope.Apply(doc, rhinoView.ActiveViewport, resolveResult);
            // A null using target is allowed, so modes other than Shaded and Rendered simply open
            // no visibility scope.
            using var objectVisibilityScope = ShouldHideShadedOrRenderedArtifacts(request.DisplayModeId)
                ? CaptureObjectVisibilityScope.HideShadedRenderedArtifacts(doc)
                : null;

            using var bitmap = ViewCaptureSupport.CaptureToBitmap(rhinoView, captureSize, displayTarget);
            if (bitmap is null)
                return null;

            // The requested size, not the bitmap's own, is passed along with the crop box derived
            // from the aspect ratio.
            var pngBytes = _imageEncoding.EncodeBitmapToPngWithCrop(bitmap, captureWidth, captureHeight, cropBox);
            if (totalSw is not null) {
                totalSw.Stop();
                // Only the two built-in ids get a name; a null or any other id is logged as
                // "view".
                var modeName = request.DisplayModeId switch {
                    var modeId when modeId == DisplayModeDescription.RenderedId => "rendered",
                    var modeId when modeId == DisplayModeDescription.ShadedId => "shaded",
                    _ => "view"
                };
                var aspectLabel = request.AspectRatio?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "none";
                DebugLogging.WriteLine(
                    $"RhinoBanana: capture {modeName} view='{request.ViewName ?? string.Empty}' " +
                    $"selection={request.ViewSelection} maxEdge={request.MaxEdge} size={captureWidth}x{captureHeight} aspect={aspectLabel} " +
                    $"mode='{displayTarget.Label}' bytes={pngBytes.Length} ms={totalSw.ElapsedMilliseconds}");
            }

            return pngBytes;
        });
    }

    /// <summary>
    /// Null means no display mode was requested, so nothing is hidden; e.g. RenderedId gives true
    /// and a custom mode id gives false.
    /// </summary>
    private static bool ShouldHideShadedOrRenderedArtifacts(Guid? displayModeId)
    {
        if (!displayModeId.HasValue)
            return false;

        var modeId = displayModeId.Value;
        return modeId == DisplayModeDescription.ShadedId || modeId == DisplayModeDescription.RenderedId;
    }
}
