/*
 * Turns a binary glTF (GLB, version 2) file into Rhino meshes and matching object attributes, and
 * adds one document material for each glTF material the primitives use.
 * TryPrepareDefinitionGeometryAndAttributes drives the flow. Parser reads the file's chunks into a
 * GlbData and walks the scene graph into primitive instances that carry world transforms.
 * TryBuildMesh then decodes each primitive's accessors through AccessorReader, and MaterialBuilder
 * converts materials and writes texture images through a ModelAssetTextureCacheWriter. Every
 * JsonElement used along the way belongs to the JsonDocument held by GlbData, so that object must
 * stay undisposed until all meshes and materials are built.
 */
using System.Diagnostics;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Holds no state between calls: each import builds its own GlbData, texture cache writer and
/// material map, so nothing carries over from one file to the next.
/// </summary>
internal static class ModelAssetGlbImporter
{
    /// <summary>
    /// TryReadGlb compares this against the first little-endian uint32 of the file.
    /// </summary>
    private const uint GlbMagic = 0x46546C67; // glTF
    /// <summary>
    /// These chunk type tags are matched against each chunk header in TryReadGlb; chunks with any
    /// other tag are read past and ignored.
    /// </summary>
    private const uint JsonChunkType = 0x4E4F534A;
    private const uint BinChunkType = 0x004E4942;

    /// <summary>
    /// Runs the whole import for one file and returns false, with a message in error, on the first
    /// failure: wrong extension, missing file, unreadable GLB, texture cache setup, no primitives,
    /// or any primitive whose mesh or material cannot be built. On success, geometry and attributes
    /// are parallel lists with one entry per primitive instance, so geometry[i] is placed with
    /// attributes[i]. On failure the lists may already hold entries for earlier primitives, and
    /// materials added earlier remain in doc, so callers should go by the return value.
    /// </summary>
    internal static bool TryPrepareDefinitionGeometryAndAttributes(
        RhinoDoc doc,
        string modelFullPath,
        string assetKey,
        int layerIndex,
        out List<GeometryBase> geometry,
        out List<ObjectAttributes> attributes,
        out string? error)
    {
        // The timers are null-checked before use below, so StartTimer may yield none; every exit
        // path logs the total elapsed time together with its reason.
        var totalTimer = ModelAssetInsertionLog.StartTimer();
        geometry = new List<GeometryBase>();
        attributes = new List<ObjectAttributes>();
        error = null;

        // The comparison ignores case and surrounding whitespace, so 'Chair.GLB' passes while a
        // '.gltf' file is rejected before any disk access.
        var extension = (Path.GetExtension(modelFullPath) ?? string.Empty).Trim();
        if (!string.Equals(extension, ".glb", StringComparison.OrdinalIgnoreCase))
        {
            error = "Only GLB model assets are supported by RhinoBanana importer.";
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (extension)");
            return false;
        }

        if (!File.Exists(modelFullPath))
        {
            error = "Model file is missing on disk.";
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (file missing)");
            return false;
        }

        var readTimer = ModelAssetInsertionLog.StartTimer();
        // TryReadGlb handles its own read and parse exceptions, which is why this call sits
        // outside the try block; on failure no GlbData exists that would need disposing.
        if (!TryReadGlb(modelFullPath, out var glb, out error))
        {
            ModelAssetInsertionLog.DebugElapsed(readTimer, "GLB read/parse failed");
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (read)");
            return false;
        }
        ModelAssetInsertionLog.DebugElapsed(readTimer, "GLB read/parse");

        // The catch turns any exception from texture, mesh or material work into an error result;
        // it keeps only the exception message.
        try
        {
            // Disposing glb releases the JSON document on every exit from this block, including
            // each early return below and any exception, before the catch runs.
            using (glb)
            {
                var textureCacheTimer = ModelAssetInsertionLog.StartTimer();
                // A single writer per import, keyed by assetKey, receives every base colour image
                // and alpha mask that MaterialBuilder writes.
                if (!ModelAssetTextureCacheWriter.TryCreate(assetKey, out var textureCache, out error))
                {
                    ModelAssetInsertionLog.DebugElapsed(textureCacheTimer, "GLB texture cache setup failed");
                    ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (texture cache)");
                    return false;
                }
                ModelAssetInsertionLog.DebugElapsed(textureCacheTimer, "GLB texture cache setup");

                var collectTimer = ModelAssetInsertionLog.StartTimer();
                // A mesh referenced by several nodes yields one instance per reference, each with
                // its own world transform, so the instance count can exceed the number of
                // primitives in the file.
                if (!TryCollectPrimitiveInstances(glb, out var primitiveInstances, out error))
                {
                    ModelAssetInsertionLog.DebugElapsed(collectTimer, "GLB primitive collection failed");
                    ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (collect)");
                    return false;
                }
                ModelAssetInsertionLog.DebugElapsed(collectTimer, "GLB primitive collection");

                // A file with meshes but no nodes, or with a scene whose node list is empty,
                // arrives here with zero instances and is reported as producing no geometry.
                if (primitiveInstances.Count == 0)
                {
                    error = "Model import produced no geometry.";
                    ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (no primitives)");
                    return false;
                }

                // Maps a glTF material index to the Rhino material table index it produced, so
                // primitives sharing a material reuse one document material; for example, ten
                // primitives that all use material 2 call TryCreateOrUpdateMaterial only once.
                var materialCache = new Dictionary<int, int>();
                // These totals feed the summary log and grow only when the per-step timers exist.
                long meshBuildMs = 0L;
                long materialSetupMs = 0L;
                for (var i = 0; i < primitiveInstances.Count; i++)
                {
                    var instance = primitiveInstances[i];
                    var meshTimer = ModelAssetInsertionLog.StartTimer();
                    // Besides the mesh, TryBuildMesh reports the primitive's glTF material index,
                    // which is -1 when the primitive has none.
                    if (!TryBuildMesh(glb, instance, out var mesh, out var logicalMaterialIndex, out error))
                    {
                        ModelAssetInsertionLog.DebugElapsed(meshTimer, $"GLB mesh build primitive[{i}] failed");
                        ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (mesh)");
                        return false;
                    }
                    if (meshTimer != null)
                    {
                        meshTimer.Stop();
                        meshBuildMs += meshTimer.ElapsedMilliseconds;
                    }

                    // TryBuildMesh already finalizes and validates its mesh; this check still
                    // rejects anything that comes back null, invalid or without faces, and one bad
                    // primitive fails the whole import.
                    if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
                    {
                        error = "GLB primitive produced invalid mesh geometry.";
                        ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (invalid mesh)");
                        return false;
                    }

                    // By default the object follows the target layer for colour and material;
                    // MaterialIndex -1 means no document material until a glTF material overrides
                    // it below.
                    var attr = new ObjectAttributes
                    {
                        LayerIndex = layerIndex,
                        ColorSource = ObjectColorSource.ColorFromLayer,
                        MaterialSource = ObjectMaterialSource.MaterialFromLayer,
                        MaterialIndex = -1
                    };

                    // Primitives without a material keep the layer material; only a non-negative
                    // index reaches the cache lookup.
                    if (logicalMaterialIndex >= 0)
                    {
                        if (!materialCache.TryGetValue(logicalMaterialIndex, out var materialIndex))
                        {
                            var materialTimer = ModelAssetInsertionLog.StartTimer();
                            if (!TryCreateOrUpdateMaterial(
                                    doc,
                                    glb,
                                    logicalMaterialIndex,
                                    assetKey,
                                    textureCache,
                                    out materialIndex,
                                    out error))
                            {
                                ModelAssetInsertionLog.DebugElapsed(materialTimer, $"GLB material setup material[{logicalMaterialIndex}] failed");
                                ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (material)");
                                return false;
                            }
                            if (materialTimer != null)
                            {
                                materialTimer.Stop();
                                materialSetupMs += materialTimer.ElapsedMilliseconds;
                            }

                            // The entry is recorded only after the material was created, because a
                            // failure returns before this line.
                            materialCache[logicalMaterialIndex] = materialIndex;
                        }

                        // Switching the source to the object makes the assigned index take effect
                        // instead of the layer's material.
                        attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        attr.MaterialIndex = materialIndex;
                    }

                    geometry.Add(mesh);
                    attributes.Add(attr);
                }

                // The materials count is the number of distinct glTF materials used; on this
                // success path geometryCount equals the primitive count.
                ModelAssetInsertionLog.Debug(
                    $"GLB import summary path='{modelFullPath}' primitives={primitiveInstances.Count} " +
                    $"geometryCount={geometry.Count} materials={materialCache.Count} " +
                    $"meshBuildMs={meshBuildMs} materialSetupMs={materialSetupMs}.");
            }
        }
        catch (Exception exception)
        {
            error = "Unexpected GLB import failure: " + exception.Message;
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import failed (unexpected)");
            return false;
        }

        ModelAssetInsertionLog.DebugElapsed(totalTimer, "GLB import completed");
        return true;
    }

    /// <summary>
    /// This and the following private methods forward to the nested helper classes without adding
    /// behaviour, which keeps the top-level flow readable.
    /// </summary>
    private static bool TryCreateOrUpdateMaterial(
        RhinoDoc doc,
        GlbData glb,
        int logicalMaterialIndex,
        string assetKey,
        ModelAssetTextureCacheWriter textureCache,
        out int materialIndex,
        out string? error)
        => MaterialBuilder.TryCreateOrUpdateMaterial(
            doc,
            glb,
            logicalMaterialIndex,
            assetKey,
            textureCache,
            out materialIndex,
            out error);

    /// <summary>
    /// TryBuildMesh uses this only to learn whether a base colour texture exists and which TEXCOORD
    /// set it needs; the material is parsed again when it is created.
    /// </summary>
    private static bool TryParseMaterial(
        GlbData glb,
        int logicalMaterialIndex,
        out MaterialDef material,
        out string? error)
        => MaterialBuilder.TryParseMaterial(glb, logicalMaterialIndex, out material, out error);

