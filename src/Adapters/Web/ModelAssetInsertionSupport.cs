/*
 * Runs the interactive placement of a model-library asset as Rhino blocks. After checking inputs
 * it gets the category layer from ModelAssetLayerService and the block definition from
 * ModelAssetDefinitionBuilder. It then asks the user to pick one host object and repeatedly pick
 * points constrained to it, adding one tagged instance per point until Enter or Esc. A true result
 * means the flow ended normally, including on cancel, and false means it stopped on an error;
 * message holds user-facing text either way. Timings are logged only in debug mode.
 */
using System;
using System.Diagnostics;
using RhinoBanana.Adapters.Web.Api.ModelLibrary;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoBanana.Adapters.Web;

internal static class ModelAssetInsertionSupport
{
    /// <summary>
    /// User-string key set on each instance, with the asset key as its value, so inserted blocks
    /// can be traced back to their asset.
    /// </summary>
    private const string InstanceTagKey = "RhinoBanana.ModelAssetId";

    /// <summary>
    /// insertedCount counts only instances whose insert and attribute update both succeeded. Each
    /// early exit reports the whole-flow timer with its own reason label.
    /// </summary>
    internal static bool InsertModelAssetInteractive(
        RhinoDoc doc,
        ModelLibraryManifestAsset asset,
        string modelFullPath,
        out int insertedCount,
        out string message)
    {
        var flowTimer = ModelAssetInsertionLog.StartTimer();
        insertedCount = 0;
        if (doc == null)
        {
            message = "No active Rhino document.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (no doc)");
            return false;
        }

