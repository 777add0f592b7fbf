/*
 * Captures a layout page as PNG bytes by asking the page view for its preview image rather than
 * drawing a viewport through a display mode. Inside the delegate passed to RhinoThreadHelper, it
 * resolves the view with layout selection. It continues only for a RhinoPageView, sizes the
 * capture from the request's max edge, takes the preview bitmap and encodes it uncropped. A
 * missing document, a non-page view or a null bitmap yields null. With debug logging on, each
 * stage is timed and a summary plus page details are logged after encoding.
 */
using System.Diagnostics;
using System.Drawing;
using Rhino;
using Rhino.Display;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

internal sealed class ViewLayoutBitmapCaptureStrategy : IViewBitmapCaptureStrategy
{
    private readonly ImageEncodingService _imageEncoding;

    internal ViewLayoutBitmapCaptureStrategy(ImageEncodingService imageEncoding)
    {
        _imageEncoding = imageEncoding;
    }

    public ViewCaptureImageKind Kind => ViewCaptureImageKind.LayoutPreview;

    public Task<byte[]?> CaptureAsync(ViewCaptureRequest request)
    {
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => {
            var enableDebugLogging = DebugLogging.Enabled;
            // Stopwatches exist only when logging is on. Otherwise every timing block below is
            // skipped and the stage values stay 0.
            var totalSw = enableDebugLogging ? Stopwatch.StartNew() : null;
            var stageSw = enableDebugLogging ? Stopwatch.StartNew() : null;
            long resolveMs = 0;
            long sizeMs = 0;
            long captureMs = 0;
            long encodeMs = 0;
            var doc = RhinoDoc.ActiveDoc;
            if (doc?.Views is null)
                return null;

            // Layout selection is forced whatever request.ViewSelection holds; that field only
            // appears in the log line.
            var resolveResult = ViewCaptureSupport.ResolveViewForCapture(doc, request.ViewName, ViewSelection.Layout);
            // A resolved model view is rejected, so this strategy returns null rather than
            // capturing it.
            if (resolveResult.View is not RhinoPageView pageView)
                return null;

            // Each stage reads elapsed time and then restarts, so e.g. resolve=3 and size=1 are
            // separate spans, not running totals.
            if (stageSw is not null) {
                resolveMs = stageSw.ElapsedMilliseconds;
                stageSw.Restart();
            }

            ViewCaptureSupport.GetLayoutCaptureSize(pageView, request.MaxEdge, out var captureWidth, out var captureHeight);
            var captureSize = new Size(captureWidth, captureHeight);
            if (stageSw is not null) {
                sizeMs = stageSw.ElapsedMilliseconds;
                stageSw.Restart();
            }

            // The using declaration accepts null. The null check comes after the timing block so
            // capture time is recorded even when no bitmap came back.
            using var bitmap = CaptureLayoutPreviewBitmap(pageView, captureSize);
            if (stageSw is not null) {
                captureMs = stageSw.ElapsedMilliseconds;
                stageSw.Restart();
            }

            if (bitmap is null)
                return null;

            // The bitmap's own size, clamped to at least 1, goes to the encoder rather than the
            // requested size; both sizes are logged.
            var bitmapW = Math.Max(1, bitmap.Width);
            var bitmapH = Math.Max(1, bitmap.Height);
            // A null crop encodes the whole image, so request.AspectRatio has no effect on layout
            // captures.
            var pngBytes = _imageEncoding.EncodeBitmapToPngWithCrop(bitmap, bitmapW, bitmapH, crop: null);
            if (stageSw is not null)
                encodeMs = stageSw.ElapsedMilliseconds;
            if (totalSw is not null) {
                totalSw.Stop();
                LogLayoutCaptureContext(pageView, request, captureSize);
                DebugLogging.WriteLine(
                    $"RhinoBanana: capture layout view='{request.ViewName ?? string.Empty}' " +
                    $"selection={request.ViewSelection} maxEdge={request.MaxEdge} requestedSize={captureWidth}x{captureHeight} capturedSize={bitmapW}x{bitmapH} " +
                    $"mode='layout-page-preview' " +
                    $"stageMs resolve={resolveMs} size={sizeMs} capture={captureMs} encode={encodeMs} " +
                    $"bytes={pngBytes.Length} ms={totalSw.ElapsedMilliseconds}");
            }

            return pngBytes;
        });
    }

    /// <summary>
    /// Each side is clamped to at least 1, e.g. 0x480 becomes 1x480. The false argument asks for a
    /// color preview, matching grayscale=false in the log.
    /// </summary>
    internal static Bitmap CaptureLayoutPreviewBitmap(Rhino.Display.RhinoPageView pageView, Size captureSize)
    {
        var width = Math.Max(1, captureSize.Width);
        var height = Math.Max(1, captureSize.Height);
        return pageView.GetPreviewImage(new Size(width, height), false);
    }

    /// <summary>
    /// Runs only on the logging path. Null viewports are tolerated through the null-conditional
    /// reads, SafeString and FormatSize.
    /// </summary>
    private static void LogLayoutCaptureContext(Rhino.Display.RhinoPageView pageView, ViewCaptureRequest request, Size captureSize)
    {
        var pageName = SafeString(pageView.PageName);
        var paperName = SafeString(pageView.PaperName);
        var number = pageView.PageNumber;
        // Invariant culture keeps a dot separator regardless of locale, and "0.###" drops trailing
        // zeros, e.g. 210.0 prints as 210 and 8.5 as 8.5.
        var pageWidth = pageView.PageWidth.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        var pageHeight = pageView.PageHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        var pageActive = pageView.PageIsActive;
        var activeDetailId = pageView.ActiveDetailId;
        var activeViewport = pageView.ActiveViewport;
        var mainViewport = pageView.MainViewport;
        var activeName = SafeString(activeViewport?.Name);
        var mainName = SafeString(mainViewport?.Name);
        var activeSize = activeViewport?.Size;
        var mainSize = mainViewport?.Size;

        DebugLogging.WriteLine(
            $"RhinoBanana: layout context view='{request.ViewName ?? string.Empty}' page='{pageName}' paper='{paperName}' number={number} " +
            $"page={pageWidth}x{pageHeight} pageActive={pageActive} activeDetail={activeDetailId} " +
            $"activeViewport='{activeName}' activeSize={FormatSize(activeSize)} mainViewport='{mainName}' mainSize={FormatSize(mainSize)}");
        DebugLogging.WriteLine(
            $"RhinoBanana: layout preview-settings request={captureSize.Width}x{captureSize.Height} grayscale=false");
    }

    private static string FormatSize(Size? size)
    {
        // A size is absent when its viewport was null, and it prints as "n/a".
        if (!size.HasValue)
            return "n/a";
        return $"{size.Value.Width}x{size.Value.Height}";
    }

    private static string SafeString(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 ? "<none>" : trimmed;
    }
}