    /// <summary>
    /// Decodes one triangle primitive into a Rhino mesh. Positions, and optional normals and UVs,
    /// are read as flat float arrays; each vertex is moved by the instance's world transform and
    /// then converted to Rhino axes. Faces come from the index accessor, or from consecutive vertex
    /// triples when there is none. The position count fixes vertexCount, and every other per-vertex
    /// attribute must have exactly that many items.
    /// </summary>
    private static bool TryBuildMesh(
        GlbData glb,
        PrimitiveInstance instance,
        out Mesh? mesh,
        out int logicalMaterialIndex,
        out string? error)
    {
        mesh = null;
        logicalMaterialIndex = -1;
        error = null;

        var primitive = instance.Primitive;
        // An absent mode means 4, as does a mode value that is not an integer, so such primitives
        // pass the TRIANGLES-only check that follows.
        var mode = 4;
        if (primitive.TryGetProperty("mode", out var modeElement) &&
            modeElement.ValueKind == JsonValueKind.Number &&
            modeElement.TryGetInt32(out var modeValue))
        {
            mode = modeValue;
        }

        if (mode != 4)
        {
            error = $"GLB primitive mode {mode} is not supported. Only TRIANGLES are supported.";
            return false;
        }

        // attributes must be a JSON object that maps semantic names such as POSITION to accessor
        // indices.
        if (!primitive.TryGetProperty("attributes", out var attributes) || attributes.ValueKind != JsonValueKind.Object)
        {
            error = "GLB primitive attributes are missing.";
            return false;
        }

        // POSITION is the only mandatory attribute, and its accessor must have three components
        // per item.
        if (!TryGetAttributeAccessorIndex(attributes, "POSITION", out var positionAccessor, out error))
        {
            return false;
        }

        if (!TryReadAccessorAsFloatVectors(glb, positionAccessor, 3, out var positions, out var vertexCount, out error))
        {
            return false;
        }

        float[]? normals = null;
        // The lookup error is discarded because a missing NORMAL is not a failure; in that case
        // normals are computed after the faces are added.
        if (TryGetAttributeAccessorIndex(attributes, "NORMAL", out var normalAccessor, out _))
        {
            if (!TryReadAccessorAsFloatVectors(glb, normalAccessor, 3, out normals, out var normalCount, out error))
            {
                return false;
            }

            if (normalCount != vertexCount)
            {
                error = "GLB primitive has mismatched normal count.";
                return false;
            }
        }

        // A primitive whose material has a base colour texture must supply the TEXCOORD set that
        // texture chooses (texCoord defaults to 0); -1 means no texture coordinates are needed.
        logicalMaterialIndex = -1;
        var texCoordSet = -1;
        if (primitive.TryGetProperty("material", out var materialElement) &&
            materialElement.ValueKind == JsonValueKind.Number &&
            materialElement.TryGetInt32(out var parsedMaterialIndex))
        {
            logicalMaterialIndex = parsedMaterialIndex;
            // A material index that is out of range, or a baseColorTexture without an index, fails
            // the primitive here, before any vertex is built.
            if (!TryParseMaterial(glb, logicalMaterialIndex, out var materialForPrimitive, out error))
            {
                return false;
            }

            if (materialForPrimitive.BaseColorTextureIndex >= 0)
            {
                // A negative texCoord from the file is clamped to set 0. For example, texCoord 1
                // requires TEXCOORD_1, and an absent texCoord requires TEXCOORD_0.
                texCoordSet = Math.Max(0, materialForPrimitive.BaseColorTexCoord);
            }
        }

        float[]? texCoords = null;
        if (texCoordSet >= 0)
        {
            var texCoordSemantic = $"TEXCOORD_{texCoordSet}";
            // The generic lookup error is replaced with one that names the texture requirement.
            if (!TryGetAttributeAccessorIndex(attributes, texCoordSemantic, out var texCoordAccessor, out error))
            {
                error = "GLB primitive is missing required attribute '" + texCoordSemantic + "' for base color texture mapping.";
                return false;
            }

            if (!TryReadAccessorAsFloatVectors(glb, texCoordAccessor, 2, out texCoords, out var texCoordCount, out error))
            {
                return false;
            }

            if (texCoordCount != vertexCount)
            {
                error = "GLB primitive has mismatched texture coordinate count.";
                return false;
            }
        }

        int[] indices;
        // An indices property that is present but not an integer is treated as if there were no
        // indices at all.
        if (primitive.TryGetProperty("indices", out var indicesElement) &&
            indicesElement.ValueKind == JsonValueKind.Number &&
            indicesElement.TryGetInt32(out var indexAccessor))
        {
            if (!TryReadAccessorAsIndices(glb, indexAccessor, out indices, out error))
            {
                return false;
            }
        }
        else
        {
            // Without indices the vertices form consecutive triangles: 6 vertices give faces
            // (0,1,2) and (3,4,5), while 7 vertices are rejected.
            if (vertexCount % 3 != 0)
            {
                error = "GLB primitive has no indices and vertex count is not divisible by 3.";
                return false;
            }

            indices = new int[vertexCount];
            for (var i = 0; i < vertexCount; i++)
            {
                indices[i] = i;
            }
        }

        // Index accessors whose count is not a multiple of 3, such as 7 indices, are rejected
        // here.
        if (indices.Length == 0 || indices.Length % 3 != 0)
        {
            error = "GLB primitive indices are invalid for triangles.";
            return false;
        }

        var world = instance.WorldTransform;
        // A mirroring transform (negative determinant) turns faces inside out unless the winding
        // is reversed.
        var mirrored = world.Determinant3x3 < 0.0;
        var built = new Mesh();
        // There is one Rhino vertex per glTF vertex, in the same order, so glTF indices serve
        // unchanged as face indices.
        for (var i = 0; i < vertexCount; i++)
        {
            // The point is transformed in glTF space first and only then mapped to Rhino axes;
            // under the identity transform, glTF (1,2,3) becomes Rhino (1,-3,2).
            var transformed = TransformPoint(
                world,
                positions[i * 3],
                positions[i * 3 + 1],
                positions[i * 3 + 2]);
            var point = ToRhinoPoint(transformed.X, transformed.Y, transformed.Z);
            built.Vertices.Add((float)point.X, (float)point.Y, (float)point.Z);

            if (texCoords != null)
            {
                var u = texCoords[i * 2];
                // glTF UVs use top-left origin; Rhino textures use bottom-left.
                var v = 1.0f - texCoords[i * 2 + 1];
                // For example, a glTF coordinate of (0.25, 0.2) is stored as (0.25, 0.8).
                built.TextureCoordinates.Add(u, v);
            }

            if (normals != null)
            {
                // Normals get the direction-only transform, are renormalised, and receive the same
                // axis swap as points, so they stay aligned with the converted vertices.
                var normal = TransformVector(
                    world,
                    normals[i * 3],
                    normals[i * 3 + 1],
                    normals[i * 3 + 2]);
                normal = Normalize(normal.X, normal.Y, normal.Z);
                var rhinoNormal = ToRhinoVector(normal.X, normal.Y, normal.Z);
                built.Normals.Add((float)rhinoNormal.X, (float)rhinoNormal.Y, (float)rhinoNormal.Z);
            }
        }

        // Every triangle's indices are range-checked against vertexCount; one bad index fails the
        // primitive, so no face reaches Rhino that refers to a vertex that does not exist.
        for (var i = 0; i < indices.Length; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var c = indices[i + 2];
            if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
            {
                error = "GLB primitive index is out of range.";
                return false;
            }

            // Under a mirroring transform the second and third corners swap, so (0,1,2) becomes
            // (0,2,1) and the faces keep facing outward. The axis conversion itself is a rotation
            // with determinant +1, so it never calls for this swap.
            built.Faces.AddFace(a, mirrored ? c : b, mirrored ? b : c);
        }

        // This runs when the file had no NORMAL attribute, so Rhino derives normals from the faces
        // just added.
        if (built.Normals.Count != built.Vertices.Count)
        {
            built.Normals.ComputeNormals();
        }

        // Validation and any repair run on the finished mesh, after faces and normals exist.
        if (!TryFinalizeMesh(built, out error))
        {
            return false;
        }

        mesh = built;
        return true;
    }

    /// <summary>
    /// Compacts the mesh and returns at once if Rhino reports it valid. Otherwise it logs Rhino's
    /// validity report, runs a fixed sequence of repairs, compacts again and checks once more. When
    /// the mesh is still invalid, the error carries the post-repair report if Rhino gives one.
    /// </summary>
    private static bool TryFinalizeMesh(Mesh? built, out string? error)
    {
        error = null;
        if (built == null)
        {
            error = "GLB primitive produced null Rhino mesh.";
            return false;
        }

        built.Compact();
        if (built.IsValid)
        {
            return true;
        }

        var before = GetMeshValidityLog(built);
        if (!string.IsNullOrWhiteSpace(before))
        {
            ModelAssetInsertionLog.Debug("Mesh validity before repair: " + before);
        }

        // Each repair step is wrapped separately, so an exception in one still lets the later
        // steps run; their results are ignored, and only the final IsValid decides.
        try { built.Vertices.CombineIdentical(true, true); } catch { }
        try { built.Faces.CullDegenerateFaces(); } catch { }
        try { built.Vertices.CullUnused(); } catch { }
        // An angle tolerance of π radians is the largest possible angle between normals, so
        // coincident vertices are joined whatever their normals.
        try { built.Weld(Math.PI); } catch { }
        try
        {
            // The earlier repairs can change the vertex count and leave the normals out of step;
            // normals are recomputed only in that case.
            if (built.Normals.Count != built.Vertices.Count)
            {
                built.Normals.ComputeNormals();
            }
        }
        catch
        {
        }

        built.Compact();
        if (built.IsValid)
        {
            ModelAssetInsertionLog.Debug("Mesh repair recovered invalid primitive.");
            return true;
        }

        // If Rhino gives no text for the remaining problem, a generic message is returned instead.
        var after = GetMeshValidityLog(built);
        if (!string.IsNullOrWhiteSpace(after))
        {
            ModelAssetInsertionLog.Debug("Mesh validity after repair: " + after);
            error = "GLB primitive produced invalid Rhino mesh: " + after;
            return false;
        }

        error = "GLB primitive produced invalid Rhino mesh.";
        return false;
    }