        if (asset == null)
        {
            message = "Model asset is missing.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (no asset)");
            return false;
        }

        if (string.IsNullOrWhiteSpace(modelFullPath))
        {
            message = "Model file path is missing.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (no model path)");
            return false;
        }

        // Rejected before any layer, block or prompt work is done.
        if (!asset.HasValidBounds())
        {
            message = "Model metadata bounds are missing or invalid.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (bounds)");
            return false;
        }

        var layerTimer = ModelAssetInsertionLog.StartTimer();
        var targetLayerIndex = ModelAssetLayerService.EnsureCategoryLayerIndex(
            doc,
            asset.Category,
            out var layerError);
        ModelAssetInsertionLog.DebugElapsed(layerTimer, "Model asset layer setup");
        if (targetLayerIndex < 0)
        {
            message = layerError ?? "Unable to prepare model asset layer.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (layer)");
            return false;
        }

        // The asset id, or the name when the id is blank, names the block. Assets with the same
        // key share one definition, so later inserts reuse the first one built.
        var assetKey = BuildCanonicalAssetKey(asset.Id, asset.Name);
        var blockName = BuildBlockName(assetKey);
        ModelAssetInsertionLog.Debug(
            $"Insert asset id='{asset.Id}' name='{asset.Name}' category='{asset.Category}' key='{assetKey}' block='{blockName}'.");

        int definitionIndex;
        var defTimer = ModelAssetInsertionLog.StartTimer();
        // The builder reports most failures through its error out value. The catch covers
        // exceptions it lets through.
        try
        {
            definitionIndex = ModelAssetDefinitionBuilder.EnsureBlockDefinitionIndex(
                doc,
                blockName,
                assetKey,
                asset,
                modelFullPath,
                targetLayerIndex,
                out var definitionError);
            ModelAssetInsertionLog.DebugElapsed(defTimer, "Model block definition setup");
            if (definitionIndex < 0)
            {
                message = definitionError ?? "Unable to prepare model block definition.";
                ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (definition result)");
                return false;
            }
        }
        catch (Exception ex)
        {
            message = "Unable to prepare model block definition: " + ex.Message;
            ModelAssetInsertionLog.Warn("Unexpected block definition failure", ex);
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (definition)");
            return false;
        }

        var getObject = new GetObject();
        getObject.SetCommandPrompt("Pick host geometry for 3D asset placement. Press Esc to cancel.");
        getObject.AcceptNothing(false);
        // Preselected objects are not used, so the user always picks the host at this prompt.
        getObject.EnablePreSelect(false, true);
        getObject.SubObjectSelect = false;
        // Only curves, surfaces, polysurfaces, meshes and extrusions can be picked as hosts.
        getObject.GeometryFilter = ObjectType.Curve
                                   | ObjectType.Surface
                                   | ObjectType.PolysrfFilter
                                   | ObjectType.Mesh
                                   | ObjectType.Extrusion;

        var pickTimer = ModelAssetInsertionLog.StartTimer();
        GetResult hostResult;
        try
        {
            hostResult = getObject.Get();
            ModelAssetInsertionLog.DebugElapsed(pickTimer, "Model host selection");
        }
        catch (Exception ex)
        {
            message = "Unable to begin host selection: " + ex.Message;
            ModelAssetInsertionLog.Warn("Host selection failed", ex);
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (host select)");
            return false;
        }

        // Esc at the host prompt is a normal end, so true is returned with nothing inserted.
        if (hostResult == GetResult.Cancel)
        {
            message = "3D asset insertion canceled.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive canceled (host select)");
            return true;
        }

        if (hostResult != GetResult.Object)
        {
            message = "No host geometry selected.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (no host)");
            return false;
        }

        var hostRef = getObject.Object(0);
        if (hostRef == null)
        {
            message = "No host geometry selected.";
            ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (null host ref)");
            return false;
        }

        var placementLoopTimer = ModelAssetInsertionLog.StartTimer();
        // A new GetPoint is made each round, and its prompt changes after the first insert. Enter
        // (Nothing) leaves the loop for the redraw and summary. Esc returns at once with the count
        // so far. An invalid point or a failed insert only warns and asks again.
        while (true)
        {
            var getPoint = new GetPoint();
            getPoint.SetCommandPrompt(insertedCount == 0
                ? "Place model on selected geometry. Press Enter to finish."
                : "Place another model or press Enter to finish.");
            getPoint.AcceptNothing(true);
            ModelAssetPlacementService.ConfigureHostPlacementGetPoint(getPoint);
            // If the host cannot constrain the point, the flow returns false, even when earlier
            // rounds have already inserted blocks.
            if (!ModelAssetPlacementService.TryConstrainPointToHostGeometry(getPoint, hostRef))
            {
                message = "Selected host geometry cannot be used for constrained placement.";
                ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (constraint)");
                return false;
            }

            GetResult pointResult;
            try
            {
                pointResult = getPoint.Get();
            }
            catch (Exception ex)
            {
                message = "Unable to place model asset: " + ex.Message;
                ModelAssetInsertionLog.Warn("Point placement failed", ex);
                ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive failed (point get)");
                return false;
            }

            if (pointResult == GetResult.Nothing)
                break;

            // Blocks already placed stay in the document. This return skips the final redraw.
            if (pointResult == GetResult.Cancel)
            {
                message = insertedCount > 0
                    ? $"3D asset insertion canceled after inserting {insertedCount} block(s)."
                    : "3D asset insertion canceled.";
                ModelAssetInsertionLog.DebugElapsed(flowTimer, "InsertModelAssetInteractive canceled");
                return true;
            }

            if (pointResult == GetResult.Point)
            {
                var insertionPoint = getPoint.Point();
                if (!insertionPoint.IsValid)
                {
                    ModelAssetInsertionLog.Warn("Unable to resolve constrained placement point for model asset.");
                    continue;
                }

                // The definition's base is the origin, so a translation by the picked point puts
                // the block's base on it, with no rotation or scaling.
                var insertTransform = Transform.Translation(insertionPoint - Point3d.Origin);
                // An empty instance id also counts as a failed insert.
                if (!TryInsertInstance(doc, definitionIndex, insertTransform, targetLayerIndex, assetKey, out var instanceId) ||
                    instanceId == Guid.Empty)
                {
                    ModelAssetInsertionLog.Warn("Unable to insert model block on selected geometry.");
                    continue;
                }

                insertedCount++;
            }
        }

        ModelAssetInsertionLog.DebugElapsed(placementLoopTimer, $"Model placement loop (instances={insertedCount})");

        try
        {
            // A failed redraw does not change the result, since the instances are already added.
            doc.Views.Redraw();
        }
        catch
        {
            // Ignore redraw failures.
        }

        message = insertedCount > 0
            ? $"Inserted {insertedCount} \"{asset.Name}\" block(s)."
            : "No blocks inserted.";
        ModelAssetInsertionLog.DebugElapsed(flowTimer, $"InsertModelAssetInteractive completed (instances={insertedCount})");
        return true;
    }

    /// <summary>
    /// Adds one instance, then sets its layer, layer colour, layer material and asset tag. Returns
    /// false if the add, the lookup or the attribute update fails. After a failed update the
    /// instance stays in the document but the caller does not count it.
    /// </summary>
    private static bool TryInsertInstance(
        RhinoDoc doc,
        int definitionIndex,
        Transform transform,
        int layerIndex,
        string assetKey,
        out Guid instanceId)
    {
        instanceId = Guid.Empty;

        if (definitionIndex < 0 || layerIndex < 0)
            return false;

        try
        {
            instanceId = doc.Objects.AddInstanceObject(definitionIndex, transform);
        }
        catch (Exception ex)
        {
            ModelAssetInsertionLog.Warn("Unable to add instance object", ex);
            return false;
        }

        if (instanceId == Guid.Empty)
            return false;

        var rhinoObject = doc.Objects.FindId(instanceId) as InstanceObject;
        if (rhinoObject == null || rhinoObject.IsDeleted)
            return false;

        var attributes = rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes();
        NormalizeInstanceAttributes(attributes, layerIndex, assetKey);
        try
        {
            return doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
        }
        catch (Exception ex)
        {
            ModelAssetInsertionLog.Warn("Unable to modify inserted instance attributes", ex);
            return false;
        }
    }

    private static void NormalizeInstanceAttributes(ObjectAttributes attributes, int layerIndex, string assetKey)
    {
        if (attributes == null)
            return;

        attributes.LayerIndex = layerIndex;
        attributes.ColorSource = ObjectColorSource.ColorFromLayer;
        attributes.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
        // An index of -1 together with MaterialFromLayer leaves the material to the layer.
        attributes.MaterialIndex = -1;
        attributes.SetUserString(InstanceTagKey, (assetKey ?? string.Empty).Trim());
    }

    /// <summary>
    /// Example: id "  " and name " Chair " give "Chair". When both are blank the key is "asset".
    /// </summary>
    private static string BuildCanonicalAssetKey(string assetId, string assetName)
    {
        var normalizedAssetId = (assetId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAssetId))
            normalizedAssetId = (assetName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAssetId))
            normalizedAssetId = "asset";
        return normalizedAssetId;
    }

    /// <summary>
    /// Trims only, so the block name equals the asset key; no characters are filtered here.
    /// </summary>
    private static string BuildBlockName(string assetKey)
    {
        var normalizedAssetKey = (assetKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAssetKey))
            normalizedAssetKey = "asset";
        return normalizedAssetKey;
    }
}
