/*
 * On the Rhino thread, captures the resolved view as a PNG for the LayerColorPreview kind. Size
 * and display target are computed first. Then three scopes are entered: the named-view projection,
 * LayerColorPreviewScope, and hiding of hatches, clipping planes and annotations, including those
 * in block definitions. The bitmap is captured with all three in effect, cropped to the requested
 * aspect and encoded. The scopes unwind in reverse order when the lambda returns.
 */
using Rhino;
using Rhino.Display;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web.Views.Services;
using RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

internal sealed class ViewLayerColorBitmapCaptureStrategy : IViewBitmapCaptureStrategy
{
    private readonly ImageEncodingService _imageEncoding;

    internal ViewLayerColorBitmapCaptureStrategy(ImageEncodingService imageEncoding)
    {
        _imageEncoding = imageEncoding;
    }

    public ViewCaptureImageKind Kind => ViewCaptureImageKind.LayerColorPreview;

    public Task<byte[]?> CaptureAsync(ViewCaptureRequest request)
    {
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            var stopwatch = DebugLogging.Enabled ? System.Diagnostics.Stopwatch.StartNew() : null;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || doc.Views == null)
                return null;

            var resolution = ViewCaptureSupport.ResolveViewForCapture(doc, request.ViewName, request.ViewSelection);
            var view = resolution.View;
            if (view == null)
                return null;

            // The size is taken from the view before the named projection is applied.
            ViewCaptureSupport.GetCaptureSize(view, request.MaxEdge, out var width, out var height);
            var size = new System.Drawing.Size(width, height);
            var layerColorTarget = ViewCaptureSupport.ResolveCaptureDisplayTarget(DisplayModeDescription.ShadedId);

            using var viewportState = CaptureViewportStateScope.Apply(doc, view.ActiveViewport, resolution);

            // Entered after the projection scope, so it is undone before the original projection
            // comes back.
            using var layerColors = LayerColorPreviewScope.Apply(doc);

            using var captureVisibility = CaptureObjectVisibilityScope.HideShadedRenderedArtifacts(doc);

            using var bitmap = ViewCaptureSupport.CaptureToBitmap(view, size, layerColorTarget);
            // A failed capture returns null; the scopes still restore the document on exit.
            if (bitmap == null)
                return null;

            // Null when no crop is needed, in which case the whole bitmap is encoded.
            var cropBox = ViewCaptureSupport.ResolveCropBox(width, height, request.AspectRatio);
            var bytes = _imageEncoding.EncodeBitmapToPngWithCrop(bitmap, width, height, cropBox);
            if (stopwatch != null)
            {
                stopwatch.Stop();
                var aspectText = request.AspectRatio.HasValue
                    ? request.AspectRatio.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    : "none";
                DebugLogging.WriteLine(
                    $"RhinoBanana: capture shaded view='{request.ViewName ?? string.Empty}' " +
                    $"selection={request.ViewSelection} maxEdge={request.MaxEdge} size={width}x{height} aspect={aspectText} " +
                    $"mode='{layerColorTarget.Label}' bytes={bytes.Length} ms={stopwatch.ElapsedMilliseconds}");
            }

            return bytes;
        });
    }
}
