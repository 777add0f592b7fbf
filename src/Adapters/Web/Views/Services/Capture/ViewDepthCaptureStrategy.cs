/*
 * On the Rhino thread, captures a depth image of the resolved view as PNG bytes, together with the
 * near and far depth range in meters. The steps run in this order: resolve the view and its depth
 * viewport, apply any named view through a scope, compute the capture size, and open a z-buffer
 * capture. Then clipping planes are hidden, a shaded display mode is chosen, overlays are turned
 * off, a crop box is resolved, and the result is encoded. The using declarations dispose in
 * reverse order when the lambda returns. Clipping planes reappear first, then the z-buffer is
 * released, and last the projection and modified flag are restored.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

internal sealed class ViewDepthCaptureStrategy
{
    private readonly ImageEncodingService _imageEncoding;

    internal ViewDepthCaptureStrategy(ImageEncodingService imageEncoding)
    {
        _imageEncoding = imageEncoding;
    }

    internal Task<DepthCaptureResult?> CaptureAsync(ViewCaptureRequest request)
    {
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            // The stopwatch exists only while debug logging is on; its null value also skips the
            // timing log at the end.
            var stopwatch = DebugLogging.Enabled ? System.Diagnostics.Stopwatch.StartNew() : null;
            var doc = RhinoDoc.ActiveDoc;
            if (doc?.Views == null)
                return null;

            var resolution = ViewCaptureSupport.ResolveViewForCapture(doc, request.ViewName, request.ViewSelection);
            var view = resolution.View;
            if (view == null)
                return null;

            // The depth viewport is resolved separately from the view's active viewport, and both
            // names are logged below.
            var depthViewport = ViewCaptureSupport.ResolveDepthViewport(view);
            if (depthViewport == null)
                return null;

            // Applied before size, z-buffer and depth range are read, so all of them see the named
            // projection.
            using var viewportState = CaptureViewportStateScope.Apply(doc, depthViewport, resolution);

            ViewCaptureSupport.GetCaptureSize(depthViewport, request.MaxEdge, out var width, out var height);
            // Detailed diagnostics are written only with debug logging on and either resolved
            // named view data or a selection that includes NamedView.
            var logDepthInfo = DebugLogging.Enabled && (resolution.NamedViewportInfo != null || request.ViewSelection.HasFlag(ViewSelection.NamedView));
            if (logDepthInfo)
            {
                var activeName = view.ActiveViewport?.Name ?? string.Empty;
                var requestedName = request.ViewName ?? string.Empty;
                var activeScreen = new ViewportInfo(depthViewport).ScreenPort;
                var namedScreen = resolution.NamedViewportInfo?.ScreenPort;
                var vpAspect = depthViewport.ScreenPortAspect;
                var namedAspect = resolution.NamedViewportInfo?.ScreenPortAspect;
                var aspectText = request.AspectRatio.HasValue
                    ? request.AspectRatio.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    : "none";
                DebugLogging.WriteLine(
                    $"RhinoBanana: depth capture view='{requestedName}' active='{activeName}' " +
                    $"viewport='{depthViewport.Name}' size={depthViewport.Size.Width}x{depthViewport.Size.Height} " +
                    $"capture={width}x{height} aspect={aspectText} named={resolution.NamedViewportInfo != null} applyNamed={resolution.ShouldApplyNamedView} " +
                    $"vpAspect={vpAspect:0.###} namedAspect={namedAspect:0.###}");
                if (namedScreen.HasValue)
                {
                    DebugLogging.WriteLine(
                        $"RhinoBanana: depth capture screenport named=({namedScreen.Value.X},{namedScreen.Value.Y},{namedScreen.Value.Width},{namedScreen.Value.Height}) " +
                        $"active=({activeScreen.X},{activeScreen.Y},{activeScreen.Width},{activeScreen.Height})");
                }
                else
                {
                    DebugLogging.WriteLine(
                        $"RhinoBanana: depth capture screenport active=({activeScreen.X},{activeScreen.Y},{activeScreen.Width},{activeScreen.Height})");
                }
            }
            // Disposed after the clipping-plane scope, because using declarations unwind in
            // reverse order.
            using var zBuffer = new Rhino.Display.ZBufferCapture(depthViewport);

            using var depthVisibility = CaptureObjectVisibilityScope.HideDepthClipPlanes(doc);

            // When no matching mode is found, the z-buffer keeps its default display mode.
            var captureMode = ViewCaptureSupport.ResolveCaptureDisplayMode(DisplayModeDescription.ShadedId);
            if (captureMode != null)
                zBuffer.SetDisplayMode(captureMode.Id);

            // Keeps isocurves, mesh wires, curves, points, text, annotations and lights out of the
            // depth image.
            zBuffer.ShowIsocurves(false);
            zBuffer.ShowMeshWires(false);
            zBuffer.ShowCurves(false);
            zBuffer.ShowPoints(false);
            zBuffer.ShowText(false);
            zBuffer.ShowAnnotations(false);
            zBuffer.ShowLights(false);

            // A null crop box means the full capture size is encoded without cropping.
            var cropBox = ViewCaptureSupport.ResolveCropBox(width, height, request.AspectRatio);
            if (logDepthInfo)
            {
                if (cropBox.HasValue)
                {
                    var crop = cropBox.Value;
                    DebugLogging.WriteLine($"RhinoBanana: depth capture crop x={crop.X} y={crop.Y} w={crop.Width} h={crop.Height}");
                }
                else
                {
                    DebugLogging.WriteLine("RhinoBanana: depth capture crop none");
                }
            }

            // The z-buffer's own dimensions go to the encoder beside the capture size, because the
            // two need not match.
            var screenPort = ViewCaptureSupport.GetViewportScreenPortSize(depthViewport);
            if (logDepthInfo)
            {
                DebugLogging.WriteLine($"RhinoBanana: depth capture zbuffer {screenPort.Width}x{screenPort.Height}");
            }
            var depthBytes = _imageEncoding.EncodeZBufferToPng(zBuffer, width, height, screenPort.Width, screenPort.Height, cropBox);
            // An empty encoding yields a null result instead of a depth result with no image.
            if (depthBytes.Length == 0)
                return null;

            // Read while the named projection is still applied, so the range matches the encoded
            // image.
            var (near, far) = ViewCaptureSupport.GetDepthRangeMeters(doc, depthViewport);

            if (stopwatch != null)
            {
                stopwatch.Stop();
                // Formatted with invariant culture to three decimals, so 1.7777 becomes 1.778
                // whatever the locale.
                var aspectText = request.AspectRatio.HasValue
                    ? request.AspectRatio.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    : "none";
                DebugLogging.WriteLine(
                    $"RhinoBanana: capture depth view='{request.ViewName ?? string.Empty}' " +
                    $"selection={request.ViewSelection} maxEdge={request.MaxEdge} size={width}x{height} aspect={aspectText} " +
                    $"bytes={depthBytes.Length} ms={stopwatch.ElapsedMilliseconds}");
            }

            return new DepthCaptureResult(depthBytes, near, far);
        });
    }
}
