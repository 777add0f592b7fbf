/*
 * Rewrites a display attribute set in place into a fixed capture look. A shared pass turns shading
 * on, turns lights, isocurves, grips, clipping display and every grid and axis switch off, and
 * shows text and annotations. A mode pass then runs for the built-in Shaded or Rendered id: both
 * hide curves, edges, points, text and annotations, set a white fill and clear hatch effects.
 * Shaded also turns off shadows and assigned materials, while Rendered turns both on. Any other id
 * gets only the shared pass. The mode pass must run second, because its ShowText and
 * ShowAnnotations false values replace the shared true ones.
 */
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;

internal static class CaptureDisplayStyleOverrides
{
    internal static void Apply(Guid modeId, DisplayPipelineAttributes attributes)
    {
        ApplySharedOverrides(attributes);
        if (modeId == DisplayModeDescription.ShadedId)
            ApplyShadedOverrides(attributes);
        else if (modeId == DisplayModeDescription.RenderedId)
            ApplyRenderedOverrides(attributes);
    }

    private static void ApplySharedOverrides(DisplayPipelineAttributes attributes)
    {
        attributes.ShadingEnabled = true;
        attributes.ShadeVertexColors = false;
        attributes.ShowLights = false;
        attributes.DisableConduits = false;
        attributes.DisableTransparency = false;
        attributes.IgnoreHighlights = false;
        attributes.XrayAllObjects = false;
        attributes.UseCustomObjectColor = false;
        attributes.UseCustomObjectMaterial = false;
        attributes.UseSingleCurveColor = false;
        attributes.CurveColor = System.Drawing.Color.Black;
        attributes.CurveThickness = 1;
        attributes.ShowIsoCurves = false;
        attributes.ShowClippingPlanes = false;
        attributes.ShowText = true;
        attributes.ShowAnnotations = true;
        attributes.ShowGrips = false;
        attributes.LockedObjectsDrawBehindOthers = false;
        // These four clipping switches are set by name through reflection. A Rhino build without
        // one of them, or a name not found among the writable bool properties, is skipped without
        // error.
        DisplayHatchEffectSupport.TrySetBoolProperty(attributes, "ShowClipIntersectionSurfaces", false);
        DisplayHatchEffectSupport.TrySetBoolProperty(attributes, "ShowClipIntersectionEdges", false);
        DisplayHatchEffectSupport.TrySetBoolProperty(attributes, "ShowClippingFills", false);
        DisplayHatchEffectSupport.TrySetBoolProperty(attributes, "ShowClippingEdges", false);
        ApplyViewSpecificGridOverrides(attributes);
    }

    /// <summary>
    /// Reachable from outside this class as well as from the shared pass. It does nothing when the
    /// per-view settings are null; otherwise it clears the document-grid, grid, axes, Z-axis,
    /// world-axes, grid-on-top, transparent-plane and blend switches.
    /// </summary>
    internal static void ApplyViewSpecificGridOverrides(DisplayPipelineAttributes attributes)
    {
        var viewDisplay = attributes.ViewSpecificAttributes;
        if (viewDisplay is null)
            return;

        viewDisplay.UseDocumentGrid = false;
        viewDisplay.DrawGrid = false;
        viewDisplay.DrawGridAxes = false;
        viewDisplay.DrawZAxis = false;
        viewDisplay.DrawWorldAxes = false;
        viewDisplay.ShowGridOnTop = false;
        viewDisplay.DrawTransparentGridPlane = false;
        viewDisplay.BlendGrid = false;
    }

    private static void ApplyShadedOverrides(DisplayPipelineAttributes attributes)
    {
        ApplyNoOverlayGeometry(attributes);
        attributes.CastShadows = false;
        // Objects are drawn without their assigned materials here, whereas Rendered sets this to
        // true.
        attributes.UseAssignedObjectMaterial = false;
        attributes.SetFill(System.Drawing.Color.White);
        DisplayHatchEffectSupport.DisableHatchRelatedEffects(attributes);
    }

    private static void ApplyRenderedOverrides(DisplayPipelineAttributes attributes)
    {
        // Rendered mode should keep the renderer's own material, lighting and
        // reflection/ambient behavior. Only disable overlay-like geometry and
        // keep a stable white/paper background fill.
        ApplyNoOverlayGeometry(attributes);
        // Unlike Shaded, shadows stay on, so captured Rendered images can show cast shadows.
        attributes.CastShadows = true;
        attributes.UseAssignedObjectMaterial = true;
        attributes.SetFill(System.Drawing.Color.White);
        DisplayHatchEffectSupport.DisableHatchRelatedEffects(attributes);
    }

    private static void ApplyNoOverlayGeometry(DisplayPipelineAttributes attributes)
    {
        attributes.ShowCurves = false;
        attributes.ShowSurfaceEdges = false;
        attributes.ShowTangentEdges = false;
        attributes.ShowTangentSeams = false;
        attributes.ShowPoints = false;
        attributes.ShowPointClouds = false;
        attributes.ShowText = false;
        attributes.ShowAnnotations = false;
    }
}