    /// <summary>
    /// Returns Rhino's trimmed validity report, or an empty string when the mesh is null, valid, or
    /// the check throws; callers treat an empty string as nothing to report.
    /// </summary>
    private static string GetMeshValidityLog(Mesh? mesh)
    {
        if (mesh == null)
        {
            return string.Empty;
        }

        try
        {
            var ok = mesh.IsValidWithLog(out var log);
            return ok ? string.Empty : (log ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool TryGetAttributeAccessorIndex(
        JsonElement attributes,
        string semantic,
        out int accessorIndex,
        out string? error)
        => AccessorReader.TryGetAttributeAccessorIndex(attributes, semantic, out accessorIndex, out error);

    private static bool TryReadAccessorAsIndices(GlbData glb, int accessorIndex, out int[] indices, out string? error)
        => AccessorReader.TryReadAccessorAsIndices(glb, accessorIndex, out indices, out error);

    private static bool TryReadAccessorAsFloatVectors(
        GlbData glb,
        int accessorIndex,
        int expectedComponents,
        out float[] values,
        out int count,
        out string? error)
        => AccessorReader.TryReadAccessorAsFloatVectors(
            glb,
            accessorIndex,
            expectedComponents,
            out values,
            out count,
            out error);

    private static bool TryCollectPrimitiveInstances(
        GlbData glb,
        out List<PrimitiveInstance> instances,
        out string? error)
        => Parser.TryCollectPrimitiveInstances(glb, out instances, out error);

    private static bool TryReadGlb(string path, out GlbData? glb, out string? error)
        => Parser.TryReadGlb(path, out glb, out error);

    /// <summary>
    /// TransformPoint applies translation and the w divide, while TransformVector ignores both,
    /// which is what normals need.
    /// </summary>
    private static (double X, double Y, double Z) TransformPoint(ColumnMatrix4 m, double x, double y, double z)
        => m.TransformPoint(x, y, z);

    private static (double X, double Y, double Z) TransformVector(ColumnMatrix4 m, double x, double y, double z)
        => m.TransformVector(x, y, z);

    /// <summary>
    /// Vectors of length at most 1e-9 become glTF +Z instead of being divided by almost zero; that
    /// direction then ends up as Rhino (0,-1,0) after the axis swap. For example, (3,0,4)
    /// normalizes to (0.6,0,0.8).
    /// </summary>
    private static (double X, double Y, double Z) Normalize(double x, double y, double z)
    {
        var length = Math.Sqrt(x * x + y * y + z * z);
        if (length <= 1e-9)
        {
            return (0.0, 0.0, 1.0);
        }

        return (x / length, y / length, z / length);
    }

    /// <summary>
    /// Maps glTF's Y-up axes to Rhino's Z-up axes: Rhino X = x, Rhino Y = -z and Rhino Z = y, so
    /// the glTF up vector (0,1,0) becomes Rhino (0,0,1).
    /// </summary>
    private static Point3d ToRhinoPoint(double x, double y, double z)
    {
        return new Point3d(x, -z, y);
    }

    /// <summary>
    /// Uses the same axis mapping as ToRhinoPoint, applied to directions so that normals follow the
    /// converted vertices.
    /// </summary>
    private static Vector3d ToRhinoVector(double x, double y, double z)
    {
        return new Vector3d(x, -z, y);
    }

    // Decodes glTF accessor/bufferView semantics into typed numeric arrays.
    private static class AccessorReader
    {
        /// <summary>
        /// Reads one entry of a primitive's attributes object; a missing or non-numeric value, or
        /// one outside the int range, gives false with a message naming the semantic.
        /// </summary>
        internal static bool TryGetAttributeAccessorIndex(
            JsonElement attributes,
            string semantic,
            out int accessorIndex,
            out string? error)
        {
            accessorIndex = -1;
            error = null;
            if (!attributes.TryGetProperty(semantic, out var element) ||
                element.ValueKind != JsonValueKind.Number ||
                !element.TryGetInt32(out accessorIndex))
            {
                error = "GLB primitive is missing required attribute '" + semantic + "'.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads a single-component accessor into ints. The componentType check admits only the
        /// three types that TryReadAccessorComponentAsInt handles, so its default branch is not
        /// reached from here. A 32-bit value above int.MaxValue wraps to a negative number in the
        /// cast, and TryBuildMesh's range check then rejects it.
        /// </summary>
        internal static bool TryReadAccessorAsIndices(
            GlbData glb,
            int accessorIndex,
            out int[] indices,
            out string? error)
        {
            indices = Array.Empty<int>();
            error = null;

            if (!TryGetAccessor(glb, accessorIndex, out var accessor, out error))
            {
                return false;
            }

            if (accessor.ComponentCount != 1)
            {
                error = "GLB index accessor is not SCALAR.";
                return false;
            }

            if (accessor.ComponentType != 5121 && accessor.ComponentType != 5123 && accessor.ComponentType != 5125)
            {
                error = $"GLB index accessor componentType {accessor.ComponentType} is unsupported.";
                return false;
            }

            indices = new int[accessor.Count];
            for (var i = 0; i < accessor.Count; i++)
            {
                if (!TryReadAccessorComponentAsInt(glb, accessor, i, 0, out var value, out error))
                {
                    return false;
                }

                indices[i] = value;
            }

            return true;
        }

        /// <summary>
        /// Flattens count items of expectedComponents each into one float array, item by item; a
        /// three-component accessor with 4 items gives 12 floats, with item 2 at indices 6 to 8.
        /// Integer component types are accepted too, and they are converted with the normalized
        /// flag applied.
        /// </summary>
        internal static bool TryReadAccessorAsFloatVectors(
            GlbData glb,
            int accessorIndex,
            int expectedComponents,
            out float[] values,
            out int count,
            out string? error)
        {
            values = null!;
            count = 0;
            error = null;
            if (!TryGetAccessor(glb, accessorIndex, out var accessor, out error))
            {
                return false;
            }

            if (accessor.ComponentCount != expectedComponents)
            {
                error = $"GLB accessor component count {accessor.ComponentCount} does not match expected {expectedComponents}.";
                return false;
            }

            values = new float[accessor.Count * accessor.ComponentCount];
            count = accessor.Count;
            for (var item = 0; item < accessor.Count; item++)
            {
                for (var component = 0; component < accessor.ComponentCount; component++)
                {
                    // Each component is located individually, so interleaved and tightly packed
                    // buffer views are read the same way.
                    if (!TryReadAccessorComponentAsDouble(glb, accessor, item, component, out var value, out error))
                    {
                        return false;
                    }

                    values[item * accessor.ComponentCount + component] = (float)value;
                }
            }

            return true;
        }

        internal static bool TryReadAccessorComponentAsInt(
            GlbData glb,
            AccessorRef accessor,
            int itemIndex,
            int componentIndex,
            out int value,
            out string? error)
        {
            value = 0;
            error = null;
            if (!TryGetAccessorComponentOffset(glb, accessor, itemIndex, componentIndex, out var offset, out error))
            {
                return false;
            }

            switch (accessor.ComponentType)
            {
                case 5121:
                    // 5121 reads one byte, 5123 reads a little-endian 16-bit value, and 5125 reads
                    // a little-endian 32-bit value that is cast to int.
                    value = glb.BinChunk[offset];
                    return true;
                case 5123:
                    value = ReadUInt16(glb.BinChunk, offset);
                    return true;
                case 5125:
                    value = (int)ReadUInt32(glb.BinChunk, offset);
                    return true;
                default:
                    error = $"Unsupported integer component type: {accessor.ComponentType}.";
                    return false;
            }
        }

        /// <summary>
        /// Converts one component to double. With normalized set, unsigned types are divided by
        /// their maximum (byte 255 gives 1.0, 128 gives about 0.502). Signed types are divided by
        /// their positive maximum and clamped at -1, so sbyte -128 gives -1.0 rather than about
        /// -1.008. Without the flag the raw integer is returned, and 5126 is read as a float
        /// whatever the flag says.
        /// </summary>
        internal static bool TryReadAccessorComponentAsDouble(
            GlbData glb,
            AccessorRef accessor,
            int itemIndex,
            int componentIndex,
            out double value,
            out string? error)
        {
            value = 0.0;
            error = null;
            if (!TryGetAccessorComponentOffset(glb, accessor, itemIndex, componentIndex, out var offset, out error))
            {
                return false;
            }

            switch (accessor.ComponentType)
            {
                case 5120:
                    {
                        var v = unchecked((sbyte)glb.BinChunk[offset]);
                        value = accessor.Normalized ? Math.Max(v / 127.0, -1.0) : v;
                        return true;
                    }
                case 5121:
                    {
                        var v = glb.BinChunk[offset];
                        value = accessor.Normalized ? (v / 255.0) : v;
                        return true;
                    }
                case 5122:
                    {
                        var v = ReadInt16(glb.BinChunk, offset);
                        value = accessor.Normalized ? Math.Max(v / 32767.0, -1.0) : v;
                        return true;
                    }
                case 5123:
                    {
                        var v = ReadUInt16(glb.BinChunk, offset);
                        value = accessor.Normalized ? (v / 65535.0) : v;
                        return true;
                    }
                case 5125:
                    {
                        var v = ReadUInt32(glb.BinChunk, offset);
                        value = accessor.Normalized ? (v / 4294967295.0) : v;
                        return true;
                    }
                case 5126:
                    value = ReadFloat(glb.BinChunk, offset);
                    return true;
                default:
                    error = $"Unsupported accessor component type: {accessor.ComponentType}.";
                    return false;
            }
        }

        /// <summary>
        /// Computes a component's absolute byte position in BinChunk as bufferView offset +
        /// accessor offset + item × stride + component × size, where stride 0 means tightly packed
        /// items. For three 4-byte components with view offset 100 and accessor offset 8, item 2
        /// component 1 sits at 100 + 8 + 24 + 4 = 136. The result is checked against the whole
        /// binary chunk.
        /// </summary>
        internal static bool TryGetAccessorComponentOffset(
            GlbData glb,
            AccessorRef accessor,
            int itemIndex,
            int componentIndex,
            out int offset,
            out string? error)
        {
            offset = 0;
            error = null;

            if (itemIndex < 0 || itemIndex >= accessor.Count)
            {
                error = "GLB accessor index out of range.";
                return false;
            }

            if (componentIndex < 0 || componentIndex >= accessor.ComponentCount)
            {
                error = "GLB accessor component out of range.";
                return false;
            }

            if (accessor.BufferViewIndex < 0 || accessor.BufferViewIndex >= glb.BufferViews.Length)
            {
                error = "GLB accessor references missing bufferView.";
                return false;
            }

            // The buffer view JSON is parsed again on every component read; nothing is cached
            // between calls.
            if (!TryParseBufferView(glb.BufferViews[accessor.BufferViewIndex], out var view, out error))
            {
                return false;
            }

            var stride = view.ByteStride > 0 ? view.ByteStride : accessor.ComponentCount * accessor.ComponentSize;
            var componentOffset = componentIndex * accessor.ComponentSize;
            var start = view.ByteOffset + accessor.ByteOffset + itemIndex * stride + componentOffset;
            // This rejects any component whose bytes would run past the end of the binary chunk,
            // including every read from a file with no BIN chunk, whose BinChunk is empty.
            if (start < 0 || start + accessor.ComponentSize > glb.BinChunk.Length)
            {
                error = "GLB accessor data offset is out of range.";
                return false;
            }

            offset = start;
            return true;
        }

        /// <summary>
        /// Validates one accessors entry and condenses it into an AccessorRef. bufferView,
        /// componentType, a positive count and type are required; byteOffset defaults to 0, and
        /// normalized is set only for a literal true.
        /// </summary>
        internal static bool TryGetAccessor(GlbData glb, int accessorIndex, out AccessorRef accessor, out string? error)
        {
            accessor = default;
            error = null;
            if (accessorIndex < 0 || accessorIndex >= glb.Accessors.Length)
            {
                error = "GLB accessor index is out of range.";
                return false;
            }

            var element = glb.Accessors[accessorIndex];
            if (element.ValueKind != JsonValueKind.Object)
            {
                error = "GLB accessor element is invalid.";
                return false;
            }

            // An accessor without bufferView cannot be read by these readers and is reported with
            // the sparse-accessor message.
            if (!element.TryGetProperty("bufferView", out var bufferViewElement) ||
                bufferViewElement.ValueKind != JsonValueKind.Number ||
                !bufferViewElement.TryGetInt32(out var bufferView))
            {
                error = "Sparse GLB accessors are not supported.";
                return false;
            }

            if (!element.TryGetProperty("componentType", out var componentTypeElement) ||
                componentTypeElement.ValueKind != JsonValueKind.Number ||
                !componentTypeElement.TryGetInt32(out var componentType))
            {
                error = "GLB accessor componentType is missing.";
                return false;
            }

            if (!element.TryGetProperty("count", out var countElement) ||
                countElement.ValueKind != JsonValueKind.Number ||
                !countElement.TryGetInt32(out var count) ||
                count <= 0)
            {
                error = "GLB accessor count is invalid.";
                return false;
            }

            if (!element.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
            {
                error = "GLB accessor type is missing.";
                return false;
            }

                var typeName = (typeElement.GetString() ?? string.Empty).Trim();
                // Gives the number of components per item. Matrix types count all their elements,
                // so MAT3 gives 9, and unknown names map to 0 and are rejected below.
                var componentCount = typeName switch
                {
                    "SCALAR" => 1,
                    "VEC2" => 2,
                    "VEC3" => 3,
                    "VEC4" => 4,
                    "MAT2" => 4,
                    "MAT3" => 9,
                    "MAT4" => 16,
                    _ => 0,
                };
            if (componentCount <= 0)
            {
                error = "GLB accessor type '" + typeName + "' is unsupported.";
                return false;
            }

            // Gives bytes per component as the readers below assume them: 1 for 5120 and 5121, 2
            // for 5122 and 5123, and 4 for 5125 and 5126.
            var componentSize = componentType switch
            {
                5120 => 1,
                5121 => 1,
                5122 => 2,
                5123 => 2,
                5125 => 4,
                5126 => 4,
                _ => 0,
            };
            if (componentSize <= 0)
            {
                error = $"GLB accessor componentType {componentType} is unsupported.";
                return false;
            }

            var byteOffset = 0;
            // A byteOffset that is present but not an integer leaves 0, since TryGetInt32 writes 0
            // to its out value when it fails.
            if (element.TryGetProperty("byteOffset", out var byteOffsetElement) &&
                byteOffsetElement.ValueKind == JsonValueKind.Number)
            {
                byteOffsetElement.TryGetInt32(out byteOffset);
            }

            var normalized = false;
            if (element.TryGetProperty("normalized", out var normalizedElement) &&
                normalizedElement.ValueKind == JsonValueKind.True)
            {
                normalized = true;
            }

            accessor = new AccessorRef
            {
                BufferViewIndex = bufferView,
                ComponentType = componentType,
                ComponentCount = componentCount,
                ComponentSize = componentSize,
                Count = count,
                ByteOffset = byteOffset,
                Normalized = normalized,
            };

            return true;
        }

        /// <summary>
        /// Copies a whole buffer view out of the binary chunk for embedded images. The view must
        /// have a positive length and lie entirely inside BinChunk, and its byteStride is ignored.
        /// </summary>
        internal static bool TryGetBufferViewBytes(GlbData glb, int bufferViewIndex, out byte[]? bytes, out string? error)
        {
            bytes = null;
            error = null;
            if (bufferViewIndex < 0 || bufferViewIndex >= glb.BufferViews.Length)
            {
                error = "GLB bufferView index is out of range.";
                return false;
            }

            if (!TryParseBufferView(glb.BufferViews[bufferViewIndex], out var view, out error))
            {
                return false;
            }

            if (view.ByteOffset < 0 || view.ByteLength <= 0 || view.ByteOffset + view.ByteLength > glb.BinChunk.Length)
            {
                error = "GLB bufferView points outside binary chunk.";
                return false;
            }

            bytes = new byte[view.ByteLength];
            Buffer.BlockCopy(glb.BinChunk, view.ByteOffset, bytes, 0, view.ByteLength);
            return true;
        }

        /// <summary>
        /// Requires a positive integer byteLength; byteOffset and byteStride default to 0, and
        /// TryGetAccessorComponentOffset reads stride 0 as tightly packed. The view's buffer index
        /// is not read, so every view is taken to address the GLB's binary chunk.
        /// </summary>
        internal static bool TryParseBufferView(JsonElement bufferView, out BufferViewRef view, out string? error)
        {
            view = default;
            error = null;
            if (bufferView.ValueKind != JsonValueKind.Object)
            {
                error = "GLB bufferView entry is invalid.";
                return false;
            }

            if (!bufferView.TryGetProperty("byteLength", out var byteLengthElement) ||
                byteLengthElement.ValueKind != JsonValueKind.Number ||
                !byteLengthElement.TryGetInt32(out var byteLength) ||
                byteLength <= 0)
            {
                error = "GLB bufferView byteLength is invalid.";
                return false;
            }

            var byteOffset = 0;
            if (bufferView.TryGetProperty("byteOffset", out var byteOffsetElement) &&
                byteOffsetElement.ValueKind == JsonValueKind.Number)
            {
                byteOffsetElement.TryGetInt32(out byteOffset);
            }

            var byteStride = 0;
            if (bufferView.TryGetProperty("byteStride", out var strideElement) &&
                strideElement.ValueKind == JsonValueKind.Number)
            {
                strideElement.TryGetInt32(out byteStride);
            }

            view = new BufferViewRef
            {
                ByteOffset = byteOffset,
                ByteLength = byteLength,
                ByteStride = byteStride,
            };

            return true;
        }

        /// <summary>
        /// The bytes are little-endian, so bytes 01 02 00 00 give 0x0201, which is 513.
        /// </summary>
        internal static uint ReadUInt32(IReadOnlyList<byte> bytes, int offset)
        {
            return (uint)bytes[offset]
                 | ((uint)bytes[offset + 1] << 8)
                 | ((uint)bytes[offset + 2] << 16)
                 | ((uint)bytes[offset + 3] << 24);
        }

        internal static ushort ReadUInt16(IReadOnlyList<byte> bytes, int offset)
        {
            return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
        }

        /// <summary>
        /// The unsigned bits are reinterpreted, so 0xFFFF becomes -1.
        /// </summary>
        internal static short ReadInt16(IReadOnlyList<byte> bytes, int offset)
        {
            return unchecked((short)ReadUInt16(bytes, offset));
        }

        /// <summary>
        /// The four bytes are copied into a temporary array because BitConverter.ToSingle takes a
        /// byte[] rather than an IReadOnlyList&lt;byte&gt;.
        /// </summary>
        internal static float ReadFloat(IReadOnlyList<byte> bytes, int offset)
        {
            var tmp = new[] { bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3] };
            return BitConverter.ToSingle(tmp, 0);
        }
    }

    // Converts glTF material/texture semantics into Rhino materials and texture files.
    private static class MaterialBuilder
    {
        /// <summary>
        /// Builds a new Rhino material from one glTF material and adds it to doc.Materials,
        /// returning its table index. The base colour factor sets the diffuse colour, and a base
        /// colour texture is written to the cache and attached as a bitmap. Alpha becomes either a
        /// transparency mask texture or uniform transparency from the factor's alpha. Each call
        /// adds a material; reuse within one import comes from the caller's cache.
        /// </summary>
        internal static bool TryCreateOrUpdateMaterial(
            RhinoDoc doc,
            GlbData glb,
            int logicalMaterialIndex,
            string assetKey,
            ModelAssetTextureCacheWriter textureCache,
            out int materialIndex,
            out string? error)
        {
            materialIndex = -1;
            error = null;

            if (!TryParseMaterial(glb, logicalMaterialIndex, out var material, out error))
            {
                return false;
            }

            // The name combines assetKey with a 1-based sequence: with assetKey 'chair', glTF
            // material 0 is named 'chair' and material 2 is named 'chair_03'.
            var materialName = BuildMaterialName(assetKey, logicalMaterialIndex + 1);
            // For example, a factor of 0.5 scales to 127.5 and rounds away from zero to 128; the
            // factor's alpha is not part of DiffuseColor.
            var rhinoMaterial = new Material
            {
                Name = materialName,
                DiffuseColor = System.Drawing.Color.FromArgb(
                    ClampByte(material.BaseColorFactorR * 255.0),
                    ClampByte(material.BaseColorFactorG * 255.0),
                    ClampByte(material.BaseColorFactorB * 255.0))
            };

            // Without alphaCutoff the mask cutoff is 0.5; TryParseMaterial has already clamped a
            // given cutoff to the range 0 to 1.
            var normalizedCutoff = material.AlphaCutoff ?? 0.5;
            // BLEND takes the same mask path as MASK; with OPAQUE or no alphaMode, the texture's
            // file type decides whether a mask is attempted.
            var forceMask =
                string.Equals(material.AlphaMode, "MASK", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(material.AlphaMode, "BLEND", StringComparison.OrdinalIgnoreCase);

            if (material.BaseColorTextureIndex >= 0)
            {
                if (!TryResolveTextureImage(
                        glb,
                        material.BaseColorTextureIndex,
                        out var imageBytes,
                        out var imageExtension,
                        out var readError) ||
                    imageBytes == null)
                {
                    error = string.IsNullOrWhiteSpace(readError)
                        ? "Unable to resolve base color texture image."
                        : readError;
                    return false;
                }

                // The base colour image is written to disk under the 'basecolor' name, and the
                // Rhino texture refers to the returned path rather than to the bytes.
                if (!textureCache.TryWrite("basecolor", imageBytes, imageExtension, out var basePath, out error))
                {
                    return false;
                }

                var baseTexture = new Texture
                {
                    FileName = basePath,
                    Enabled = true
                };

                try
                {
                    rhinoMaterial.SetTexture(baseTexture, TextureType.Bitmap);
                }
                catch (Exception exception)
                {
                    error = "Unable to assign base color texture: " + exception.Message;
                    return false;
                }

                // Images whose extension is listed as possibly carrying alpha go through mask
                // building even without MASK or BLEND; '.jpg' is not listed and skips it.
                var needsAlphaMask = TextureExtensionMayContainAlpha(imageExtension);
                if (forceMask || needsAlphaMask)
                {
                    // Mask building receives the factor alpha and the cutoff, and reports through
                    // hasAlpha whether the image carried alpha. An image without alpha under no
                    // forced mode falls back to uniform transparency below.
                    if (!ModelAssetAlphaMaskBuilder.TryBuildMaskPng(
                            imageBytes,
                            material.BaseColorFactorA,
                            normalizedCutoff,
                            out var maskBytes,
                            out var hasAlpha,
                            out error))
                    {
                        return false;
                    }

                    // A forced mode writes a mask even from an image without alpha, and an empty
                    // mask result is then an error.
                    if (hasAlpha || forceMask)
                    {
                        if (maskBytes == null || maskBytes.Length == 0)
                        {
                            error = "Unable to build alpha mask texture from base color image.";
                            return false;
                        }

                        if (!textureCache.TryWrite("alpha", maskBytes, ".png", out var maskPath, out error))
                        {
                            return false;
                        }

                        var maskTexture = new Texture
                        {
                            FileName = maskPath,
                            Enabled = true
                        };

                        try
                        {
                            rhinoMaterial.SetTexture(maskTexture, TextureType.Transparency);
                            // Uniform transparency is set to zero, leaving the mask texture to
                            // decide the see-through areas.
                            rhinoMaterial.Transparency = 0.0;
                        }
                        catch (Exception exception)
                        {
                            error = "Unable to assign alpha mask texture: " + exception.Message;
                            return false;
                        }
                    }
                    else if (material.BaseColorFactorA < 0.999)
                    {
                        // A factor alpha of 0.25 gives Transparency 0.75, while an alpha at or
                        // above 0.999 leaves the material opaque.
                        rhinoMaterial.Transparency = Clamp01(1.0 - material.BaseColorFactorA);
                    }
                }
                else
                {
                    ModelAssetInsertionLog.Debug(
                        $"Skipping alpha mask build for extension '{imageExtension}' (forceMask={forceMask}).");
                    if (material.BaseColorFactorA < 0.999)
                    {
                        rhinoMaterial.Transparency = Clamp01(1.0 - material.BaseColorFactorA);
                    }
                }
            }
            else if (material.BaseColorFactorA < 0.999)
            {
                rhinoMaterial.Transparency = Clamp01(1.0 - material.BaseColorFactorA);
            }

            try
            {
                // Each call adds a new table entry, and a negative returned index is treated as a
                // failure.
                materialIndex = doc.Materials.Add(rhinoMaterial);
            }
            catch (Exception exception)
            {
                error = "Unable to create model material '" + materialName + "': " + exception.Message;
                return false;
            }

            if (materialIndex < 0)
            {
                error = "Unable to create model material '" + materialName + "'.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The extension is trimmed and lower-cased before the lookup, so '.PNG ' counts as a match
        /// while '.jpg' and '.jpeg' do not.
        /// </summary>
        internal static bool TextureExtensionMayContainAlpha(string extension)
        {
            var normalized = (extension ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                ".png" => true,
                ".webp" => true,
                ".bmp" => true,
                ".gif" => true,
                ".tif" => true,
                ".tiff" => true,
                _ => false,
            };
        }

        /// <summary>
        /// A blank or null key falls back to 'asset', and a sequence of 1 or less returns the bare
        /// name. From 2 upward the number is padded to at least two digits, so 12 gives '_12' and
        /// 100 gives '_100'.
        /// </summary>
        internal static string BuildMaterialName(string assetKey, int sequence)
        {
            var baseName = (assetKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "asset";
            }

            if (sequence <= 1)
            {
                return baseName;
            }

            return $"{baseName}_{sequence:00}";
        }

        /// <summary>
        /// Fills a MaterialDef starting from opaque white with no texture; a non-object entry, or
        /// one without pbrMetallicRoughness, returns those defaults as a success. The only error is
        /// a baseColorTexture without an integer index.
        /// </summary>
        internal static bool TryParseMaterial(GlbData glb, int logicalMaterialIndex, out MaterialDef material, out string? error)
        {
            material = default;
            error = null;

            if (logicalMaterialIndex < 0 || logicalMaterialIndex >= glb.Materials.Length)
            {
                error = "GLB primitive references missing material.";
                return false;
            }

            var materialElement = glb.Materials[logicalMaterialIndex];
            material.BaseColorFactorR = 1.0;
            material.BaseColorFactorG = 1.0;
            material.BaseColorFactorB = 1.0;
            material.BaseColorFactorA = 1.0;
            material.BaseColorTextureIndex = -1;
            material.BaseColorTexCoord = 0;
            material.AlphaMode = string.Empty;
            material.AlphaCutoff = null;

            if (materialElement.ValueKind != JsonValueKind.Object)
            {
                return true;
            }

            if (materialElement.TryGetProperty("alphaMode", out var alphaModeElement) &&
                alphaModeElement.ValueKind == JsonValueKind.String)
            {
                material.AlphaMode = (alphaModeElement.GetString() ?? string.Empty).Trim();
            }

            if (materialElement.TryGetProperty("alphaCutoff", out var alphaCutoffElement) &&
                alphaCutoffElement.ValueKind == JsonValueKind.Number &&
                alphaCutoffElement.TryGetDouble(out var parsedCutoff))
            {
                material.AlphaCutoff = Clamp01(parsedCutoff);
            }

            if (!materialElement.TryGetProperty("pbrMetallicRoughness", out var pbr) ||
                pbr.ValueKind != JsonValueKind.Object)
            {
                return true;
            }

            if (pbr.TryGetProperty("baseColorFactor", out var factorElement) &&
                factorElement.ValueKind == JsonValueKind.Array)
            {
                // baseColorFactor is applied only when it holds exactly four numbers, with each
                // channel clamped to 0 to 1; otherwise the opaque white default remains.
                var values = Parser.ReadNumberArray(factorElement, 4);
                if (values != null)
                {
                    material.BaseColorFactorR = Clamp01(values[0]);
                    material.BaseColorFactorG = Clamp01(values[1]);
                    material.BaseColorFactorB = Clamp01(values[2]);
                    material.BaseColorFactorA = Clamp01(values[3]);
                }
            }

            if (pbr.TryGetProperty("baseColorTexture", out var colorTextureElement) &&
                colorTextureElement.ValueKind == JsonValueKind.Object)
            {
                if (!colorTextureElement.TryGetProperty("index", out var indexElement) ||
                    indexElement.ValueKind != JsonValueKind.Number ||
                    !indexElement.TryGetInt32(out var textureIndex))
                {
                    error = "GLB baseColorTexture is missing index.";
                    return false;
                }

                material.BaseColorTextureIndex = textureIndex;

                // texCoord is stored unclamped here; TryBuildMesh clamps a negative value to 0.
                if (colorTextureElement.TryGetProperty("texCoord", out var texCoordElement) &&
                    texCoordElement.ValueKind == JsonValueKind.Number &&
                    texCoordElement.TryGetInt32(out var texCoordValue))
                {
                    material.BaseColorTexCoord = texCoordValue;
                }
            }

            return true;
        }

        /// <summary>
        /// Follows a texture to its image and returns the image bytes from one of three sources,
        /// tried in order: a bufferView in the binary chunk, a data URI, or a file path relative to
        /// the GLB's folder. For the first two, imageExtension comes from mimeType with '.png' as
        /// the default; for the third it comes from the file's own extension.
        /// </summary>
        internal static bool TryResolveTextureImage(
            GlbData glb,
            int textureIndex,
            out byte[]? imageBytes,
            out string imageExtension,
            out string? error)
        {
            imageBytes = null;
            imageExtension = ".png";
            error = null;

            if (textureIndex < 0 || textureIndex >= glb.Textures.Length)
            {
                error = "GLB material references missing texture index.";
                return false;
            }

            var textureElement = glb.Textures[textureIndex];
            // Only the texture's source index is used, and any sampler settings are not read.
            if (!textureElement.TryGetProperty("source", out var sourceElement) ||
                sourceElement.ValueKind != JsonValueKind.Number ||
                !sourceElement.TryGetInt32(out var imageSource))
            {
                error = "GLB texture source is missing.";
                return false;
            }

            if (imageSource < 0 || imageSource >= glb.Images.Length)
            {
                error = "GLB texture references missing image.";
                return false;
            }

            var imageElement = glb.Images[imageSource];
            var mimeType = string.Empty;
            if (imageElement.TryGetProperty("mimeType", out var mimeElement) &&
                mimeElement.ValueKind == JsonValueKind.String)
            {
                mimeType = (mimeElement.GetString() ?? string.Empty).Trim().ToLowerInvariant();
            }

            if (imageElement.TryGetProperty("bufferView", out var bufferViewElement) &&
                bufferViewElement.ValueKind == JsonValueKind.Number &&
                bufferViewElement.TryGetInt32(out var bufferView))
            {
                if (!AccessorReader.TryGetBufferViewBytes(glb, bufferView, out imageBytes, out error))
                {
                    return false;
                }

                // A missing or unmapped mimeType, such as image/gif, falls back to '.png'.
                imageExtension = ExtensionFromMimeType(mimeType, ".png");
                return true;
            }

            if (!imageElement.TryGetProperty("uri", out var uriElement) || uriElement.ValueKind != JsonValueKind.String)
            {
                error = "GLB image has neither bufferView nor uri.";
                return false;
            }

            var uri = (uriElement.GetString() ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(uri))
            {
                error = "GLB image uri is empty.";
                return false;
            }

            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryDecodeDataUri(uri, out imageBytes, out mimeType, out error))
                {
                    return false;
                }

                imageExtension = ExtensionFromMimeType(mimeType, ".png");
                return true;
            }

            string resolved;
            string relativeToModel;
            try
            {
                // Relative URIs resolve against the folder holding the GLB, with forward slashes
                // turned into the platform separator; 'textures/wood.png' resolves into the
                // textures subfolder next to the model.
                var baseDirectory = Path.GetFullPath(
                    string.IsNullOrEmpty(glb.ModelDirectory) ? "." : glb.ModelDirectory);
                resolved = Path.GetFullPath(Path.Combine(baseDirectory, uri.Replace('/', Path.DirectorySeparatorChar)));
                relativeToModel = Path.GetRelativePath(baseDirectory, resolved);
            }
            catch (Exception exception)
            {
                error = "Unable to resolve GLB image uri path: " + exception.Message;
                return false;
            }

            // Rejects URIs that resolve outside the model folder: a relative path that is still
            // rooted, such as one on another drive, or one that is '..' or starts with '..' and a
            // separator, as '../shared/wood.png' does.
            if (Path.IsPathRooted(relativeToModel) ||
                string.Equals(relativeToModel, "..", StringComparison.Ordinal) ||
                relativeToModel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                error = "GLB image uri points outside the model folder.";
                return false;
            }

            if (!File.Exists(resolved))
            {
                error = "Referenced GLB image file is missing on disk.";
                return false;
            }

            try
            {
                imageBytes = File.ReadAllBytes(resolved);
            }
            catch (Exception exception)
            {
                error = "Unable to read referenced GLB image file: " + exception.Message;
                return false;
            }

            var ext = Path.GetExtension(resolved);
            imageExtension = string.IsNullOrWhiteSpace(ext) ? ".png" : ext.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// Splits a data URI at its first comma. 'data:image/png;base64,...' gives the header
        /// 'image/png;base64' and mimeType 'image/png', and the rest is base64-decoded. Without
        /// ';base64' the payload is percent-unescaped and stored as UTF-8 bytes. A comma that is
        /// missing, at index 0, or the last character is rejected.
        /// </summary>
        internal static bool TryDecodeDataUri(string uri, out byte[]? bytes, out string mimeType, out string? error)
        {
            bytes = null;
            mimeType = string.Empty;
            error = null;
            var comma = uri.IndexOf(',');
            if (comma <= 0 || comma >= uri.Length - 1)
            {
                error = "Invalid data URI texture payload.";
                return false;
            }

            // Substring(5) skips the 'data:' prefix that the caller has already matched.
            var header = uri.Substring(5, comma - 5);
            var payload = uri.Substring(comma + 1);
            var isBase64 = header.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) >= 0;
            var splitMime = header.IndexOf(';');
            mimeType = splitMime > 0 ? header.Substring(0, splitMime) : header;
            mimeType = (mimeType ?? string.Empty).Trim().ToLowerInvariant();

            try
            {
                if (isBase64)
                {
                    bytes = Convert.FromBase64String(payload);
                }
                else
                {
                    var decoded = Uri.UnescapeDataString(payload);
                    bytes = System.Text.Encoding.UTF8.GetBytes(decoded);
                }

                return true;
            }
            catch (Exception exception)
            {
                error = "Unable to decode GLB data URI texture: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// An empty or unknown MIME type gets the fallback; only the listed types map to specific
        /// extensions, with 'image/jpeg' and 'image/jpg' both mapping to '.jpg'.
        /// </summary>
        internal static string ExtensionFromMimeType(string mimeType, string fallback)
        {
            var normalized = (mimeType ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "image/jpg" => ".jpg",
                "image/webp" => ".webp",
                "image/bmp" => ".bmp",
                _ => fallback,
            };
        }

        /// <summary>
        /// NaN and infinities give 0; other values are clamped to 0 to 255 and rounded half away
        /// from zero, so 127.5 gives 128 and 254.6 gives 255.
        /// </summary>
        internal static byte ClampByte(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }

            if (value <= 0.0)
            {
                return 0;
            }

            if (value >= 255.0)
            {
                return 255;
            }

            return (byte)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// NaN and infinities give 0, so a malformed colour channel turns black and a malformed
        /// alpha becomes fully transparent, without failing the import.
        /// </summary>
        internal static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            if (value < 0.0)
            {
                return 0.0;
            }

            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }
    }

    // Parses GLB chunks, scene graph, and primitive transforms.
    private static class Parser
    {
        /// <summary>
        /// Each root starts from the identity transform, and instances are appended depth-first,
        /// with a node's own primitives before those of its children.
        /// </summary>
        internal static bool TryCollectPrimitiveInstances(
            GlbData glb,
            out List<PrimitiveInstance> instances,
            out string? error)
        {
            instances = [];
            error = null;
            var roots = ResolveRootNodeIndices(glb, out error);
            if (roots == null)
            {
                return false;
            }

            var visited = new HashSet<int>();
            for (var i = 0; i < roots.Count; i++)
            {
                if (!TryCollectPrimitiveInstancesFromNode(
                        glb,
                        roots[i],
                        ColumnMatrix4.Identity,
                        visited,
                        instances,
                        out error))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks depth-first with world = parent × local, so a child's local transform applies
        /// first and its ancestors' transforms after. visited holds only the nodes on the current
        /// path, because each node is removed in finally. A cycle such as node 0 to 1 to 0 fails,
        /// while a node shared by two parents is visited once for each parent.
        /// </summary>
        internal static bool TryCollectPrimitiveInstancesFromNode(
            GlbData glb,
            int nodeIndex,
            ColumnMatrix4 parentTransform,
            HashSet<int> visited,
            List<PrimitiveInstance> output,
            out string? error)
        {
            error = null;
            if (nodeIndex < 0 || nodeIndex >= glb.Nodes.Length)
            {
                error = "GLB scene references missing node.";
                return false;
            }

            if (!visited.Add(nodeIndex))
            {
                error = "GLB scene graph has cyclic node references.";
                return false;
            }

            try
            {
                var node = glb.Nodes[nodeIndex];
                // ParseNodeLocalTransform signals a bad matrix through error while still returning
                // identity, so the error has to be checked rather than the matrix.
                var local = ParseNodeLocalTransform(node, out error);
                if (error != null)
                {
                    return false;
                }

                var world = ColumnMatrix4.Multiply(parentTransform, local);
                if (node.TryGetProperty("mesh", out var meshElement) &&
                    meshElement.ValueKind == JsonValueKind.Number &&
                    meshElement.TryGetInt32(out var meshIndex))
                {
                    if (meshIndex < 0 || meshIndex >= glb.Meshes.Length)
                    {
                        error = "GLB node references missing mesh.";
                        return false;
                    }

                    var mesh = glb.Meshes[meshIndex];
                    if (!mesh.TryGetProperty("primitives", out var primitives) ||
                        primitives.ValueKind != JsonValueKind.Array)
                    {
                        error = "GLB mesh primitives are missing.";
                        return false;
                    }

                    // Each primitive of the mesh becomes an instance that shares this node's world
                    // transform; the primitive's contents are validated later in TryBuildMesh.
                    foreach (var primitive in primitives.EnumerateArray())
                    {
                        output.Add(new PrimitiveInstance
                        {
                            Primitive = primitive,
                            WorldTransform = world,
                        });
                    }
                }

                if (node.TryGetProperty("children", out var children) &&
                    children.ValueKind == JsonValueKind.Array)
                {
                    foreach (var childElement in children.EnumerateArray())
                    {
                        if (childElement.ValueKind != JsonValueKind.Number ||
                            !childElement.TryGetInt32(out var childIndex))
                        {
                            error = "GLB node child index is invalid.";
                            return false;
                        }

                        if (!TryCollectPrimitiveInstancesFromNode(
                                glb,
                                childIndex,
                                world,
                                visited,
                                output,
                                out error))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            finally
            {
                visited.Remove(nodeIndex);
            }
        }

        /// <summary>
        /// With a scenes array, the roots are the nodes of the scene chosen by 'scene', or scene 0
        /// when it is absent. Without one, the roots are all nodes that no other node lists as a
        /// child. If every node is some node's child, node 0 becomes the root so that the walk
        /// still reports the cycle; with no nodes at all the list is empty.
        /// </summary>
        internal static List<int>? ResolveRootNodeIndices(GlbData glb, out string? error)
        {
            error = null;
            var roots = new List<int>();
            var defaultScene = 0;
            if (glb.Root.TryGetProperty("scene", out var sceneElement) && sceneElement.ValueKind == JsonValueKind.Number)
            {
                sceneElement.TryGetInt32(out defaultScene);
            }

            if (glb.Scenes.Length > 0)
            {
                if (defaultScene < 0 || defaultScene >= glb.Scenes.Length)
                {
                    error = "GLB default scene index is out of range.";
                    return null;
                }

                var scene = glb.Scenes[defaultScene];
                if (!scene.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
                {
                    error = "GLB scene nodes are missing.";
                    return null;
                }

                foreach (var nodeElement in nodes.EnumerateArray())
                {
                    if (nodeElement.ValueKind != JsonValueKind.Number || !nodeElement.TryGetInt32(out var nodeIndex))
                    {
                        error = "GLB scene node index is invalid.";
                        return null;
                    }

                    roots.Add(nodeIndex);
                }

                return roots;
            }

            var childIndices = new HashSet<int>();
            for (var i = 0; i < glb.Nodes.Length; i++)
            {
                var node = glb.Nodes[i];
                if (!node.TryGetProperty("children", out var children) || children.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var child in children.EnumerateArray())
                {
                    if (child.ValueKind == JsonValueKind.Number && child.TryGetInt32(out var childIndex))
                    {
                        childIndices.Add(childIndex);
                    }
                }
            }

            for (var i = 0; i < glb.Nodes.Length; i++)
            {
                if (!childIndices.Contains(i))
                {
                    roots.Add(i);
                }
            }

            if (roots.Count == 0 && glb.Nodes.Length > 0)
            {
                roots.Add(0);
            }

            return roots;
        }

        /// <summary>
        /// A matrix array takes precedence and must hold exactly 16 numbers in column-major order.
        /// Otherwise translation, rotation and scale are read independently, and any one that is
        /// missing or has the wrong length falls back to its identity value without an error.
        /// </summary>
        internal static ColumnMatrix4 ParseNodeLocalTransform(JsonElement node, out string? error)
        {
            error = null;
            if (node.TryGetProperty("matrix", out var matrixElement) &&
                matrixElement.ValueKind == JsonValueKind.Array)
            {
                var matrixValues = ReadNumberArray(matrixElement, 16);
                if (matrixValues == null)
                {
                    error = "GLB node matrix is invalid.";
                    return ColumnMatrix4.Identity;
                }

                return ColumnMatrix4.FromArray(matrixValues);
            }

            var translation = ReadNumberArray(node, "translation", 3) ?? [0.0, 0.0, 0.0];
            var rotation = ReadNumberArray(node, "rotation", 4) ?? [0.0, 0.0, 0.0, 1.0];
            var scale = ReadNumberArray(node, "scale", 3) ?? [1.0, 1.0, 1.0];

            return ColumnMatrix4.FromTrs(
                translation[0],
                translation[1],
                translation[2],
                rotation[0],
                rotation[1],
                rotation[2],
                rotation[3],
                scale[0],
                scale[1],
                scale[2]);
        }

        /// <summary>
        /// Reads the whole file, checks the 12-byte header (magic, version 2, declared length) and
        /// then walks 8-byte chunk headers to the end of the file; 20 bytes is the smallest file
        /// that holds the header and one chunk header. On success the returned GlbData owns the
        /// parsed JsonDocument, and each failure after parsing disposes that document before
        /// returning.
        /// </summary>
        internal static bool TryReadGlb(string path, out GlbData? glb, out string? error)
        {
            glb = null;
            error = null;
            byte[] binary;
            try
            {
                binary = File.ReadAllBytes(path);
            }
            catch (Exception exception)
            {
                error = "Unable to read GLB file: " + exception.Message;
                return false;
            }

            if (binary.Length < 20)
            {
                error = "GLB file is too small.";
                return false;
            }

            var magic = AccessorReader.ReadUInt32(binary, 0);
            if (magic != GlbMagic)
            {
                error = "File is not a valid GLB payload.";
                return false;
            }

            var version = AccessorReader.ReadUInt32(binary, 4);
            if (version != 2)
            {
                error = $"Unsupported GLB version {version}.";
                return false;
            }

            var declaredLength = AccessorReader.ReadUInt32(binary, 8);
            // The declared length may be smaller than the file, because the chunk loop reads to
            // the file's actual end.
            if (declaredLength > binary.Length)
            {
                error = "GLB declared length exceeds file size.";
                return false;
            }

            var offset = 12;
            byte[]? jsonChunk = null;
            byte[]? binChunk = null;
            while (offset + 8 <= binary.Length)
            {
                // A length above int.MaxValue turns negative in the cast and is rejected along
                // with any length that overruns the file.
                var chunkLength = unchecked((int)AccessorReader.ReadUInt32(binary, offset));
                var chunkType = AccessorReader.ReadUInt32(binary, offset + 4);
                offset += 8;

                if (chunkLength < 0 || offset + chunkLength > binary.Length)
                {
                    error = "GLB chunk length is invalid.";
                    return false;
                }

                var chunk = new byte[chunkLength];
                Buffer.BlockCopy(binary, offset, chunk, 0, chunkLength);
                offset += chunkLength;

                // When a tag occurs more than once, the last chunk with it wins; a missing BIN
                // chunk is allowed and leaves BinChunk empty.
                if (chunkType == JsonChunkType)
                {
                    jsonChunk = chunk;
                }
                else if (chunkType == BinChunkType)
                {
                    binChunk = chunk;
                }
            }

            if (jsonChunk == null || jsonChunk.Length == 0)
            {
                error = "GLB JSON chunk is missing.";
                return false;
            }

            // Trailing NUL, space, tab and line-break padding is stripped before the JSON is
            // parsed.
            var jsonText = System.Text.Encoding.UTF8.GetString(jsonChunk).TrimEnd('\0', ' ', '\r', '\n', '\t');
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(jsonText);
            }
            catch (Exception exception)
            {
                error = "Unable to parse GLB JSON chunk: " + exception.Message;
                return false;
            }

            var root = document.RootElement;
            // Files that list Draco or meshopt compression are rejected up front, because the
            // accessor readers only read plain buffer data.
            if (TryFindUnsupportedCompressionExtension(root, out var unsupportedCompressionExtension))
            {
                document.Dispose();
                error =
                    "GLB uses unsupported mesh compression extension '" +
                    unsupportedCompressionExtension +
                    "'.";
                return false;
            }

            if (!root.TryGetProperty("meshes", out var meshes) || meshes.ValueKind != JsonValueKind.Array)
            {
                document.Dispose();
                error = "GLB meshes array is missing.";
                return false;
            }

            // Optional top-level arrays become empty when they are absent or not arrays; only
            // meshes is required.
            var accessors = GetArrayOrEmpty(root, "accessors");
            var bufferViews = GetArrayOrEmpty(root, "bufferViews");
            var materials = GetArrayOrEmpty(root, "materials");
            var textures = GetArrayOrEmpty(root, "textures");
            var images = GetArrayOrEmpty(root, "images");
            var nodes = GetArrayOrEmpty(root, "nodes");
            var scenes = GetArrayOrEmpty(root, "scenes");

            glb = new GlbData(
                path,
                document,
                root,
                accessors,
                bufferViews,
                meshes.EnumerateArrayToArray(),
                materials,
                textures,
                images,
                nodes,
                scenes,
                binChunk ?? []);

            // Every buffer view is validated at this point, so a malformed one fails the read even
            // when no accessor or image uses it.
            if (glb.BufferViews.Length > 0)
            {
                for (var i = 0; i < glb.BufferViews.Length; i++)
                {
                    if (!AccessorReader.TryParseBufferView(glb.BufferViews[i], out _, out error))
                    {
                        glb.Dispose();
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Looks only at extensionsUsed and matches names exactly, with case; any other extension
        /// passes.
        /// </summary>
        internal static bool TryFindUnsupportedCompressionExtension(JsonElement root, out string extensionName)
        {
            extensionName = string.Empty;
            if (!root.TryGetProperty("extensionsUsed", out var extensionsUsed) ||
                extensionsUsed.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var extensionElement in extensionsUsed.EnumerateArray())
            {
                if (extensionElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var name = (extensionElement.GetString() ?? string.Empty).Trim();
                if (string.Equals(name, "KHR_draco_mesh_compression", StringComparison.Ordinal))
                {
                    extensionName = name;
                    return true;
                }

                if (string.Equals(name, "EXT_meshopt_compression", StringComparison.Ordinal))
                {
                    extensionName = name;
                    return true;
                }
            }

            return false;
        }

        internal static JsonElement[] GetArrayOrEmpty(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            return element.EnumerateArrayToArray();
        }

        /// <summary>
        /// Returns null unless the value is an array of exactly expectedCount numbers; a
        /// two-element translation, or a rotation with a string element, yields null, and callers
        /// then use their default.
        /// </summary>
        internal static double[]? ReadNumberArray(JsonElement parent, string property, int expectedCount)
        {
            if (!parent.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            return ReadNumberArray(element, expectedCount);
        }

        internal static double[]? ReadNumberArray(JsonElement element, int expectedCount)
        {
            if (element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var values = new double[expectedCount];
            var count = 0;
            foreach (var number in element.EnumerateArray())
            {
                if (count >= expectedCount)
                {
                    return null;
                }

                if (number.ValueKind != JsonValueKind.Number || !number.TryGetDouble(out var value))
                {
                    return null;
                }

                values[count] = value;
                count++;
            }

            if (count != expectedCount)
            {
                return null;
            }

            return values;
        }
    }

    /// <summary>
    /// Pairs a primitive's JSON with the accumulated transform of the node that referenced it; the
    /// JsonElement stays usable only while the owning GlbData is undisposed.
    /// </summary>
    private readonly struct PrimitiveInstance
    {
        internal JsonElement Primitive { get; init; }

        internal ColumnMatrix4 WorldTransform { get; init; }
    }

    /// <summary>
    /// Holds the parsed JSON and the binary chunk for one file. Each array holds elements of
    /// Document, so disposing this object disposes Document and makes every one of them unusable.
    /// </summary>
    private sealed class GlbData : IDisposable
    {
        internal GlbData(
            string modelPath,
            JsonDocument document,
            JsonElement root,
            JsonElement[] accessors,
            JsonElement[] bufferViews,
            JsonElement[] meshes,
            JsonElement[] materials,
            JsonElement[] textures,
            JsonElement[] images,
            JsonElement[] nodes,
            JsonElement[] scenes,
            byte[] binChunk)
        {
            ModelPath = modelPath;
            // For a bare file name this is empty, and TryResolveTextureImage then resolves
            // external images against the current directory.
            ModelDirectory = Path.GetDirectoryName(modelPath) ?? string.Empty;
            Document = document;
            Root = root;
            Accessors = accessors;
            BufferViews = bufferViews;
            Meshes = meshes;
            Materials = materials;
            Textures = textures;
            Images = images;
            Nodes = nodes;
            Scenes = scenes;
            BinChunk = binChunk;
        }

        internal string ModelPath { get; }

        internal string ModelDirectory { get; }

        internal JsonDocument Document { get; }

        internal JsonElement Root { get; }

        internal JsonElement[] Accessors { get; }

        internal JsonElement[] BufferViews { get; }

        internal JsonElement[] Meshes { get; }

        internal JsonElement[] Materials { get; }

        internal JsonElement[] Textures { get; }

        internal JsonElement[] Images { get; }

        internal JsonElement[] Nodes { get; }

        internal JsonElement[] Scenes { get; }

        internal byte[] BinChunk { get; }

        public void Dispose() => Document.Dispose();
    }

    /// <summary>
    /// ComponentCount comes from the type name, ComponentSize is the byte size taken from
    /// componentType, and Count is the number of items.
    /// </summary>
    private struct AccessorRef
    {
        internal int BufferViewIndex;
        internal int ComponentType;
        internal int ComponentCount;
        internal int ComponentSize;
        internal int Count;
        internal int ByteOffset;
        internal bool Normalized;
    }

    /// <summary>
    /// A ByteStride of 0 means items are packed back to back.
    /// </summary>
    private struct BufferViewRef
    {
        internal int ByteOffset;
        internal int ByteLength;
        internal int ByteStride;
    }

    /// <summary>
    /// A 4x4 matrix stored column-major in 16 doubles at index col × 4 + row, so translation sits
    /// at indices 12 to 14, the same layout as a glTF node matrix.
    /// </summary>
    private readonly struct ColumnMatrix4
    {
        private readonly double[] _m;

        private ColumnMatrix4(double[] values)
        {
            _m = values;
        }

        /// <summary>
        /// Each access allocates a new array.
        /// </summary>
        internal static ColumnMatrix4 Identity => new(
        [
            1.0, 0.0, 0.0, 0.0,
            0.0, 1.0, 0.0, 0.0,
            0.0, 0.0, 1.0, 0.0,
            0.0, 0.0, 0.0, 1.0,
        ]);

        /// <summary>
        /// Copies the input, so later changes to the caller's array do not alter the matrix; a null
        /// or wrong-length array gives identity.
        /// </summary>
        internal static ColumnMatrix4 FromArray(double[] values)
        {
            if (values == null || values.Length != 16)
            {
                return Identity;
            }

            var clone = new double[16];
            for (var i = 0; i < 16; i++)
            {
                clone[i] = values[i];
            }

            return new ColumnMatrix4(clone);
        }

        /// <summary>
        /// Builds translation × rotation × scale: each rotation column is scaled by its axis scale,
        /// and translation fills the last column. The quaternion is normalized first, and a
        /// near-zero one becomes no rotation. For example, q = (0, 0, 0.7071, 0.7071) gives r00 =
        /// 0, r10 = 1 and r01 = -1, a 90-degree turn about Z that maps X to Y.
        /// </summary>
        internal static ColumnMatrix4 FromTrs(
            double tx,
            double ty,
            double tz,
            double qx,
            double qy,
            double qz,
            double qw,
            double sx,
            double sy,
            double sz)
        {
            var x = qx;
            var y = qy;
            var z = qz;
            var w = qw;
            var length = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (length <= 1e-12)
            {
                x = 0.0;
                y = 0.0;
                z = 0.0;
                w = 1.0;
            }
            else
            {
                x /= length;
                y /= length;
                z /= length;
                w /= length;
            }

            var xx = x * x;
            var yy = y * y;
            var zz = z * z;
            var xy = x * y;
            var xz = x * z;
            var yz = y * z;
            var wx = w * x;
            var wy = w * y;
            var wz = w * z;

            var r00 = 1.0 - 2.0 * (yy + zz);
            var r01 = 2.0 * (xy - wz);
            var r02 = 2.0 * (xz + wy);
            var r10 = 2.0 * (xy + wz);
            var r11 = 1.0 - 2.0 * (xx + zz);
            var r12 = 2.0 * (yz - wx);
            var r20 = 2.0 * (xz - wy);
            var r21 = 2.0 * (yz + wx);
            var r22 = 1.0 - 2.0 * (xx + yy);

            return new ColumnMatrix4(
            [
                r00 * sx, r10 * sx, r20 * sx, 0.0,
                r01 * sy, r11 * sy, r21 * sy, 0.0,
                r02 * sz, r12 * sz, r22 * sz, 0.0,
                tx, ty, tz, 1.0,
            ]);
        }

        /// <summary>
        /// Returns a × b, where output[col × 4 + row] is row 'row' of a dotted with column 'col' of
        /// b. With a as the parent and b as the local transform, the result applies b first and
        /// then a.
        /// </summary>
        internal static ColumnMatrix4 Multiply(ColumnMatrix4 a, ColumnMatrix4 b)
        {
            var output = new double[16];
            for (var col = 0; col < 4; col++)
            {
                var bx = b._m[col * 4];
                var by = b._m[col * 4 + 1];
                var bz = b._m[col * 4 + 2];
                var bw = b._m[col * 4 + 3];
                for (var row = 0; row < 4; row++)
                {
                    output[col * 4 + row] = a._m[row] * bx + a._m[4 + row] * by + a._m[8 + row] * bz + a._m[12 + row] * bw;
                }
            }

            return new ColumnMatrix4(output);
        }

        /// <summary>
        /// Treats the input as (x, y, z, 1) and divides by w when w is not near zero; affine
        /// matrices have w = 1, so the division changes nothing.
        /// </summary>
        internal (double X, double Y, double Z) TransformPoint(double x, double y, double z)
        {
            var tx = _m[0] * x + _m[4] * y + _m[8] * z + _m[12];
            var ty = _m[1] * x + _m[5] * y + _m[9] * z + _m[13];
            var tz = _m[2] * x + _m[6] * y + _m[10] * z + _m[14];
            var tw = _m[3] * x + _m[7] * y + _m[11] * z + _m[15];
            if (Math.Abs(tw) > 1e-12)
            {
                tx /= tw;
                ty /= tw;
                tz /= tw;
            }

            return (tx, ty, tz);
        }

        /// <summary>
        /// This is the determinant of the upper-left 3x3, the rotation and scale part; scale (-1,
        /// 1, 1) gives -1, which TryBuildMesh reads as mirroring.
        /// </summary>
        internal double Determinant3x3 =>
            _m[0] * (_m[5] * _m[10] - _m[9] * _m[6]) -
            _m[4] * (_m[1] * _m[10] - _m[9] * _m[2]) +
            _m[8] * (_m[1] * _m[6] - _m[5] * _m[2]);

        /// <summary>
        /// Direction transform ignores translation and w. Non-uniform scale gives normals that are
        /// not perpendicular to the surface; TryBuildMesh renormalises afterwards.
        /// </summary>
        internal (double X, double Y, double Z) TransformVector(double x, double y, double z)
        {
            var tx = _m[0] * x + _m[4] * y + _m[8] * z;
            var ty = _m[1] * x + _m[5] * y + _m[9] * z;
            var tz = _m[2] * x + _m[6] * y + _m[10] * z;
            return (tx, ty, tz);
        }
    }

    /// <summary>
    /// AlphaMode keeps the file's case after trimming and is empty when absent. AlphaCutoff stays
    /// null when the file gives none, so TryCreateOrUpdateMaterial applies its 0.5 default.
    /// </summary>
    private struct MaterialDef
    {
        internal double BaseColorFactorR;
        internal double BaseColorFactorG;
        internal double BaseColorFactorB;
        internal double BaseColorFactorA;

        internal int BaseColorTextureIndex;

        internal int BaseColorTexCoord;

        internal string AlphaMode;

        internal double? AlphaCutoff;
    }
}
