/*
 * On the Rhino thread, reports the resolved view's 35 mm equivalent lens length and whether it
 * uses a perspective projection. When the resolution requests a named view, that projection is
 * applied and redrawn before the values are read. The finally block then restores the original
 * projection and redraws, so the view is left as it was even if reading throws.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using RhinoBanana.Adapters.RhinoHost;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

// Optical lens length only (35 mm equivalent from the viewport) and projection mode.
internal sealed class ViewCameraInfoService
{
    internal Task<CameraInfoResult?> GetCameraInfoAsync(string viewName, ViewSelection viewSelection)
    {
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            // A missing document, an unresolved view and a missing viewport all produce a null
            // result rather than an error.
            if (doc?.Views == null)
                return null;

            var resolution = ViewCaptureSupport.ResolveViewForCapture(doc, viewName, viewSelection);
            var view = resolution.View;
            if (view == null)
                return null;

            var viewport = view.ActiveViewport;
            if (viewport == null)
                return null;

            ViewportInfo? originalViewportInfo = null;
            bool viewportChanged = false;

            try
            {
                if (resolution.ShouldApplyNamedView && resolution.NamedViewportInfo != null)
                {
                    originalViewportInfo = new ViewportInfo(viewport);
                    viewport.SetViewProjection(new ViewportInfo(resolution.NamedViewportInfo), updateTargetLocation: false);
                    view.Redraw();
                    viewportChanged = true;
                }

                var lensLength = viewport.Camera35mmLensLength;
                var isPerspective = viewport.IsPerspectiveProjection;

                // Non-finite or non-positive lengths become NaN, which the next step turns into
                // null: 0 gives null, and 50 gives 50.
                if (!ViewCaptureSupport.IsFinite(lensLength) || lensLength <= 0)
                    lensLength = double.NaN;

                double? normalizedLens = !ViewCaptureSupport.IsFinite(lensLength)
                    ? null
                    : lensLength;

                return new CameraInfoResult(normalizedLens, isPerspective);
            }
            finally
            {
                if (originalViewportInfo != null)
                {
                    viewport.SetViewProjection(originalViewportInfo, updateTargetLocation: false);
                    if (viewportChanged)
                        view.Redraw();
                }
            }
        });
    }
}
