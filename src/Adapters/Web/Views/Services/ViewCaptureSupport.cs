/*
 * Works out which Rhino view, named view or layout page a capture request targets, sizes the
 * capture in pixels, picks the display style or mode to render with, renders to a bitmap, and
 * reports the camera depth range in meters. A caller typically resolves the view with
 * ResolveViewForCapture, sizes it with GetCaptureSize or GetLayoutCaptureSize, chooses rendering
 * with ResolveCaptureDisplayTarget and then calls CaptureToBitmap, with ResolveCropBox giving a
 * centered crop for a requested aspect ratio. The class holds no state, and every size path ends
 * in ApplyMaxCaptureEdge. Layout page size and name are read through reflection and yield null
 * when unavailable.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.Versioning;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal static class ViewCaptureSupport
{
    /// <summary>
    /// Pixel limit for either side of every size this class returns; larger sizes are scaled down
    /// proportionally by ApplyMaxCaptureEdge.
    /// </summary>
    internal const int MaxCaptureEdge = 8192;

    /// <summary>
    /// The three lookups are independent, so one name can match a model view, a named view and a
    /// layout at once; a null document or blank name returns the type's default value.
    /// </summary>
    internal static CaptureTargetExistence GetCaptureTargetExistence(RhinoDoc? doc, string viewName)
    {
        if (doc is null || string.IsNullOrWhiteSpace(viewName))
        {
            return default;
        }

        var hasModelView = FindModelViewByName(doc, viewName) is not null;
        var hasNamedViewportView = FindNamedViewportInfo(doc, viewName) is not null;
        var hasLayoutView = FindLayoutViewByName(doc, viewName) is not null;

        return new CaptureTargetExistence(
            hasModelView,
            hasNamedViewportView,
            hasLayoutView
        );
    }

    /// <summary>
    /// Layout mode tries the named layout, then the active page view, then the first page view,
    /// then the active view, and never applies a named view; model mode starts from the active
    /// view, swaps in a model view whose active viewport name matches, and looks up a named view
    /// under the same name.
    /// </summary>
    internal static ViewResolution ResolveViewForCapture(RhinoDoc doc, string? viewName, ViewSelection viewSelection)
    {
        var isLayoutMode = viewSelection.HasFlag(ViewSelection.Layout);
        var view = isLayoutMode ? ResolveLayoutView(doc, viewName) : doc.Views.ActiveView;
        var isTrueModelView = false;
        ViewportInfo? namedViewportInfo = null;
        // Name lookups run only in model mode; a layout name was already consumed by
        // ResolveLayoutView above.
        if (!isLayoutMode && !string.IsNullOrWhiteSpace(viewName))
        {
            var namedModelView = FindModelViewByName(doc, viewName);
            if (namedModelView is not null)
            {
                view = namedModelView;
                isTrueModelView = true;
            }

            namedViewportInfo = FindNamedViewportInfo(doc, viewName);
        }

        if (isLayoutMode)
        {
            if (view == null)
            {
                view = ResolveLayoutView(doc);
            }

            if (view == null)
            {
                view = doc.Views.ActiveView!;
            }

            return new ViewResolution(view, null, false);
        }

        var wantsNamedView = viewSelection.HasFlag(ViewSelection.NamedView);
        var wantsWindow = viewSelection.HasFlag(ViewSelection.Window);
        // With only NamedView set, a found named view is applied; with NamedView and Window set, a
        // matching model view is captured as it stands, and the named view is applied only when no
        // model view matched.
        var shouldApplyNamedView = namedViewportInfo is not null && wantsNamedView && (!wantsWindow || !isTrueModelView);
        // A named camera cannot drive a page view, so the capture moves to the first non-page view
        // when one exists; this checks wantsNamedView rather than shouldApplyNamedView.
        if (wantsNamedView && namedViewportInfo is not null && view is RhinoPageView)
        {
            var modelView = FindFirstModelView(doc);
            if (modelView is not null)
            {
                view = modelView;
            }
        }

        view ??= doc.Views.ActiveView!;
        // The named viewport takes the capture viewport's screen port and aspect so the named
        // camera renders at the target view's pixel size and proportions; namedViewportInfo is the
        // instance built in FindNamedViewportInfo, not the stored named view.
        if (namedViewportInfo != null && view != null)
        {
            var capturePort = view.ActiveViewport ?? view.MainViewport;
            if (capturePort is not null)
            {
                var capturePortInfo = new ViewportInfo(capturePort);
                var screenPort = capturePortInfo.ScreenPort;
                namedViewportInfo.SetScreenPort(screenPort);
                namedViewportInfo.FrustumAspect = capturePort.ScreenPortAspect;
            }
        }

        return new ViewResolution(view, namedViewportInfo, shouldApplyNamedView);
    }

    /// <summary>
    /// For a page view the main viewport is the page itself and is preferred over an active detail;
    /// model views prefer their active viewport.
    /// </summary>
    internal static RhinoViewport? ResolveDepthViewport(RhinoView view)
    {
        if (view is RhinoPageView pageView)
        {
            return pageView.MainViewport ?? pageView.ActiveViewport;
        }

        return view.ActiveViewport ?? view.MainViewport;
    }

    /// <summary>
    /// Returns a centered crop to the target aspect, or null when there is no valid ratio or size,
    /// the aspects already match within 0.001, or the crop would cover the whole image. Example:
    /// 1920x1080 with target 1.0 has aspect 1.78, so width becomes round(1080*1)=1080,
    /// x=(1920-1080)/2=420, giving CropBox(420, 0, 1080, 1080).
    /// </summary>
    internal static CropBox? ResolveCropBox(int width, int height, double? aspectRatio)
    {
        if (!aspectRatio.HasValue || width <= 0 || height <= 0)
        {
            return null;
        }

        var target = aspectRatio.Value;
        if (!IsFinite(target) || target <= 0d)
        {
            return null;
        }

        var currentAspect = width / (double)height;
        if (!IsFinite(currentAspect))
        {
            return null;
        }

        if (Math.Abs(currentAspect - target) < 0.001)
        {
            return null;
        }

        var croppedWidth = width;
        var croppedHeight = height;

        // A wider image keeps its height and narrows; a taller one keeps its width and shortens.
        if (currentAspect > target)
        {
            croppedWidth = (int)Math.Round(height * target);
        }
        else
        {
            croppedHeight = (int)Math.Round(width / target);
        }

        // Keeps the crop inside the image and at least one pixel on each side, even for extreme
        // target ratios.
        croppedWidth = Clamp(croppedWidth, 1, width);
        croppedHeight = Clamp(croppedHeight, 1, height);

        // Integer division floors, so an odd leftover pixel ends up on the right or bottom.
        var croppedX = (width - croppedWidth) / 2;
        var croppedY = (height - croppedHeight) / 2;

        if (croppedX == 0 && croppedY == 0 && croppedWidth == width && croppedHeight == height)
        {
            return null;
        }

        return new CropBox(croppedX, croppedY, croppedWidth, croppedHeight);
    }

    /// <summary>
    /// A positive maxEdge scales the longer side to exactly maxEdge, up or down, after clamping it
    /// to MaxCaptureEdge; zero or less keeps the viewport's own size. Example: 1600x900 with
    /// maxEdge 800 gives ratio 0.5 and 800x450.
    /// </summary>
    internal static void GetCaptureSize(RhinoView view, int maxEdge, out int width, out int height)
    {
        var viewportSize = view.ActiveViewport.Size;
        width = Math.Max(1, viewportSize.Width);
        height = Math.Max(1, viewportSize.Height);
        maxEdge = Clamp(maxEdge, 0, MaxCaptureEdge);
        if (maxEdge > 0)
        {
            var currentMax = Math.Max(width, height);
            if (currentMax > 0)
            {
                var scaleRatio = maxEdge / (double)currentMax;
                width = Math.Max(1, (int)Math.Round(width * scaleRatio));
                height = Math.Max(1, (int)Math.Round(height * scaleRatio));
            }
        }

        ApplyMaxCaptureEdge(ref width, ref height);
    }

    /// <summary>
    /// Same sizing as the view overload, but from the given viewport instead of the view's active
    /// viewport.
    /// </summary>
    internal static void GetCaptureSize(RhinoViewport viewport, int maxEdge, out int width, out int height)
    {
        var viewportSize = viewport.Size;
        width = Math.Max(1, viewportSize.Width);
        height = Math.Max(1, viewportSize.Height);
        maxEdge = Clamp(maxEdge, 0, MaxCaptureEdge);
        if (maxEdge > 0)
        {
            var currentMax = Math.Max(width, height);
            if (currentMax > 0)
            {
                var scaleRatio = maxEdge / (double)currentMax;
                width = Math.Max(1, (int)Math.Round(width * scaleRatio));
                height = Math.Max(1, (int)Math.Round(height * scaleRatio));
            }
        }

        ApplyMaxCaptureEdge(ref width, ref height);
    }

    /// <summary>
    /// Sizes a layout from its page aspect, giving the longer side maxEdge, or the configured
    /// default when maxEdge is zero or less; example: a 297x210 page with edge 2000 gives 2000 by
    /// round(2000/1.414)=1414. Without usable page dimensions it falls back to the main or active
    /// viewport size, then to 1024x768.
    /// </summary>
    internal static void GetLayoutCaptureSize(RhinoPageView pageView, int maxEdge, out int width, out int height)
    {
        var (pageWidth, pageHeight) = ResolveLayoutDimensions(pageView);
        if (pageWidth is > 0 && pageHeight is > 0)
        {
            var pageAspect = pageWidth.Value / pageHeight.Value;
            if (IsFinite(pageAspect) && pageAspect > 0d)
            {
                var normalizedMaxEdge = Clamp(maxEdge, 0, MaxCaptureEdge);
                if (normalizedMaxEdge <= 0)
                {
                    normalizedMaxEdge = AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge;
                }

                // The second clamp also bounds the configured default to 1..MaxCaptureEdge.
                normalizedMaxEdge = Clamp(normalizedMaxEdge, 1, MaxCaptureEdge);
                if (pageAspect >= 1d)
                {
                    width = normalizedMaxEdge;
                    height = Math.Max(1, (int)Math.Round(width / pageAspect));
                }
                else
                {
                    height = normalizedMaxEdge;
                    width = Math.Max(1, (int)Math.Round(height * pageAspect));
                }

                ApplyMaxCaptureEdge(ref width, ref height);
                return;
            }
        }

        // Reached when either dimension is missing or the ratio is not finite and positive.
        var captureViewport = pageView.MainViewport ?? pageView.ActiveViewport;
        if (captureViewport is not null)
        {
            GetCaptureSize(captureViewport, maxEdge, out width, out height);
            return;
        }

        width = 1024;
        height = 768;
        ApplyMaxCaptureEdge(ref width, ref height);
    }

    /// <summary>
    /// Page size comes from PageWidth and PageHeight via reflection; if either is missing or not
    /// positive, the viewport's pixel size stands in, which is enough because GetLayoutCaptureSize
    /// uses only the ratio. A non-positive pixel side comes back as null.
    /// </summary>
    internal static (double? Width, double? Height) ResolveLayoutDimensions(RhinoPageView pageView)
    {
        var width = TryGetPositiveDoubleProperty(pageView, nameof(RhinoPageView.PageWidth));
        var height = TryGetPositiveDoubleProperty(pageView, nameof(RhinoPageView.PageHeight));
        if (width is not null && height is not null)
        {
            return (width, height);
        }

        var viewport = pageView.ActiveViewport ?? pageView.MainViewport;
        if (viewport is null)
        {
            return (null, null);
        }

        var screenPort = viewport.Size;
        return (
            screenPort.Width > 0 ? screenPort.Width : null,
            screenPort.Height > 0 ? screenPort.Height : null
        );
    }

    /// <summary>
    /// Takes the absolute screen port extents so negative widths or heights still give a size, and
    /// falls back to the viewport size, at least one pixel per side, when either is zero.
    /// </summary>
    internal static Size GetViewportScreenPortSize(RhinoViewport viewport)
    {
        var screenPort = new ViewportInfo(viewport).ScreenPort;
        var width = Math.Abs(screenPort.Width);
        var height = Math.Abs(screenPort.Height);
        if (width <= 0 || height <= 0)
        {
            var fallback = viewport.Size;
            width = Math.Max(1, fallback.Width);
            height = Math.Max(1, fallback.Height);
        }

        return new Size(width, height);
    }

    internal static DisplayModeDescription ResolveCaptureDisplayMode(Guid modeId)
    {
        // For the Rendered and Shaded ids a failed id lookup falls back to a lookup by that name;
        // other ids get only the id lookup.
        if (modeId == DisplayModeDescription.RenderedId)
        {
            return FallbackDisplayMode(modeId, "Rendered")!;
        }

        if (modeId == DisplayModeDescription.ShadedId)
        {
            return FallbackDisplayMode(modeId, "Shaded")!;
        }

        return FallbackDisplayMode(modeId)!;
    }

    internal static CaptureDisplayStyleProfile? ResolveCaptureDisplayStyle(Guid modeId)
    {
        return CaptureDisplayStyleProvider.Resolve(modeId);
    }

    internal static void CleanupLegacyCaptureDisplayModes()
    {
        CaptureDisplayStyleProvider.CleanupLegacyCaptureModes();
    }

    /// <summary>
    /// Precedence: no id means render as the view is, labeled "active-view"; a capture style
    /// profile with custom attributes wins over a built-in display mode; the label names whichever
    /// source was chosen.
    /// </summary>
    internal static CaptureDisplayTarget ResolveCaptureDisplayTarget(Guid? modeId)
    {
        if (modeId is null)
        {
            return new CaptureDisplayTarget(null, null, "active-view");
        }

        var styleProfile = ResolveCaptureDisplayStyle(modeId.Value);
        if (styleProfile is not null)
        {
            return new CaptureDisplayTarget(styleProfile.Attributes, null, styleProfile.SourceLabel);
        }

        var mode = ResolveCaptureDisplayMode(modeId.Value);
        return new CaptureDisplayTarget(null, mode, DisplayModeDescriptionFormatter.Describe(mode));
    }

    /// <summary>
    /// Uses attributes first, then a display mode, then the view's current display;
    /// ResolveCaptureDisplayTarget sets at most one of the two.
    /// </summary>
    internal static Bitmap? CaptureToBitmap(RhinoView view, Size captureSize, CaptureDisplayTarget target)
    {
        if (target.Attributes is not null)
        {
            return view.CaptureToBitmap(captureSize, target.Attributes);
        }

        if (target.Mode is not null)
        {
            return view.CaptureToBitmap(captureSize, target.Mode);
        }

        return view.CaptureToBitmap(captureSize);
    }

    /// <summary>
    /// Measures depth at the first corner of the near and far frustum rectangles and converts model
    /// units to meters; example: in millimeters (0.001 m per unit) depths of 10 and 5000 become
    /// 0.01 and 5.0. Any failed or non-finite step yields (null, null).
    /// </summary>
    internal static (double? Min, double? Max) GetDepthRangeMeters(RhinoDoc doc, RhinoViewport viewport)
    {
        var metersPerUnit = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
        if (!IsFinite(metersPerUnit) || metersPerUnit <= 0d)
        {
            return (null, null);
        }

        var nearRect = viewport.GetNearRect();
        var farRect = viewport.GetFarRect();
        if (nearRect is null || nearRect.Length == 0 || farRect is null || farRect.Length == 0)
        {
            return (null, null);
        }

        if (!TryDepthFromPoint(viewport, nearRect[0], out var nearDepth) ||
            !TryDepthFromPoint(viewport, farRect[0], out var farDepth))
        {
            return (null, null);
        }

        if (!IsFinite(nearDepth) || !IsFinite(farDepth))
        {
            return (null, null);
        }

        var near = nearDepth;
        var far = farDepth;
        // Both depths negative are flipped to positive, and a reversed pair is swapped, so Min is
        // never above Max.
        if (near < 0d && far < 0d)
        {
            near = -near;
            far = -far;
        }

        if (far < near)
        {
            (near, far) = (far, near);
        }

        return (near * metersPerUnit, far * metersPerUnit);
    }

    /// <summary>
    /// Rejects NaN and both infinities; used for ratios, unit scales and depths.
    /// </summary>
    internal static bool IsFinite(double value) => !(double.IsNaN(value) || double.IsInfinity(value));

    /// <summary>
    /// First non-page view in the order doc.Views enumerates them, or null when only layouts exist.
    /// </summary>
    private static RhinoView? FindFirstModelView(RhinoDoc doc)
    {
        foreach (var view in doc.Views)
        {
            if (view is not null && view is not RhinoPageView)
            {
                return view;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches the active viewport name case-insensitively and skips page views; a null name never
    /// matches because viewportName is never null.
    /// </summary>
    private static RhinoView? FindModelViewByName(RhinoDoc doc, string? requestedName)
    {
        foreach (var view in doc.Views)
        {
            if (view is null || view is RhinoPageView)
            {
                continue;
            }

            var viewportName = view.ActiveViewport?.Name ?? string.Empty;
            if (string.Equals(viewportName, requestedName, StringComparison.OrdinalIgnoreCase))
            {
                return view;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks the name up in the document's named view table and returns a new ViewportInfo built
    /// from the stored viewport, which ResolveViewForCapture then edits.
    /// </summary>
    private static ViewportInfo? FindNamedViewportInfo(RhinoDoc doc, string? requestedName)
    {
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return null;
        }

        var namedViews = doc.NamedViews;
        if (namedViews is null)
        {
            return null;
        }

        var index = namedViews.FindByName(requestedName);
        if (index < 0)
        {
            return null;
        }

        var info = namedViews[index];
        if (info?.Viewport is null)
        {
            return null;
        }

        return new ViewportInfo(info.Viewport);
    }

    /// <summary>
    /// Only page views are considered, and the first match in enumeration order wins.
    /// </summary>
    private static RhinoPageView? FindLayoutViewByName(RhinoDoc doc, string? requestedName)
    {
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return null;
        }

        if (doc.Views is null)
        {
            return null;
        }

        foreach (var view in doc.Views)
        {
            if (view is not RhinoPageView pageView)
            {
                continue;
            }

            if (IsLayoutNameMatch(pageView, requestedName))
            {
                return pageView;
            }
        }

        return null;
    }

    private static RhinoPageView? ResolveLayoutView(RhinoDoc doc, string? viewName = null)
    {
        if (doc.Views is null)
        {
            return null;
        }

        // The name is trimmed, and a blank name skips the name lookup and goes straight to the
        // active or first page view.
        var requestedName = (viewName ?? string.Empty).Trim();
        if (requestedName.Length > 0)
        {
            var namedLayoutView = FindLayoutViewByName(doc, requestedName);
            if (namedLayoutView is not null)
            {
                return namedLayoutView;
            }
        }

        if (doc.Views.ActiveView is RhinoPageView activePageView)
        {
            return activePageView;
        }

        foreach (var view in doc.Views)
        {
            if (view is RhinoPageView pageView)
            {
                return pageView;
            }
        }

        return null;
    }

    /// <summary>
    /// A layout matches on its active viewport name (possibly a detail), its main viewport name, or
    /// its page name, all case-insensitive.
    /// </summary>
    private static bool IsLayoutNameMatch(RhinoPageView pageView, string requestedName)
    {
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return false;
        }

        var activeName = pageView.ActiveViewport?.Name ?? string.Empty;
        if (string.Equals(activeName, requestedName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var mainName = pageView.MainViewport?.Name ?? string.Empty;
        if (string.Equals(mainName, requestedName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var layoutName = TryGetLayoutPageName(pageView);
        return string.Equals(layoutName, requestedName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// PageName is read through reflection so a missing property or throwing getter returns null
    /// instead of an exception; blank names are also returned as null, and surrounding whitespace
    /// is trimmed.
    /// </summary>
    internal static string? TryGetLayoutPageName(RhinoPageView pageView)
    {
        try
        {
            var prop = typeof(RhinoPageView).GetProperty(nameof(RhinoPageView.PageName), BindingFlags.Public | BindingFlags.Instance);
            if (prop is null)
            {
                return null;
            }

            var value = prop.GetValue(pageView) as string;
            var normalized = (value ?? string.Empty).Trim();
            return normalized.Length == 0 ? null : normalized;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scales both sides down only when the longer side exceeds MaxCaptureEdge; example: 10000x5000
    /// uses scale 0.8192 and becomes 8192x4096.
    /// </summary>
    private static void ApplyMaxCaptureEdge(ref int width, ref int height)
    {
        var currentMax = Math.Max(width, height);
        if (currentMax <= MaxCaptureEdge)
        {
            return;
        }

        var scale = MaxCaptureEdge / (double)currentMax;
        width = Math.Max(1, (int)Math.Round(width * scale));
        height = Math.Max(1, (int)Math.Round(height * scale));
    }

    /// <summary>
    /// The id lookup comes first; alternateName is tried only when that fails, and a null or empty
    /// name leaves the failed result.
    /// </summary>
    private static DisplayModeDescription? FallbackDisplayMode(Guid modeId, string? alternateName = null)
    {
        var mode = DisplayModeDescription.GetDisplayMode(modeId);
        if (mode is not null || alternateName is null)
        {
            return mode;
        }

        if (!string.IsNullOrEmpty(alternateName))
        {
            mode = DisplayModeDescription.FindByName(alternateName);
        }

        return mode;
    }

    /// <summary>
    /// Accepts double, float, int or long values; any other type becomes NaN and, like non-finite
    /// or non-positive values and any reflection exception, yields null.
    /// </summary>
    private static double? TryGetPositiveDoubleProperty(object? target, string propertyName)
    {
        if (target is null || string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        try
        {
            var prop = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (prop is null)
            {
                return null;
            }

            var raw = prop.GetValue(target);
            var value = raw switch
            {
                double d => d,
                float f => f,
                int i => i,
                long l => l,
                _ => double.NaN
            };

            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
            {
                return null;
            }

            return value;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// An invalid point skips GetDepth and returns false with depth 0.
    /// </summary>
    private static bool TryDepthFromPoint(RhinoViewport viewport, Point3d point, out double depth)
    {
        depth = 0d;
        if (!point.IsValid)
        {
            return false;
        }

        return viewport.GetDepth(point, out depth);
    }

    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}

/// <summary>
/// The view to capture, the named camera to use if any, and whether that camera should be applied.
/// </summary>
internal sealed record ViewResolution(RhinoView View, ViewportInfo? NamedViewportInfo, bool ShouldApplyNamedView);

/// <summary>
/// Byte payload together with the near and far range in meters; each part is nullable.
/// </summary>
internal sealed record DepthCaptureResult(byte[]? Bytes, double? MinMeters, double? MaxMeters);
