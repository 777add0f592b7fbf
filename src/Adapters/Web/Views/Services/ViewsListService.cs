/*
 * Builds, on the Rhino thread, the list of capture targets offered to the web client and the id of
 * the active one. Each open view adds one entry keyed by its active viewport's name. Page views
 * become layout targets with page name and dimensions; the rest become model view targets. Then
 * every named view with a non-blank name becomes a saved view target. Each entry gets a thumbnail
 * URL and a fixed capability set for its kind, and without an active document the response is
 * empty.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects.Tables;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed class ViewsListService
{
    internal Task<Domain.Contracts.Generated.CaptureTargetsResponse> GetCaptureTargetsAsync(CancellationToken token)
    {
        return RhinoHost.RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            var targets = new List<Domain.Contracts.Generated.CaptureTargetItem>();
            var activeTargetId = string.Empty;

            if (doc?.Views != null)
            {
                // Built with the same codec and viewport name as the list entries, so the client
                // can match it to one of them.
                activeTargetId = CreateActiveTargetId(doc.Views.ActiveView);

                foreach (var view in doc.Views)
                {
                    if (view == null)
                        continue;

                    var viewportName = view.ActiveViewport?.Name ?? string.Empty;
                    // A blank viewport name gives no usable id, so such a view is left out.
                    if (string.IsNullOrWhiteSpace(viewportName))
                        continue;

                    // Page views are tested first; only they carry a page name and dimensions.
                    if (view is RhinoPageView layoutView)
                    {
                        var id = CaptureTargetIdCodec.CreateLayoutId(viewportName);
                        // The label falls back to the viewport name when the page name is blank.
                        var pageName = ViewCaptureSupport.TryGetLayoutPageName(layoutView);
                        var (width, height) = ViewCaptureSupport.ResolveLayoutDimensions(layoutView);
                        targets.Add(new Domain.Contracts.Generated.CaptureTargetItem
                        {
                            Id = id,
                            Label = string.IsNullOrWhiteSpace(pageName) ? viewportName : pageName,
                            Kind = "layout",
                            ThumbnailUrl = BuildThumbnailUrl(id, RhinoBanana.Services.AppConstantsProvider.Current.WebServer.Api.Routes.ViewScreenshot, true),
                            Width = width,
                            Height = height,
                            Capabilities = CreateLayoutCapabilities()
                        });
                        // Prevents a layout from also being listed as a model view.
                        continue;
                    }

                    var modelViewId = CaptureTargetIdCodec.CreateModelViewId(viewportName);
                    targets.Add(new Domain.Contracts.Generated.CaptureTargetItem
                    {
                        Id = modelViewId,
                        Label = viewportName,
                        Kind = "modelView",
                        ThumbnailUrl = BuildThumbnailUrl(modelViewId, RhinoBanana.Services.AppConstantsProvider.Current.WebServer.Api.Routes.ViewScreenshot, true),
                        Capabilities = CreateModelViewCapabilities()
                    });
                }
            }

            if (doc?.NamedViews != null)
            {
                var namedViews = doc.NamedViews;
                var namedCount = namedViews.Count;
                // Walks the named view table by index up to the count read once before the loop.
                for (int i = 0; i < namedCount; i++)
                {
                    var namedView = namedViews[i];
                    var name = namedView?.Name ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    // Two named views with the same name produce two entries with the same id.
                    var id = CaptureTargetIdCodec.CreateSavedViewId(name);

                    // Saved view thumbnails use the ViewThumb route without a maxEdge parameter,
                    // unlike the view screenshot URLs.
                    targets.Add(new Domain.Contracts.Generated.CaptureTargetItem
                    {
                        Id = id,
                        Label = name,
                        Kind = "savedView",
                        ThumbnailUrl = BuildThumbnailUrl(id, RhinoBanana.Services.AppConstantsProvider.Current.WebServer.Api.Routes.ViewThumb, includeMaxEdge: false),
                        Capabilities = CreateModelViewCapabilities()
                    });
                }
            }

            return new Domain.Contracts.Generated.CaptureTargetsResponse
            {
                ActiveTargetId = activeTargetId,
                Targets = targets
            };
        });
    }

    /// <summary>
    /// Returns an empty string when there is no active view or its viewport name is blank.
    /// </summary>
    private static string CreateActiveTargetId(RhinoView? activeView)
    {
        if (activeView == null)
            return string.Empty;

        var activeName = activeView.ActiveViewport?.Name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(activeName))
            return string.Empty;

        if (activeView is RhinoPageView)
            return CaptureTargetIdCodec.CreateLayoutId(activeName);

        return CaptureTargetIdCodec.CreateModelViewId(activeName);
    }

    /// <summary>
    /// Only the id is escaped; the route is inserted as given. An id containing a space, such as "a
    /// b", appears as targetId=a%20b, followed by &amp;maxEdge and the default when requested.
    /// </summary>
    private static string BuildThumbnailUrl(string targetId, string route, bool includeMaxEdge)
    {
        var escapedId = Uri.EscapeDataString(targetId);
        if (!includeMaxEdge)
            return $"{route}?targetId={escapedId}";

        var maxEdge = RhinoBanana.Services.AppConstantsProvider.Current.WebServer.Api.Defaults.ScreenshotMaxEdge;
        return $"{route}?targetId={escapedId}&maxEdge={maxEdge}";
    }

    /// <summary>
    /// Shared by model views and saved views: rendered, shaded, depth and camera info are
    /// supported, but layout preview is not.
    /// </summary>
    private static Domain.Contracts.Generated.CaptureTargetCapabilities CreateModelViewCapabilities()
    {
        return new Domain.Contracts.Generated.CaptureTargetCapabilities
        {
            SupportsRenderedPreview = true,
            SupportsShadedPreview = true,
            SupportsLayoutPreview = false,
            SupportsDepthPreview = true,
            SupportsCameraInfo = true
        };
    }

    /// <summary>
    /// Layouts support only layout preview, the reverse of the model view set.
    /// </summary>
    private static Domain.Contracts.Generated.CaptureTargetCapabilities CreateLayoutCapabilities()
    {
        return new Domain.Contracts.Generated.CaptureTargetCapabilities
        {
            SupportsRenderedPreview = false,
            SupportsShadedPreview = false,
            SupportsLayoutPreview = true,
            SupportsDepthPreview = false,
            SupportsCameraInfo = false
        };
    }
}
