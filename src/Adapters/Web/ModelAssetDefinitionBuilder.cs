/*
 * Finds or builds a Rhino block definition for a model asset. A live definition with the given
 * name is reused as it is. Otherwise geometry and attributes from ModelAssetGlbImporter are scaled
 * so their longest span matches the longest edge in the asset's metadata bounds, converted to
 * document units. They are then moved so the bottom centre sits at the world origin and added as a
 * new definition. In both paths the definition's objects are then set to the target layer with
 * layer colour. Failures return -1 with a message in error.
 */
using System;
using System.Collections.Generic;
using RhinoBanana.Adapters.Web.Api.ModelLibrary;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBanana.Adapters.Web;

internal static class ModelAssetDefinitionBuilder
{
    /// <summary>
    /// Returns the definition index, or -1 with error set. The reuse path skips the import, bounds
    /// and scaling steps, so a changed model file or changed metadata does not rebuild a block that
    /// already has this name.
    /// </summary>
    internal static int EnsureBlockDefinitionIndex(
        RhinoDoc doc,
        string blockName,
        string assetKey,
        ModelLibraryManifestAsset asset,
        string modelFullPath,
        int layerIndex,
        out string error)
    {
        error = null;

        var existing = doc.InstanceDefinitions.Find(blockName);
        // A found definition that is deleted or has a negative index is treated as absent, and a
        // new one is added under the same name.
        if (existing != null && !existing.IsDeleted && existing.Index >= 0)
        {
            TryNormalizeDefinitionObjectAttributes(doc, existing, layerIndex);
            return existing.Index;
        }

        if (!ModelAssetGlbImporter.TryPrepareDefinitionGeometryAndAttributes(
                doc,
                modelFullPath,
                assetKey,
                layerIndex,
                out var geometry,
                out var attributes,
                out error))
        {
            return -1;
        }

        // The Add call pairs geometry and attributes by position, so the two lists must have
        // equal, non-zero counts.
        if (geometry.Count == 0 || geometry.Count != attributes.Count)
        {
            error = "Imported model geometry could not be prepared for block definition.";
            return -1;
        }

        if (!TryBuildModelNormalizationTransform(doc, geometry, asset, out var normalizationTransform))
        {
            error = "Unable to normalize model scale from metadata.";
            return -1;
        }

        // An item whose transform throws is logged and left in the list as it was, rather than
        // aborting the whole definition.
        if (!normalizationTransform.Equals(Transform.Identity))
        {
            for (var i = 0; i < geometry.Count; i++)
            {
                try
                {
                    geometry[i].Transform(normalizationTransform);
                }
                catch (Exception ex)
                {
                    ModelAssetInsertionLog.Warn("Unable to transform imported model geometry item", ex);
                }
            }
        }

        var description = "RhinoBanana model asset block (" + asset.Name + ").";
        int definitionIndex;
        try
        {
            // The base point is the world origin, where normalisation placed the model's bottom
            // centre, so instances only need a translation to land on a picked point.
            definitionIndex = doc.InstanceDefinitions.Add(
                blockName,
                description,
                Point3d.Origin,
                geometry,
                attributes);
        }
        catch (Exception ex)
        {
            error = "Unable to create block definition: " + ex.Message;
            return -1;
        }

        if (definitionIndex < 0)
        {
            error = "Unable to create block definition.";
            return -1;
        }

        // Applied after Add so new definition objects end on layerIndex with layer colour, the
        // same result as the reuse path.
        TryNormalizeDefinitionObjectAttributes(doc, doc.InstanceDefinitions[definitionIndex], layerIndex);
        return definitionIndex;
    }

    /// <summary>
    /// Any false result aborts the definition build, and transform stays Identity. Example: a model
    /// box of 200 x 50 x 100 gives a max span of 200. BoundsM of 2, 0.5 and 1 in "m" gives 2 m. A
    /// document in millimetres gives 0.001 m per unit, so the target is 2000 and finalScale = 2000
    /// / 200 = 10.
    /// </summary>
    private static bool TryBuildModelNormalizationTransform(
        RhinoDoc doc,
        IReadOnlyList<GeometryBase> geometry,
        ModelLibraryManifestAsset asset,
        out Transform transform)
    {
        transform = Transform.Identity;
        if (geometry == null || geometry.Count == 0)
            return false;
        if (!asset.HasValidBounds())
            return false;
        if (!TryComputeGeometryBounds(geometry, out var modelBounds))
            return false;

        var modelSize = modelBounds.Diagonal;
        var modelMaxSpan = Math.Max(modelSize.X, Math.Max(modelSize.Y, modelSize.Z));
        if (!IsFinitePositive(modelMaxSpan))
            return false;

        // Unrecognised units already map to 1.0. The check also turns any non-positive result into
        // metres.
        var assetMetersPerUnit = ResolveAssetUnitsToMeters(asset.Units);
        if (!IsFinitePositive(assetMetersPerUnit))
            assetMetersPerUnit = 1.0;

        // Only the largest of the three metadata extents is used, so scaling is uniform and the
        // proportions come from the model itself.
        var assetLongestEdgeMeters = Math.Max(
            asset.BoundsM[0],
            Math.Max(asset.BoundsM[1], asset.BoundsM[2])) * assetMetersPerUnit;
        if (!IsFinitePositive(assetLongestEdgeMeters))
            return false;

        var docMetersPerUnit = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
        if (!IsFinitePositive(docMetersPerUnit))
            return false;

        var targetLongestEdgeDocUnits = assetLongestEdgeMeters / docMetersPerUnit;
        if (!IsFinitePositive(targetLongestEdgeDocUnits))
            return false;

        var finalScale = targetLongestEdgeDocUnits / modelMaxSpan;
        if (!IsFinitePositive(finalScale))
            return false;

        // Scaling about the centre keeps the box centred where it was. The box is transformed only
        // to find where the scaled base lands.
        var scaleAroundCenter = Transform.Scale(modelBounds.Center, finalScale);
        var scaledBounds = modelBounds;
        scaledBounds.Transform(scaleAroundCenter);
        if (!scaledBounds.IsValid)
            return false;

        // Centre in X and Y but minimum in Z, so the model ends up standing on the XY plane,
        // centred on the origin.
        var xyCenter = new Point3d(
            (scaledBounds.Min.X + scaledBounds.Max.X) * 0.5,
            (scaledBounds.Min.Y + scaledBounds.Max.Y) * 0.5,
            scaledBounds.Min.Z);
        var moveToLocalOrigin = Transform.Translation(Point3d.Origin - xyCenter);
        // Rhino transforms compose right to left, so the scale is applied first and then the
        // translation.
        transform = moveToLocalOrigin * scaleAroundCenter;
        return true;
    }

