/*
 * Places inserted model assets under a two-level layer tree: one top-level "RhinoBanana" layer
 * with a child layer per category. EnsureCategoryLayerIndex first finds or creates the parent. It
 * then turns the raw category into a title-cased child name and a color from a fixed table, and
 * finds or creates that child under the parent's id. A layer that already exists is matched by
 * case-insensitive name under the same parent and reused, with its color and render material reset
 * to the requested values. Failures come back as -1 plus a message in the error out parameter.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace RhinoBanana.Adapters.Web;

internal static class ModelAssetLayerPalette
{
    /// <summary>
    /// Produces a display name by splitting on hyphens, underscores and spaces and title-casing
    /// each word, so "street_furniture-LARGE" becomes "Street Furniture Large"; null or blank input
    /// gives "Uncategorized".
    /// </summary>
    internal static string BuildCategoryLayerName(string rawCategory)
    {
        var normalized = (rawCategory ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "Uncategorized";
        }

        var parts = normalized
            .Replace('-', ' ')
            .Replace('_', ' ')
            .Split(
                [' '],
                StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                var trimmed = part.Trim();
                if (trimmed.Length == 0)
                {
                    return string.Empty;
                }

                if (trimmed.Length == 1)
                {
                    return trimmed.ToUpperInvariant();
                }

                // The first character is upper-cased and the rest lower-cased, so "tREES" becomes
                // "Trees".
                return char.ToUpperInvariant(trimmed[0]) + trimmed[1..].ToLowerInvariant();
            })
            .Where(part => part.Length > 0)
            .ToArray();

        // Reached when the input held only separators, such as "-_-".
        if (parts.Length == 0)
        {
            return "Uncategorized";
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The lookup uses the trimmed raw category, not the display name, so "Trees " matches the
    /// "trees" entry, while "street-trees" gets the DarkSeaGreen default.
    /// </summary>
    internal static System.Drawing.Color ResolveCategoryColor(string rawCategory)
    {
        var normalized = (rawCategory ?? string.Empty).Trim();
        return CategoryColors.TryGetValue(normalized, out var color)
            ? color
            : System.Drawing.Color.DarkSeaGreen;
    }

    /// <summary>
    /// The OrdinalIgnoreCase comparer makes "Trees" and "TREES" hit the same entry.
    /// </summary>
    private static readonly Dictionary<string, System.Drawing.Color> CategoryColors = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["trees"] = System.Drawing.Color.ForestGreen,
        ["vegetation"] = System.Drawing.Color.Green,
        ["plants"] = System.Drawing.Color.Green,
        ["people"] = System.Drawing.Color.OrangeRed,
        ["lighting"] = System.Drawing.Color.Gold,
        ["seating"] = System.Drawing.Color.SaddleBrown,
        ["chairs"] = System.Drawing.Color.SaddleBrown,
        ["tables"] = System.Drawing.Color.Peru,
        ["storage"] = System.Drawing.Color.SteelBlue,
        ["appliances"] = System.Drawing.Color.SlateGray,
        ["decor"] = System.Drawing.Color.DarkKhaki,
        ["vehicles"] = System.Drawing.Color.DarkSlateBlue,
        ["rocks"] = System.Drawing.Color.Gray,
        ["water"] = System.Drawing.Color.DeepSkyBlue
    };
}

internal static class ModelAssetLayerService
{
    private const string ParentLayerName = "RhinoBanana";

    /// <summary>
    /// Returns the category layer's index in doc.Layers, or -1 with error set; the parent is looked
    /// up and created at top level because Guid.Empty is passed as its parent.
    /// </summary>
    internal static int EnsureCategoryLayerIndex(RhinoDoc doc, string rawCategory, out string? error)
    {
        error = null;

        // Because EnsureLayer resets the color of existing layers, the parent is recolored black
        // on every call.
        var parentLayer = EnsureLayer(doc, ParentLayerName, System.Drawing.Color.Black, System.Guid.Empty, out error);
        if (parentLayer is null || parentLayer.Index < 0)
        {
            if (error is null)
            {
                error = "Unable to create RhinoBanana layer.";
            }

            return -1;
        }

        var categoryLayerName = ModelAssetLayerPalette.BuildCategoryLayerName(rawCategory);
        var categoryColor = ModelAssetLayerPalette.ResolveCategoryColor(rawCategory);
        // Passing the parent's Id limits reuse to children of the parent, so a same-named layer
        // elsewhere in the tree is not picked up.
        var categoryLayer = EnsureLayer(doc, categoryLayerName, categoryColor, parentLayer.Id, out error);
        if (categoryLayer is null || categoryLayer.Index < 0)
        {
            if (error is null)
            {
                // This generic message is used only when EnsureLayer did not already supply a more
                // specific one.
                error = $"Unable to create {ParentLayerName}::{categoryLayerName} layer.";
            }

            return -1;
        }

        return categoryLayer.Index;
    }

    /// <summary>
    /// Find-or-create. For an existing layer, Modify is called only when the color or render
    /// material actually differs; a failure there is only logged, and the layer is still returned.
    /// For a new layer, a negative index or an exception becomes the error, and null is returned.
    /// </summary>
    private static Layer? EnsureLayer(
        RhinoDoc doc,
        string name,
        System.Drawing.Color color,
        System.Guid parentLayerId,
        out string? error)
    {
        error = null;

        var existing = FindLayer(doc, name, parentLayerId);
        if (existing is not null)
        {
            try
            {
                var modified = false;

                if (existing.Color != color)
                {
                    existing.Color = color;
                    modified = true;
                }

                // A RenderMaterialIndex of -1 means the layer has no render material assigned.
                if (existing.RenderMaterialIndex != -1)
                {
                    existing.RenderMaterialIndex = -1;
                    modified = true;
                }

                if (modified)
                {
                    doc.Layers.Modify(existing, existing.Id, quiet: true);
                }
            }
            catch (System.Exception ex)
            {
                ModelAssetInsertionLog.Warn("Unable to normalize existing layer", ex);
            }

            return existing;
        }

        var layer = new Layer
        {
            Name = name,
            ParentLayerId = parentLayerId,
            Color = color,
            RenderMaterialIndex = -1
        };

        try
        {
            var index = doc.Layers.Add(layer);
            if (index < 0)
            {
                error = "Unable to add layer " + name + ".";
                return null;
            }

            // Returns the document's table entry at the new index, so the caller reads the Index
            // and Id the document holds.
            return doc.Layers[index];
        }
        catch (System.Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Linear scan that skips null and deleted layers and compares names case-insensitively.
    /// Guid.Empty matches only top-level layers; otherwise the parent id must match exactly. The
    /// first match wins.
    /// </summary>
    private static Layer? FindLayer(RhinoDoc doc, string name, System.Guid parentLayerId)
    {
        for (var index = 0; index < doc.Layers.Count; index++)
        {
            var layer = doc.Layers[index];
            if (layer is null || layer.IsDeleted)
            {
                continue;
            }

            if (!string.Equals(layer.Name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (parentLayerId == System.Guid.Empty)
            {
                if (layer.ParentLayerId == System.Guid.Empty)
                {
                    return layer;
                }

                continue;
            }

            if (layer.ParentLayerId == parentLayerId)
            {
                return layer;
            }
        }

        return null;
    }
}
