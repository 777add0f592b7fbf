/*
 * Builds the layer list for the web client from the active Rhino document, reading all document
 * state on the Rhino thread. Renderable layers are fetched and given palette colors in one batch.
 * They are then filtered to those with a non-blank name and at least one counted object. Each
 * included layer reports its assigned color, whether it has a material, and its existing material
 * name. The response also flags whether any included layer lacks a material and carries the shaded
 * display background color. Most per-layer lookups wrap their Rhino access in try/catch and fall
 * back to an empty or default value.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Render;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web.Views.Services;
using RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;
using System.Drawing;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class LayersEndpoint : ApiEndpointBase
{
    private const string LogContext = "layers";

    protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        var payload = await GetLayersAsync(token).ConfigureAwait(false);

        await WriteJsonDataEnvelopeAsync(stream, 200, "OK", payload).ConfigureAwait(false);
    }

    private static Task<LayersResponse> GetLayersAsync(CancellationToken token)
    {
        // The document, layer and material reads all happen inside this delegate so they run on
        // the Rhino thread, and the endpoint awaits its result.
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            var result = new List<LayerItem>();
            var anyMissingMaterials = false;

            // With no active document the response still succeeds, with an empty layer list and
            // only the background color filled in.
            if (doc != null)
            {
                var renderableLayers = LayerQuery.GetRenderableLayers(doc);
                // Colors are assigned for all renderable layers at once, before filtering, and the
                // result is read by index, so entry i is taken to belong to renderableLayers[i].
                var colorAssignments = LayerColorPalette.AssignColors(
                    renderableLayers.ConvertAll(layer => new LayerColorRequest(layer.Id, layer.Color)));

                // The named palette entries are logged once per request, and only when debug
                // logging is on.
                if (DebugLogging.Enabled)
                {
                    DebugLogging.TryWriteApi(LogContext,
                        "palette snapshot " + LayerColorPalette.DescribeNamedPaletteEntriesForDebug(
                            "Black",
                            "DimGray",
                            "DarkSlateGray",
                            "Gray",
                            "DarkGray"));
                }

                for (var i = 0; i < renderableLayers.Count; i++)
                {
                    var layer = renderableLayers[i];
                    var layerName = layer.Name ?? "";
                    var objectCount = CountObjectsOnLayer(doc, layer);
                    var hasMat = HasRenderMaterial(layer);
                    var id = layer.Id.ToString();
                    // If the palette returned fewer entries than there are layers, the remaining
                    // layers get white and an empty color name instead of an out-of-range read.
                    var assignment = i < colorAssignments.Count ? colorAssignments[i] : default;
                    var hex = i < colorAssignments.Count ? assignment.Hex : "#FFFFFF";
                    var colorName = i < colorAssignments.Count ? assignment.Name : "";

                    if (DebugLogging.Enabled)
                    {
                        // Mirrors the inclusion test below so the log records why a layer would be
                        // skipped; a blank name is reported ahead of an empty object count.
                        var wouldInclude = !string.IsNullOrWhiteSpace(layerName) && objectCount > 0;
                        var skipReason = string.IsNullOrWhiteSpace(layerName)
                            ? "blank-name"
                            : objectCount <= 0 ? "no-renderable-objects" : "";
                        DebugLogging.TryWriteApi(LogContext,
                            FormatLayerAssignmentCandidateDebugMessage(
                                layer.Id,
                                layerName,
                                layer.Color,
                                colorName,
                                hex,
                                objectCount,
                                hasMat,
                                wouldInclude,
                                skipReason));
                        DebugLogging.TryWriteApi(
                            LogContext,
                            $"nearest layer='{layerName}' id={layer.Id} raw={LayerColorPalette.ToHex(layer.Color)} " +
                            $"{LayerColorPalette.DescribeNearestCandidatesForDebug(layer.Color, 5)}");
                    }

                    // Only named layers with at least one counted object reach the response, and
                    // only these can set the missing-materials flag. For example, a layer with 3
                    // objects and no material makes HasMissingMaterials true.
                    if (!string.IsNullOrWhiteSpace(layerName) && objectCount > 0)
                    {
                        if (!hasMat)
                            anyMissingMaterials = true;

                        var existingMaterialName = ResolveExistingMaterialName(doc, layer);
                        if (DebugLogging.Enabled)
                        {
                            DebugLogging.TryWriteApi(LogContext,
                                FormatLayerAssignmentDebugMessage(
                                    layer.Id,
                                    layerName,
                                    layer.Color,
                                    colorName,
                                    hex,
                                    objectCount,
                                    hasMat));
                        }

                        result.Add(new LayerItem
                        {
                            Id = id,
                            Name = layerName,
                            Color = hex,
                            ColorName = colorName,
                            HasMaterial = hasMat,
                            ExistingMaterialName = existingMaterialName,
                            ObjectCount = objectCount
                        });
                    }
                }
            }

            // The background is resolved even when there is no document, because it comes from the
            // shaded display target.
            var background = ResolveBackgroundColor();

            return new LayersResponse
            {
                Layers = result,
                HasMissingMaterials = anyMissingMaterials,
                BackgroundColor = background.Hex,
                BackgroundColorName = background.Name
            };
        });
    }

    /// <summary>
    /// Builds one candidate log line per renderable layer, skipped ones included. Null names become
    /// empty, the assigned hex is uppercased, and skipReason appears only when it is non-blank.
    /// </summary>
    internal static string FormatLayerAssignmentCandidateDebugMessage(
        Guid layerId,
        string? layerName,
        Color rawColor,
        string? assignedName,
        string? assignedHex,
        int objectCount,
        bool hasMaterial,
        bool includedInResponse,
        string? skipReason)
    {
        var safeName = (layerName ?? "").Trim();
        var safeColorName = (assignedName ?? "").Trim();
        var safeHex = string.IsNullOrWhiteSpace(assignedHex) ? "" : assignedHex!.Trim().ToUpperInvariant();
        var materialFlag = hasMaterial ? "true" : "false";
        var includedFlag = includedInResponse ? "true" : "false";
        var safeSkipReason = (skipReason ?? "").Trim();
        var skipPart = string.IsNullOrWhiteSpace(safeSkipReason) ? "" : " skipReason=" + safeSkipReason;
        return
            $"candidate layer='{safeName}' id={layerId} objects={objectCount} hasMaterial={materialFlag} " +
            $"included={includedFlag}{skipPart} raw={LayerColorPalette.ToHex(rawColor)} " +
            $"rgb={rawColor.R},{rawColor.G},{rawColor.B} assigned='{safeColorName}' assignedHex={safeHex}";
    }

    /// <summary>
    /// Carries the same fields as the candidate message minus inclusion and skip reason, and is
    /// logged only for layers added to the response.
    /// </summary>
    internal static string FormatLayerAssignmentDebugMessage(
        Guid layerId,
        string? layerName,
        Color rawColor,
        string? assignedName,
        string? assignedHex,
        int objectCount,
        bool hasMaterial)
    {
        var safeName = (layerName ?? "").Trim();
        var safeColorName = (assignedName ?? "").Trim();
        var safeHex = string.IsNullOrWhiteSpace(assignedHex) ? "" : assignedHex!.Trim().ToUpperInvariant();
        var materialFlag = hasMaterial ? "true" : "false";
        return
            $"layer='{safeName}' id={layerId} objects={objectCount} hasMaterial={materialFlag} " +
            $"raw={LayerColorPalette.ToHex(rawColor)} rgb={rawColor.R},{rawColor.G},{rawColor.B} " +
            $"assigned='{safeColorName}' assignedHex={safeHex}";
    }

    /// <summary>
    /// A non-negative material index is enough to count as having a material. Otherwise the
    /// RenderMaterial lookup decides, and an exception from it counts as no material.
    /// </summary>
    private static bool HasRenderMaterial(Rhino.DocObjects.Layer layer)
    {
        if (layer.RenderMaterialIndex >= 0)
            return true;

        try
        {
            return layer.RenderMaterial != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts only objects that are not deleted and are of a material-relevant type or linked block
    /// instances; any failure gives 0, which drops the layer from the list.
    /// </summary>
    private static int CountObjectsOnLayer(RhinoDoc doc, Rhino.DocObjects.Layer layer)
    {
        try
        {
            var objects = doc.Objects.FindByLayer(layer);
            if (objects == null || objects.Length == 0)
                return 0;

            var count = 0;
            for (var i = 0; i < objects.Length; i++)
            {
                var rhinoObject = objects[i];
                // Null or deleted entries are skipped so they cannot keep an otherwise empty layer
                // in the list.
                if (rhinoObject == null || rhinoObject.IsDeleted)
                    continue;

                // A linked block instance counts on its own layer, as LayerQuery records it.
                var objectType = rhinoObject.ObjectType;
                if (LayerQuery.IsMaterialRelevantObjectType(objectType) ||
                    rhinoObject is Rhino.DocObjects.InstanceObject { InstanceDefinition.LayerStyle: not Rhino.DocObjects.InstanceDefinitionLayerStyle.None })
                    count++;
            }

            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Tries the layer's render material name first, then the name of the document material at the
    /// layer's material index. Blank names fall through, exceptions at each step are ignored, and
    /// an empty string means no name was found.
    /// </summary>
    private static string ResolveExistingMaterialName(RhinoDoc doc, Rhino.DocObjects.Layer layer)
    {
        try
        {
            var renderMaterial = layer.RenderMaterial;
            if (renderMaterial != null)
            {
                var name = (renderMaterial.Name ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
        }
        catch
        {
        }

        try
        {
            var renderMaterialIndex = layer.RenderMaterialIndex;
            if (renderMaterialIndex >= 0 && TryGetMaterialNameByIndex(doc, renderMaterialIndex, out var nameByIndex))
                return nameByIndex;
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns false for a negative or out-of-range index, a null material, a blank name or any
    /// exception; name is meaningful only when the method returns true.
    /// </summary>
    private static bool TryGetMaterialNameByIndex(RhinoDoc doc, int index, out string name)
    {
        name = null!;
        if (index < 0)
            return false;

        try
        {
            if (index >= doc.Materials.Count)
                return false;

            var material = doc.Materials[index];
            if (material != null)
            {
                var materialName = (material.Name ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(materialName))
                {
                    name = materialName;
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Reads the fill color of the shaded display mode used for capture, preferring the target's
    /// own attributes over the mode's. With no attributes or on any exception it returns white with
    /// an empty name.
    /// </summary>
    private static (string Hex, string Name) ResolveBackgroundColor()
    {
        var fallback = ("#ffffff", string.Empty);

        try
        {
            var displayTarget = ViewCaptureSupport.ResolveCaptureDisplayTarget(Rhino.Display.DisplayModeDescription.ShadedId);
            var attributes = displayTarget.Attributes ?? displayTarget.Mode?.DisplayAttributes;
            if (attributes == null)
                return fallback;

            attributes.GetFill(out var backgroundColor, out _, out _, out _);
            // Only RGB is formatted, as uppercase two-digit hex, so 30,144,255 becomes #1E90FF and
            // alpha is dropped.
            var hex = $"#{backgroundColor.R:X2}{backgroundColor.G:X2}{backgroundColor.B:X2}";
            var colorName = LayerColorPalette.ResolveClosestColorName(backgroundColor);
            return (hex, colorName);
        }
        catch
        {
        }

        return fallback;
    }

}
