/*
 * Applies a saved named view's projection to a viewport for the duration of a capture and restores
 * it on Dispose. Apply records the document's modified flag first. Then, only when the resolution
 * asks for a named view and supplies its ViewportInfo, it snapshots the current projection and
 * sets the named one. Dispose puts the snapshot back if one was taken, then resets the modified
 * flag; errors in either step are ignored.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

internal sealed class CaptureViewportStateScope : IDisposable
{
    private readonly RhinoDoc _doc;
    private readonly RhinoViewport _viewport;
    /// <summary>
    /// Null when no named view was applied, which tells Dispose to leave the projection alone.
    /// </summary>
    private readonly ViewportInfo _originalViewportInfo;
    private readonly bool _wasModified;

    private CaptureViewportStateScope(RhinoDoc doc, RhinoViewport viewport, ViewportInfo originalViewportInfo, bool wasModified)
    {
        _doc = doc;
        _viewport = viewport;
        _originalViewportInfo = originalViewportInfo;
        _wasModified = wasModified;
    }

    internal static CaptureViewportStateScope Apply(RhinoDoc doc, RhinoViewport viewport, ViewResolution resolution)
    {
        // Read before the projection changes, so the value restored in Dispose is the pre-capture
        // state.
        var originalModified = doc.Modified;
        var originalViewportInfo = ApplyNamedViewIfRequested(viewport, resolution);

        return new CaptureViewportStateScope(doc, viewport, originalViewportInfo, originalModified);
    }

    public void Dispose()
    {
        if (_originalViewportInfo != null && _viewport != null)
        {
            try
            {
                _viewport.SetViewProjection(_originalViewportInfo, updateTargetLocation: false);
            }
            catch
            {
            }
        }

        try
        {
            // Restores the modified flag after the projection, so a capture does not mark the
            // document as changed.
            _doc.Modified = _wasModified;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the snapshot to restore later, or null when nothing was changed because of a missing
    /// viewport, no request, no named view data, or a failure.
    /// </summary>
    private static ViewportInfo? ApplyNamedViewIfRequested(RhinoViewport viewport, ViewResolution resolution)
    {
        if (viewport == null)
            return null;

        if (!resolution.ShouldApplyNamedView)
            return null;

        if (resolution.NamedViewportInfo == null)
            return null;

        try
        {
            // The snapshot is taken before the named projection is set; taking it afterward would
            // restore the named view instead of the user's.
            var original = new ViewportInfo(viewport);
            viewport.SetViewProjection(new ViewportInfo(resolution.NamedViewportInfo), updateTargetLocation: false);
            return original;
        }
        catch
        {
            return null;
        }
    }
}
