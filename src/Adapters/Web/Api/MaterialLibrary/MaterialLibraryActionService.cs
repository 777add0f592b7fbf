/*
 * Serves two web API actions on the active Rhino document. The first turns a texture from the
 * installed library into a render material. The second assigns a render material to layers, with
 * an optional box texture mapping. Each public method first checks the request, the manifest and
 * the files on disk. It then runs all RhinoDoc work inside a delegate given to
 * RhinoThreadHelper.InvokeOnRhinoThreadAsync and maps the private Try helper's outcome to an
 * ApiActionResult with an error code. The helpers share no state: each reads RhinoDoc.ActiveDoc
 * again and reports failure through out values.
 */
#pragma warning disable MA0048
using System.Text.Json;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary;

internal sealed class MaterialLibraryActionService
{
    internal async Task<ApiActionResult<MaterialLibraryActionResponse>> CreateMaterialAsync(
        MaterialLibraryActionRequest request,
        CancellationToken token)
    {
        // Cancellation is checked only here, before any work; the token is not passed into the
        // document delegate, so it is no longer consulted once that call starts.
        token.ThrowIfCancellationRequested();
        // The manifest is reloaded from disk on every call, so a library installed or replaced
        // since the last request is picked up.
        if (!MaterialLibraryCatalog.TryLoadManifest(out var manifest, out var manifestError))
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "manifest_missing",
                manifestError ?? "Texture library is not installed.");
        }

        // A successful resolve guarantees that the asset's first file entry exists and has a
        // non-blank path, which the Files[0] access below relies on.
        if (!manifest.TryResolveTextureAsset(request.TextureId, out var targetAsset, out var textureError))
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "texture_not_found",
                textureError ?? "Texture not found.");
        }

        if (!AppDataPath.TryGetAssetsRoot(out var assetsRootPath, out var assetsRootError))
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "materials_root_unavailable",
                assetsRootError ?? "Materials folder unavailable.");
        }

        // Manifest paths use forward slashes and are converted to the platform separator before
        // combining. GetFullPath collapses '..' segments so the root check compares the real
        // target; for example, 'textures/../../x.png' resolves outside the assets root and is
        // rejected.
        var textureRelativePath = targetAsset.Files[0].Path.Replace('/', Path.DirectorySeparatorChar);
        var fullTexturePath = Path.GetFullPath(Path.Combine(assetsRootPath, textureRelativePath));
        if (!PathGuard.IsWithinRoot(assetsRootPath, fullTexturePath) || !File.Exists(fullTexturePath))
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "texture_file_missing",
                "Texture file is missing on disk.");
        }

        // The app-relative path only feeds the response, so failing to compute it is not an error;
        // TexturePath is then empty.
        if (!AppDataPath.TryToAppRelativePath(fullTexturePath, out var textureAppPath, out _))
        {
            textureAppPath = string.Empty;
        }

        // The tuple carries the outcome out of the delegate; on failure the name and id are
        // blanked so no partial material data is returned.
        var created = await RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            if (!TryCreateMaterial(
                    fullTexturePath,
                    targetAsset.Name,
                    out var resolvedName,
                    out var resolvedId,
                    out var existedBefore,
                    out var failureReason))
            {
                return (Success: false,
                    MaterialName: string.Empty,
                    MaterialId: Guid.Empty,
                    AlreadyExisted: false,
                    Error: failureReason ?? "Unable to create material.");
            }

            return (Success: true,
                MaterialName: resolvedName,
                MaterialId: resolvedId,
                AlreadyExisted: existedBefore,
                Error: string.Empty);
        }).ConfigureAwait(false);

        if (!created.Success)
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "material_create_failed",
                created.Error);
        }

        // Guid.Empty is sent as an empty string rather than as GUID text.
        var response = new MaterialLibraryActionResponse
        {
            MaterialName = created.MaterialName,
            MaterialId = created.MaterialId == Guid.Empty
                ? string.Empty
                : created.MaterialId.ToString(),
            AlreadyExists = created.AlreadyExisted,
            TexturePath = textureAppPath ?? string.Empty
        };
        return ApiActionResult<MaterialLibraryActionResponse>.Ok(response);
    }

    /// <summary>
    /// Validates the request here, then hands all document lookups and edits to
    /// TryAssignMaterialToLayers and copies its counts into the response.
    /// </summary>
    internal async Task<ApiActionResult<MaterialLibraryActionResponse>> AssignMaterialAsync(
        MaterialLibraryActionRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A null id is treated as empty and surrounding whitespace is trimmed; an empty string
        // fails the parse and returns invalid_material_id.
        var normalizedMaterialId = (request.MaterialId ?? string.Empty).Trim();
        if (!Guid.TryParse(normalizedMaterialId, out var materialId))
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "invalid_material_id",
                "Material id is invalid.");
        }

        var rawLayerIds = request.LayerIds ?? new List<string>();
        // Blank entries are dropped and duplicates are removed ignoring case, so [' A1 ', 'a1',
        // ''] becomes ['A1']. Whether each value is a GUID is checked later, inside the document
        // call.
        var normalizedLayerIds = rawLayerIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedLayerIds.Length == 0)
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "missing_layer_selection",
                "Select at least one layer.");
        }

        // A null ApplyMapping counts as false.
        var applyMapping = request.ApplyMapping == true;
        var textureId = (request.TextureId ?? string.Empty).Trim();
        // The texture id is only used to look up the manifest size for the mapping, so it is
        // required only when mapping is requested.
        if (applyMapping && string.IsNullOrWhiteSpace(textureId))
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "missing_texture_id",
                "Texture id is required when applying mapping.");
        }

        // TryAssignMaterialToLayers always sets result, including on failure, so its bool return
        // is not needed here.
        var assigned = await RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            TryAssignMaterialToLayers(materialId, normalizedLayerIds, applyMapping, textureId, out var result);
            return result;
        }).ConfigureAwait(false);
        if (!assigned.Success)
        {
            return ApiActionResult<MaterialLibraryActionResponse>.Fail(
                "assign_material_failed",
                assigned.Error ?? "Unable to assign material.");
        }

        var response = new MaterialLibraryActionResponse
        {
            AssignedLayerCount = assigned.AssignedLayerCount,
            UpdatedObjectMaterialCount = assigned.UpdatedObjectMaterialCount,
            MappedObjectCount = assigned.MappedObjectCount,
            SkippedObjectCount = assigned.SkippedObjectCount
        };
        return ApiActionResult<MaterialLibraryActionResponse>.Ok(response);
    }

    /// <summary>
    /// If a render material already has the preferred name (trimmed, ignoring case), it is returned
    /// with alreadyExists set, and its texture is not compared. Otherwise the method builds a
    /// legacy Material pointing at the texture file, converts it to a basic render material and
    /// adds that to the document.
    /// </summary>
    private static bool TryCreateMaterial(
        string textureFullPath,
        string? preferredName,
        out string materialName,
        out Guid materialId,
        out bool alreadyExists,
        out string? error)
    {
        materialName = string.Empty;
        materialId = Guid.Empty;
        alreadyExists = false;
        error = null;

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            error = "No active Rhino document.";
            return false;
        }

        // A null or blank preferred name falls back to a fixed default, so the material always has
        // a name.
        var baseName = (preferredName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "Texture Material";
        }

        if (TryFindMaterialByName(doc, baseName, out var existingMaterial))
        {
            materialName = (existingMaterial.Name ?? string.Empty).Trim();
            materialId = existingMaterial.Id;
            alreadyExists = true;
            return true;
        }

        // This is reached only when no render material has the trimmed name, so a numbered suffix
        // mostly comes from a legacy document material that already uses it.
        var finalName = BuildUniqueMaterialName(doc, baseName);
        try
        {
            var material = new Material
            {
                Name = finalName
            };
            material.SetBitmapTexture(textureFullPath);
            // The bitmap texture is set on the legacy material first because CreateBasicMaterial
            // builds the render material from it.
            var renderMaterial = RenderMaterial.CreateBasicMaterial(material, doc);
            if (renderMaterial is null)
            {
                error = "Unable to create render material.";
                return false;
            }

            // The render material is given finalName explicitly, the name already checked as
            // unused above.
            renderMaterial.Name = finalName;
            if (!doc.RenderMaterials.Add(renderMaterial))
            {
                error = "Unable to add render material to document.";
                return false;
            }

            // The redraw lets open viewports show the new material.
            doc.Views.Redraw();
            materialName = finalName;
            materialId = renderMaterial.Id;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from building or adding the material becomes the error text, which the
            // caller returns as material_create_failed.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Scans the document's render materials in order, skipping null entries, and compares trimmed
    /// names ignoring case; the first match wins. renderMaterial is only meaningful when the method
    /// returns true.
    /// </summary>
    private static bool TryFindMaterialByName(
        RhinoDoc doc,
        string baseName,
        out RenderMaterial renderMaterial)
    {
        renderMaterial = null!;
        var normalized = (baseName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        foreach (var material in doc.RenderMaterials)
        {
            if (material is null)
            {
                continue;
            }

            if (string.Equals((material.Name ?? string.Empty).Trim(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                renderMaterial = material;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Outcome of one assignment run. The counts are filled in only on success; a failure carries
    /// just Error.
    /// </summary>
    private sealed class AssignmentResult
    {
        public bool Success { get; set; }
        public int AssignedLayerCount { get; set; }
        public int UpdatedObjectMaterialCount { get; set; }
        public int MappedObjectCount { get; set; }
        public int SkippedObjectCount { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Looks up the material and the optional mapping before touching any layer, so a failed lookup
    /// leaves the document unchanged. For each valid, existing layer it then sets the layer's
    /// render material and rewrites every live object on that layer to inherit the layer material.
    /// When a mapping is given, it is applied on channel 1.
    /// </summary>
    private static bool TryAssignMaterialToLayers(
        Guid materialId,
        IReadOnlyCollection<string> rawLayerIds,
        bool applyMapping,
        string textureId,
        out AssignmentResult result)
    {
        // This default failure result means every early return already carries an error.
        result = new AssignmentResult
        {
            Success = false,
            Error = "Unable to assign material."
        };

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            result.Error = "No active Rhino document.";
            return false;
        }

        if (!TryFindRenderMaterial(doc, materialId, out var renderMaterial))
        {
            result.Error = "Material not found in this document.";
            return false;
        }

        TextureMapping? mapping = null;
        // The mapping is built once and shared by all objects, and a failure here aborts before
        // any layer is modified.
        if (applyMapping
            && !TryBuildTextureBoxMapping(doc, textureId, out mapping, out var mappingError))
        {
            result.Error = mappingError ?? "Unable to build texture mapping.";
            return false;
        }

        // Parsing into a HashSet<Guid> drops strings that are not GUIDs and merges strings that
        // differ only in format, such as braced and plain forms of the same id.
        var layerIds = new HashSet<Guid>();
        foreach (var raw in rawLayerIds)
        {
            if (Guid.TryParse(raw, out var layerId))
            {
                layerIds.Add(layerId);
            }
        }

        // This fails only when every supplied string was unparseable; ids that parse but name no
        // layer are skipped below without failing.
        if (layerIds.Count == 0)
        {
            result.Error = "No valid layers selected.";
            return false;
        }

        var assignedLayerCount = 0;
        var updatedObjectMaterialCount = 0;
        var mappedObjectCount = 0;
        var skippedObjectCount = 0;
        foreach (var layerId in layerIds)
        {
            // Missing or deleted layers are skipped silently and are not counted anywhere.
            var layer = doc.Layers.FindId(layerId);
            if (layer is null || layer.IsDeleted)
            {
                continue;
            }

            layer.RenderMaterial = renderMaterial;
            // assignedLayerCount counts only layers whose Modify succeeded; the objects on a layer
            // are still processed when the modify fails.
            if (doc.Layers.Modify(layer, layer.Id, true))
            {
                assignedLayerCount++;
            }

            RhinoObject[]? layerObjects;
            // A throwing lookup is treated like an empty layer, so one bad layer does not stop the
            // rest.
            try
            {
                layerObjects = doc.Objects.FindByLayer(layer);
            }
            catch
            {
                layerObjects = null;
            }

            if (layerObjects is { Length: > 0 })
            {
                foreach (var layerObject in layerObjects)
                {
                    if (layerObject is null || layerObject.IsDeleted)
                    {
                        continue;
                    }

                    // The attributes are duplicated, edited and written back through
                    // ModifyAttributes; a missing attribute set is replaced with defaults.
                    var attributes = layerObject.Attributes?.Duplicate() ?? new ObjectAttributes();
                    // MaterialFromLayer with index -1 makes the object use the layer's render
                    // material set above instead of any per-object material.
                    attributes.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
                    attributes.MaterialIndex = -1;
                    if (doc.Objects.ModifyAttributes(layerObject, attributes, true))
                    {
                        updatedObjectMaterialCount++;
                    }

                    if (applyMapping && mapping is not null)
                    {
                        // The mapping is written to mapping channel 1. SkippedObjectCount counts
                        // only objects whose mapping failed, not null or deleted objects.
                        if (doc.Objects.ModifyTextureMapping(layerObject, 1, mapping))
                        {
                            mappedObjectCount++;
                        }
                        else
                        {
                            skippedObjectCount++;
                        }
                    }
                }
            }
        }

        doc.Views.Redraw();
        // Success is reported even when nothing changed, for example when every id named a deleted
        // layer; the caller sees that as zero counts.
        result = new AssignmentResult
        {
            Success = true,
            AssignedLayerCount = assignedLayerCount,
            UpdatedObjectMaterialCount = updatedObjectMaterialCount,
            MappedObjectCount = mappedObjectCount,
            SkippedObjectCount = skippedObjectCount,
            Error = string.Empty
        };
        return true;
    }

    /// <summary>
    /// Finds a render material by exact id, skipping null entries; legacy document materials are
    /// not searched.
    /// </summary>
    private static bool TryFindRenderMaterial(
        RhinoDoc doc,
        Guid materialId,
        out RenderMaterial renderMaterial)
    {
        renderMaterial = null!;
        foreach (var material in doc.RenderMaterials)
        {
            if (material is null)
            {
                continue;
            }

            if (material.Id == materialId)
            {
                renderMaterial = material;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a box mapping aligned to world XY whose faces span the texture's stated real-world
    /// size in document units. It re-reads the manifest to get the texture's size string.
    /// </summary>
    private static bool TryBuildTextureBoxMapping(
        RhinoDoc doc,
        string textureId,
        out TextureMapping? mapping,
        out string? error)
    {
        mapping = null;
        error = null;

        if (!MaterialLibraryCatalog.TryLoadManifest(out var manifest, out error))
        {
            return false;
        }

        if (!manifest.TryResolveTextureAsset(textureId, out var targetAsset, out error))
        {
            return false;
        }

        if (!MaterialLibrarySizeParser.TryParseSizeInMeters(targetAsset.Size, out var widthMeters, out var heightMeters))
        {
            error = "Texture size is missing or invalid. Expected format like '1x1m'.";
            return false;
        }

        // MetersPerUnit gives metres per model unit. For millimetres that is 0.001.
        var metersPerUnit = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
        if (!IsFinite(metersPerUnit) || metersPerUnit <= 0d)
        {
            error = "Document unit scale is invalid.";
            return false;
        }

        // Example: a texture of 2 by 1 metres in a millimetre document gives unitsPerMeter 1000,
        // width 2000, height 1000 and depth 2000. The box then spans -1000..1000 by -500..500 by
        // -1000..1000 around the world origin.
        var unitsPerMeter = 1d / metersPerUnit;
        var width = widthMeters * unitsPerMeter;
        var height = heightMeters * unitsPerMeter;
        // The depth takes the larger side, so the third axis of the box is never shorter than
        // either face edge.
        var depth = Math.Max(width, height);
        // This rejects sizes that became infinite or non-positive after scaling by the unit
        // factor.
        if (!IsFinite(width) || !IsFinite(height) || !IsFinite(depth)
            || width <= 0d || height <= 0d || depth <= 0d)
        {
            error = "Computed mapping size is invalid.";
            return false;
        }

        var uInterval = new Interval(-(width / 2d), width / 2d);
        var vInterval = new Interval(-(height / 2d), height / 2d);
        var boxHeight = new Interval(-(depth / 2d), depth / 2d);
        // The final true argument is the capped flag of the box mapping.
        mapping = TextureMapping.CreateBoxMapping(
            Plane.WorldXY,
            uInterval,
            vInterval,
            boxHeight,
            true);
        if (mapping is null)
        {
            error = "Unable to create box mapping.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// True for any value that is neither NaN nor positive or negative infinity.
    /// </summary>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Returns the trimmed name if it is unused; otherwise it appends ' (n)' starting at 2. For
    /// example, if 'Oak' and 'Oak (2)' both exist, the result is 'Oak (3)'. The loop ends because
    /// the document holds a finite number of materials.
    /// </summary>
    private static string BuildUniqueMaterialName(
        RhinoDoc doc,
        string baseName)
    {
        var normalized = baseName.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "Texture Material";
        }

        if (!MaterialNameExists(doc, normalized))
        {
            return normalized;
        }

        var suffix = 2;
        while (true)
        {
            var candidate = $"{normalized} ({suffix})";
            if (!MaterialNameExists(doc, candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }

    /// <summary>
    /// Checks both render materials and legacy document materials, comparing names ignoring case
    /// but without trimming, so a name taken in either table counts as used.
    /// </summary>
    private static bool MaterialNameExists(RhinoDoc doc, string name)
    {
        foreach (var renderMaterial in doc.RenderMaterials)
        {
            if (renderMaterial is null)
            {
                continue;
            }

            if (string.Equals(renderMaterial.Name ?? string.Empty, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (var legacyMaterial in doc.Materials)
        {
            if (legacyMaterial is null)
            {
                continue;
            }

            if (string.Equals(legacyMaterial.Name ?? string.Empty, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