    /// <summary>
    /// Unions the tight bounding boxes of all non-null items. Items that throw are counted and
    /// logged in one warning. Invalid boxes are skipped without a warning. Returns false when no
    /// valid box was found.
    /// </summary>
    private static bool TryComputeGeometryBounds(
        IReadOnlyList<GeometryBase> geometry,
        out BoundingBox bounds)
    {
        bounds = BoundingBox.Unset;
        var hasBounds = false;
        var skippedCount = 0;
        for (var i = 0; i < geometry.Count; i++)
        {
            var item = geometry[i];
            if (item == null)
                continue;

            BoundingBox itemBounds;
            try
            {
                itemBounds = item.GetBoundingBox(true);
            }
            catch
            {
                skippedCount++;
                continue;
            }

            if (!itemBounds.IsValid)
                continue;

            bounds = hasBounds ? BoundingBox.Union(bounds, itemBounds) : itemBounds;
            hasBounds = true;
        }

        if (skippedCount > 0)
            ModelAssetInsertionLog.Warn($"Failed to compute bounds for {skippedCount} imported geometry item(s). Skipping invalid items.");

        return hasBounds && bounds.IsValid;
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives. It runs after each derived value so a
    /// degenerate model, unit or bounds entry cannot produce a broken transform.
    /// </summary>
    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
    }

    /// <summary>
    /// Metres per asset unit, matched case-insensitively after trimming. For example, "  CM " gives
    /// 0.01. Anything unrecognised, including null, returns 1.0, so it is treated as metres.
    /// </summary>
    private static double ResolveAssetUnitsToMeters(string units)
    {
        var normalized = (units ?? string.Empty).Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "m":
            case "meter":
            case "meters":
                return 1.0;
            case "cm":
            case "centimeter":
            case "centimeters":
                return 0.01;
            case "mm":
            case "millimeter":
            case "millimeters":
                return 0.001;
            case "km":
            case "kilometers":
            case "kilometer":
                return 1000.0;
            case "ft":
            case "foot":
            case "feet":
                return 0.3048;
            case "inches":
            case "in":
            case "inch":
                return 0.0254;
            default:
                return 1.0;
        }
    }

    private static void NormalizeDefinitionAttributes(ObjectAttributes attributes, int layerIndex)
    {
        if (attributes == null)
            return;

        attributes.LayerIndex = layerIndex;
        attributes.ColorSource = ObjectColorSource.ColorFromLayer;
    }

    /// <summary>
    /// Does nothing for a null or deleted definition or a negative layer. Each object gets an
    /// edited copy of its attributes written back with ModifyAttributes. Failures are counted and
    /// logged once rather than stopping the loop.
    /// </summary>
    private static void TryNormalizeDefinitionObjectAttributes(RhinoDoc doc, InstanceDefinition definition, int layerIndex)
    {
        if (definition == null || definition.IsDeleted || layerIndex < 0)
            return;

        RhinoObject[] definitionObjects;
        try
        {
            definitionObjects = definition.GetObjects();
        }
        catch (Exception ex)
        {
            ModelAssetInsertionLog.Warn("Unable to access instance definition objects for attribute normalization", ex);
            return;
        }

        if (definitionObjects == null || definitionObjects.Length == 0)
            return;

        var failureCount = 0;
        for (var i = 0; i < definitionObjects.Length; i++)
        {
            var rhinoObject = definitionObjects[i];
            if (rhinoObject == null || rhinoObject.IsDeleted)
                continue;

            // The duplicate is edited because changes reach the document only through
            // ModifyAttributes.
            var attributes = rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes();
            NormalizeDefinitionAttributes(attributes, layerIndex);
            try
            {
                doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
            }
            catch
            {
                failureCount++;
            }
        }

        if (failureCount > 0)
            ModelAssetInsertionLog.Warn($"Failed to normalize attributes on {failureCount} block definition object(s).");
    }
}
