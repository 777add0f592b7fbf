/*
 * Loads block definitions from a .3dm file bundled next to the assembly, copies them into the
 * active document under prefixed names, and lets the user click points on one picked curve,
 * surface, mesh, polysurface or extrusion to place randomly rotated and scaled instances. The
 * interactive entry point works in a fixed order. It first ensures a black layer, then imports the
 * definitions, then loops over point picks. Nested blocks are imported depth-first and memoized by
 * source id. Each inserted instance is moved onto the layer, takes its color and material from it,
 * and gets a user-string tag. One shared Random, guarded by a lock, drives both the choice of
 * definition and the transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Asset resolution and document insertion for bundled people-proxy blocks.
/// </summary>
internal static class PeopleProxySupport
{
  /// <summary>
  /// This is the user-string key written with TagValue on each instance this class inserts.
  /// </summary>
  internal const string ObjectTagKey = "RhinoBanana.PeopleProxy";
  private const string TagValue = "1";
  /// <summary>
  /// Existing layers are matched against this name case-insensitively by FindLayerByName.
  /// </summary>
  private const string LayerName = "People Proxy geometry";
  /// <summary>
  /// The path is relative to the assembly's directory, and the forward slashes are converted to the
  /// platform separator before use.
  /// </summary>
  private const string PrimaryAssetRelativePath = "assets/blocks/RhinoBanana-PeopleBlocks.3dm";
  private const string DefinitionNamePrefix = "RhinoBanana-PeopleProxy";
  /// <summary>
  /// Each instance gets a uniform scale drawn from this range, which is up to 7% either side of
  /// full size.
  /// </summary>
  private const double MinRandomScale = 0.93;
  private const double MaxRandomScale = 1.07;
  /// <summary>
  /// Random is not thread-safe, so every draw from the shared instance happens inside a lock on
  /// this object.
  /// </summary>
  private static readonly object RandomSync = new();
  private static readonly Random Random = new();

  /// <summary>
  /// Returns false only for setup problems: no document, no layer, no definitions, no usable host,
  /// or a host that cannot constrain points. Esc and Enter both return true. insertedCount counts
  /// only instances that were actually added.
  /// </summary>
  internal static bool InsertPeopleProxyInteractive(RhinoDoc doc, out int insertedCount, out string message)
  {
    insertedCount = 0;
    if (doc is null)
    {
      message = "No active Rhino document.";
      return false;
    }

    var layerIndex = EnsureLayerIndex(doc, out var layerError);
    if (layerIndex < 0)
    {
      message = layerError ?? "Unable to create people proxy layer.";
      return false;
    }

    var definitionIndices = EnsureDefinitionIndices(doc, layerIndex, out var assetError);
    if (definitionIndices.Count == 0)
    {
      message = assetError ?? "Unable to load people proxy block definitions.";
      return false;
    }

    // A value of -1 means nothing has been placed yet, so the first pick may use any definition.
    var previousDefinitionIndex = -1;

    using (var hostPick = new GetObject())
    {
      hostPick.SetCommandPrompt("Pick host geometry for people proxies. Press Esc to cancel.");
      hostPick.AcceptNothing(false);
      // Preselection is disabled, so the host must be picked fresh even if objects are already
      // selected.
      hostPick.EnablePreSelect(preSelect: false, ignoreUnacceptablePreselectedObjects: true);
      hostPick.SubObjectSelect = false;
      hostPick.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.Extrusion;

      var hostResult = hostPick.Get();
      if (hostResult == GetResult.Cancel)
      {
        message = "People proxy insertion canceled.";
        // Pressing Esc at the host prompt is treated as a normal end with nothing inserted.
        return true;
      }

      if (hostResult != GetResult.Object)
      {
        message = "No host geometry selected.";
        return false;
      }

      var hostRef = hostPick.Object(0);
      if (hostRef is null)
      {
        message = "No host geometry selected.";
        return false;
      }

      // Each pass creates a new GetPoint, so the prompt and the host constraint have to be set
      // again every time. Enter ends the loop, Esc returns at once, and any other non-point result
      // simply prompts again.
      while (true)
      {
        using var getPoint = new GetPoint();
        getPoint.SetCommandPrompt(insertedCount == 0
          ? "Place people proxies on selected geometry. Press Enter to finish."
          : "Place another people proxy or press Enter to finish.");
        getPoint.AcceptNothing(true);
        if (!TryConstrainPointToHostGeometry(getPoint, hostRef))
        {
          message = "Selected host geometry cannot be used for constrained placement.";
          return false;
        }

        var pointResult = getPoint.Get();
        if (pointResult == GetResult.Nothing)
        {
          break;
        }

        if (pointResult == GetResult.Cancel)
        {
          message = insertedCount > 0
            ? $"People proxy insertion canceled after inserting {insertedCount} block(s)."
            : "People proxy insertion canceled.";
          return true;
        }

        if (pointResult != GetResult.Point)
        {
          continue;
        }

        var insertionPoint = getPoint.Point();
        if (!insertionPoint.IsValid)
        {
          RhinoApp.WriteLine("RhinoBanana: Unable to resolve constrained placement point for people proxy.");
          continue;
        }

        // The previous index is passed so the same block is not placed twice in a row when more
        // than one definition exists.
        var definitionIndex = SelectRandomDefinitionIndex(definitionIndices, previousDefinitionIndex);
        if (definitionIndex < 0)
        {
          RhinoApp.WriteLine("RhinoBanana: No people proxy definitions available.");
          continue;
        }

        var transform = BuildRandomizedInstanceTransform(insertionPoint);
        if (!TryInsertInstance(doc, definitionIndex, transform, out var instanceId) || instanceId == Guid.Empty)
        {
          RhinoApp.WriteLine("RhinoBanana: Unable to insert people proxy block on selected geometry.");
          continue;
        }

        // If updating the attributes fails, the result is ignored; the instance stays in place and
        // is still counted.
        TryApplyInstanceAttributes(doc, instanceId, layerIndex);
        previousDefinitionIndex = definitionIndex;
        insertedCount++;
      }
    }

    // A failed redraw does not change the outcome, so its exception is swallowed.
    try
    {
      doc.Views.Redraw();
    }
    catch
    {
    }

    message = insertedCount > 0
      ? $"Inserted {insertedCount} people proxy block(s)."
      : "No people proxy blocks inserted.";
    return true;
  }

  /// <summary>
  /// Returns null when the assembly has no location or the asset file is not on disk.
  /// </summary>
  internal static string? ResolveAssetPath()
  {
    var assemblyDir = Path.GetDirectoryName(typeof(PeopleProxySupport).Assembly.Location);
    if (string.IsNullOrWhiteSpace(assemblyDir))
    {
      return null;
    }

    var primaryPath = Path.Combine(assemblyDir, PrimaryAssetRelativePath.Replace('/', Path.DirectorySeparatorChar));
    if (!File.Exists(primaryPath))
    {
      return null;
    }

    return primaryPath;
  }

  /// <summary>
  /// Returns distinct document indices for the top-level definitions in the asset, or an empty list
  /// with an error set. A definition that appears as a nested block inside another definition is
  /// left out, so only whole blocks are offered for random placement. If every definition is nested
  /// somewhere (for example in a cycle), all of them are used instead.
  /// </summary>
  private static List<int> EnsureDefinitionIndices(RhinoDoc doc, int layerIndex, out string? error)
  {
    error = null;

    var assetPath = ResolveAssetPath();
    if (string.IsNullOrWhiteSpace(assetPath))
    {
      error = "People proxy asset is missing.";
      return new List<int>();
    }

    File3dm? asset = null;
    try
    {
      asset = File3dm.Read(assetPath);
    }
    catch (Exception ex)
    {
      error = $"Unable to read people proxy asset: {ex.Message}";
      return new List<int>();
    }

    if (asset is null)
    {
      error = "People proxy asset could not be opened.";
      return new List<int>();
    }

    // The model holds native memory, so it is released when this run ends.
    using var ownedAsset = asset;

    var definitions = new List<InstanceDefinitionGeometry>();
    var definitionById = new Dictionary<Guid, InstanceDefinitionGeometry>();
    try
    {
      foreach (var definition in asset.AllInstanceDefinitions)
      {
        if (definition is null || definition.Id == Guid.Empty)
        {
          continue;
        }

        definitions.Add(definition);
        definitionById[definition.Id] = definition;
      }
    }
    catch (Exception ex)
    {
      error = $"Unable to read people proxy block definitions: {ex.Message}";
      return new List<int>();
    }

    if (definitions.Count == 0)
    {
      error = "People proxy asset does not contain block definitions.";
      return new List<int>();
    }

    // This map resolves each definition's member ids to their object records. If reading the
    // objects throws, the map stays partial and the unresolved members are skipped later.
    var objectById = new Dictionary<Guid, File3dmObject>();
    try
    {
      foreach (var objectRecord in asset.Objects)
      {
        if (objectRecord is null)
        {
          continue;
        }

        var objectId = objectRecord.Attributes?.ObjectId ?? Guid.Empty;
        if (objectId != Guid.Empty)
        {
          objectById[objectId] = objectRecord;
        }
      }
    }
    catch
    {
    }

    // Example: if definition A contains an instance of B, then B's id lands in this set and only A
    // counts as a root.
    var referencedDefinitionIds = new HashSet<Guid>();
    for (var i = 0; i < definitions.Count; i++)
    {
      var definitionObjectIds = definitions[i].GetObjectIds();
      if (definitionObjectIds is null)
      {
        continue;
      }

      for (var j = 0; j < definitionObjectIds.Length; j++)
      {
        if (!objectById.TryGetValue(definitionObjectIds[j], out var objectRecord))
        {
          continue;
        }

        if (objectRecord.Geometry is InstanceReferenceGeometry nestedInstanceReference &&
            nestedInstanceReference.ParentIdefId != Guid.Empty)
        {
          referencedDefinitionIds.Add(nestedInstanceReference.ParentIdefId);
        }
      }
    }

    var rootDefinitions = definitions
      .Where(definition => !referencedDefinitionIds.Contains(definition.Id))
      .ToList();
    if (rootDefinitions.Count == 0)
    {
      rootDefinitions = definitions;
    }

    // importedBySourceId lets a child shared by several parents be imported once. importStack
    // holds the ids currently being imported, so that cycles can be detected.
    var importedBySourceId = new Dictionary<Guid, int>();
    var importStack = new HashSet<Guid>();
    var indices = new List<int>();
    for (var i = 0; i < rootDefinitions.Count; i++)
    {
      var definitionIndex = EnsureDefinitionIndexRecursive(
        doc,
        rootDefinitions[i],
        definitionById,
        objectById,
        importedBySourceId,
        importStack,
        layerIndex);
      if (definitionIndex >= 0)
      {
        indices.Add(definitionIndex);
      }
    }

    if (indices.Count == 0)
    {
      error = "People proxy asset does not contain insertable block definitions.";
      return new List<int>();
    }

    // Different roots can resolve to the same document index through the memo map, so duplicates
    // are removed to keep every block equally likely.
    return indices.Distinct().ToList();
  }

  /// <summary>
  /// Imports one source definition depth-first and returns its document index, or -1. Children are
  /// imported before their parent so the parent's nested references can use the children's document
  /// definition ids. Members that are missing, null, fail to duplicate, or whose child import fails
  /// are skipped, not treated as errors.
  /// </summary>
  private static int EnsureDefinitionIndexRecursive(
    RhinoDoc doc,
    InstanceDefinitionGeometry sourceDefinition,
    IReadOnlyDictionary<Guid, InstanceDefinitionGeometry> sourceDefinitionById,
    IReadOnlyDictionary<Guid, File3dmObject> objectById,
    IDictionary<Guid, int> importedBySourceId,
    ISet<Guid> importStack,
    int layerIndex)
  {
    if (sourceDefinition is null || sourceDefinition.Id == Guid.Empty)
    {
      return -1;
    }

    if (importedBySourceId.TryGetValue(sourceDefinition.Id, out var memoizedIndex))
    {
      return memoizedIndex;
    }

    // The id is already higher up the current import chain, so returning -1 breaks the cycle by
    // dropping this nested reference.
    if (importStack.Contains(sourceDefinition.Id))
    {
      return -1;
    }

    importStack.Add(sourceDefinition.Id);
    try
    {
      var definitionName = BuildDefinitionName(sourceDefinition.Name, sourceDefinition.Id);
      // The name includes part of the source id, so a definition added by an earlier run is found
      // again and reused. Only its member attributes are refreshed onto the current layer; its
      // children are not revisited.
      var existing = doc.InstanceDefinitions.Find(definitionName);
      if (existing is not null &&
          !existing.IsDeleted &&
          existing.Index >= 0)
      {
        TryNormalizeDefinitionObjectAttributes(doc, existing, layerIndex);
        importedBySourceId[sourceDefinition.Id] = existing.Index;
        return existing.Index;
      }

      var geometry = new List<GeometryBase>();
      var attributes = new List<ObjectAttributes>();
      var objectIds = sourceDefinition.GetObjectIds();
      if (objectIds is null || objectIds.Length == 0)
      {
        return -1;
      }

      for (var i = 0; i < objectIds.Length; i++)
      {
        if (!objectById.TryGetValue(objectIds[i], out var sourceObject))
        {
          continue;
        }

        if (sourceObject.Geometry is null)
        {
          continue;
        }

        if (sourceObject.Geometry is InstanceReferenceGeometry sourceInstanceReference)
        {
          if (!sourceDefinitionById.TryGetValue(sourceInstanceReference.ParentIdefId, out var sourceChildDefinition))
          {
            continue;
          }

          var childDefinitionIndex = EnsureDefinitionIndexRecursive(
            doc,
            sourceChildDefinition,
            sourceDefinitionById,
            objectById,
            importedBySourceId,
            importStack,
            layerIndex);
          if (childDefinitionIndex < 0)
          {
            continue;
          }

          var childDefinition = doc.InstanceDefinitions[childDefinitionIndex];
          if (childDefinition is null || childDefinition.IsDeleted || childDefinition.Id == Guid.Empty)
          {
            continue;
          }

          // The nested reference is rebuilt to point at the document's copy of the child, keeping
          // the source placement transform.
          var nestedInstanceReference = new InstanceReferenceGeometry(childDefinition.Id, sourceInstanceReference.Xform);
          geometry.Add(nestedInstanceReference);
          var nestedAttributes = sourceObject.Attributes?.Duplicate() ?? new ObjectAttributes();
          NormalizeProxyAttributes(nestedAttributes, layerIndex);
          attributes.Add(nestedAttributes);
          continue;
        }

        var dup = sourceObject.Geometry.Duplicate();
        if (dup is null)
        {
          continue;
        }

        geometry.Add(dup);
        var objectAttributes = sourceObject.Attributes?.Duplicate() ?? new ObjectAttributes();
        NormalizeProxyAttributes(objectAttributes, layerIndex);
        attributes.Add(objectAttributes);
      }

      // InstanceDefinitions.Add pairs geometry with attributes by position, so the two lists must
      // have the same length.
      if (geometry.Count == 0 || attributes.Count != geometry.Count)
      {
        return -1;
      }

      var description = $"RhinoBanana people proxy block ({sourceDefinition.Name}).";
      var definitionIndex = -1;
      try
      {
        // The base point is the world origin, which is why BuildRandomizedInstanceTransform treats
        // the block's local origin as its placement point. An exception here leaves the index at
        // -1.
        definitionIndex = doc.InstanceDefinitions.Add(
          definitionName,
          description,
          Point3d.Origin,
          geometry,
          attributes);
      }
      catch
      {
      }

      if (definitionIndex < 0)
      {
        return -1;
      }

      TryNormalizeDefinitionObjectAttributes(doc, doc.InstanceDefinitions[definitionIndex], layerIndex);
      importedBySourceId[sourceDefinition.Id] = definitionIndex;
      return definitionIndex;
    }
    finally
    {
      // The id is removed in a finally block so that sibling branches can still reach this
      // definition; repeated imports are avoided by the memo map, not by this set.
      importStack.Remove(sourceDefinition.Id);
    }
  }

  /// <summary>
  /// Reuses a layer with the same name, forcing it to black with no render material. If that
  /// modification fails, the existing index is still returned. When no such layer exists, a new one
  /// is added with those settings.
  /// </summary>
  private static int EnsureLayerIndex(RhinoDoc doc, out string? error)
  {
    error = null;
    var existing = FindLayerByName(doc, LayerName);
    if (existing is not null)
    {
      try
      {
        var changed = false;
        if (existing.Color != System.Drawing.Color.Black)
        {
          existing.Color = System.Drawing.Color.Black;
          changed = true;
        }

        if (existing.RenderMaterialIndex != -1)
        {
          existing.RenderMaterialIndex = -1;
          changed = true;
        }

        if (changed)
        {
          doc.Layers.Modify(existing, existing.Id, quiet: true);
        }
      }
      catch
      {
      }

      return existing.Index;
    }

    var layer = new Layer
    {
      Name = LayerName,
      Color = System.Drawing.Color.Black,
      RenderMaterialIndex = -1
    };

    try
    {
      var index = doc.Layers.Add(layer);
      if (index >= 0)
      {
        return index;
      }
    }
    catch (Exception ex)
    {
      error = $"Unable to create people proxy layer: {ex.Message}";
      return -1;
    }

    error = "Unable to create people proxy layer.";
    return -1;
  }

  private static Layer? FindLayerByName(RhinoDoc doc, string name)
  {
    for (var i = 0; i < doc.Layers.Count; i++)
    {
      var layer = doc.Layers[i];
      if (layer is null || layer.IsDeleted)
      {
        continue;
      }

      if (string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase))
      {
        return layer;
      }
    }

    return null;
  }

  /// <summary>
  /// Example: with indices [4,7,9] and previous 7, a draw of 7 falls through to the shift, which is
  /// 1 or 2. From position 1 this gives (1+1)%3=2, which is 9, or (1+2)%3=0, which is 4. Because
  /// the shift is between 1 and Count-1, the shifted position never lands back on the previous one.
  /// </summary>
  private static int SelectRandomDefinitionIndex(IReadOnlyList<int> definitionIndices, int previousDefinitionIndex)
  {
    if (definitionIndices is null || definitionIndices.Count == 0)
    {
      return -1;
    }

    if (definitionIndices.Count == 1)
    {
      return definitionIndices[0];
    }

    lock (RandomSync)
    {
      var candidate = definitionIndices[Random.Next(definitionIndices.Count)];
      if (candidate != previousDefinitionIndex)
      {
        return candidate;
      }

      // Guarantee immediate change when more than one block definition exists.
      var shift = Random.Next(1, definitionIndices.Count);
      var previousPosition = FindDefinitionPosition(definitionIndices, previousDefinitionIndex);
      // If the previous index is not in the list, the shift starts from position 0 instead.
      if (previousPosition < 0)
      {
        previousPosition = 0;
      }

      var shiftedIndex = (previousPosition + shift) % definitionIndices.Count;
      return definitionIndices[shiftedIndex];
    }
  }

  private static int FindDefinitionPosition(IReadOnlyList<int> definitionIndices, int definitionIndex)
  {
    for (var i = 0; i < definitionIndices.Count; i++)
    {
      if (definitionIndices[i] == definitionIndex)
      {
        return i;
      }
    }

    return -1;
  }

  /// <summary>
  /// Rotates the block about Z through its origin, scales it uniformly, and moves it to the
  /// insertion point. RhinoCommon applies the right-hand operand first, so forward scales, rotates,
  /// then translates. Reverse translates first and then rotates and scales about the world origin,
  /// which moves the block away from the point unless the point is at the origin. The scoring
  /// therefore normally picks forward.
  /// </summary>
  private static Transform BuildRandomizedInstanceTransform(Point3d insertionPoint)
  {
    double rotationRadians;
    double scale;
    lock (RandomSync)
    {
      rotationRadians = Random.NextDouble() * (Math.PI * 2.0);
      var scaleRange = MaxRandomScale - MinRandomScale;
      scale = MinRandomScale + (scaleRange * Random.NextDouble());
    }

    var rotation = Transform.Rotation(rotationRadians, Vector3d.ZAxis, Point3d.Origin);
    var scaleTransform = Transform.Scale(Point3d.Origin, scale);
    var translation = Transform.Translation(insertionPoint - Point3d.Origin);
    var forward = translation * rotation * scaleTransform;
    var reverse = rotation * scaleTransform * translation;

    // Select the variant that minimizes origin + local-x drift from the intended insertion point.
    return ScoreTransform(forward, insertionPoint, rotationRadians, scale) <= ScoreTransform(reverse, insertionPoint, rotationRadians, scale)
      ? forward
      : reverse;
  }

  /// <summary>
  /// Sums two squared distances: from the transformed local origin to the insertion point, and from
  /// the transformed local X unit point to where the rotation and scale should put it. Example:
  /// angle 90°, scale 1, point (10,0,0). Forward sends the origin to (10,0,0) and X to (10,1,0),
  /// giving a score of 0.
  /// </summary>
  private static double ScoreTransform(Transform transform, Point3d insertionPoint, double angleRadians, double scale)
  {
    var originWorld = Point3d.Origin;
    originWorld.Transform(transform);

    var localXWorld = new Point3d(1.0, 0.0, 0.0);
    localXWorld.Transform(transform);

    var expectedLocalXWorld = insertionPoint + new Vector3d(
      Math.Cos(angleRadians) * scale,
      Math.Sin(angleRadians) * scale,
      0.0);

    return originWorld.DistanceToSquared(insertionPoint) + localXWorld.DistanceToSquared(expectedLocalXWorld);
  }

  /// <summary>
  /// Reports failure when the call throws or when it returns an empty id.
  /// </summary>
  private static bool TryInsertInstance(
    RhinoDoc doc,
    int definitionIndex,
    Transform transform,
    out Guid instanceId)
  {
    instanceId = Guid.Empty;
    try
    {
      instanceId = doc.Objects.AddInstanceObject(definitionIndex, transform);
      return instanceId != Guid.Empty;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Works on a duplicate of the instance's attributes: it puts the instance on the proxy layer,
  /// makes color and material follow that layer, and adds the tag user string, then writes the
  /// result back quietly.
  /// </summary>
  private static bool TryApplyInstanceAttributes(RhinoDoc doc, Guid instanceId, int layerIndex)
  {
    if (instanceId == Guid.Empty || layerIndex < 0)
    {
      return false;
    }

    if (doc.Objects.FindId(instanceId) is not InstanceObject instanceObject || instanceObject.IsDeleted)
    {
      return false;
    }

    var attributes = instanceObject.Attributes?.Duplicate() ?? new ObjectAttributes();
    NormalizeProxyAttributes(attributes, layerIndex);
    attributes.SetUserString(ObjectTagKey, TagValue);
    try
    {
      return doc.Objects.ModifyAttributes(instanceObject, attributes, quiet: true);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Tries curve, surface, mesh, brep and then extrusion, in that order. The first accessor that
  /// returns geometry decides the outcome, and its Constrain result is returned. An exception from
  /// any accessor just moves on to the next kind.
  /// </summary>
  private static bool TryConstrainPointToHostGeometry(GetPoint getPoint, ObjRef hostRef)
  {
    if (getPoint is null || hostRef is null)
    {
      return false;
    }

    try
    {
      var curve = hostRef.Curve();
      if (curve is not null)
      {
        return getPoint.Constrain(curve, false);
      }
    }
    catch
    {
    }

    try
    {
      var surface = hostRef.Surface();
      if (surface is not null)
      {
        return getPoint.Constrain(surface, false);
      }
    }
    catch
    {
    }

    try
    {
      var mesh = hostRef.Mesh();
      if (mesh is not null)
      {
        return getPoint.Constrain(mesh, false);
      }
    }
    catch
    {
    }

    try
    {
      var brep = hostRef.Brep();
      if (brep is not null)
      {
        // Wire density and face index are both -1 so the whole brep is used rather than a single
        // face.
        return getPoint.Constrain(brep, -1, -1, false);
      }
    }
    catch
    {
    }

    try
    {
      if (hostRef.Geometry() is Extrusion extrusion)
      {
        var brep = extrusion.ToBrep();
        if (brep is not null)
        {
          return getPoint.Constrain(brep, -1, -1, false);
        }
      }
    }
    catch
    {
    }

    return false;
  }

  /// <summary>
  /// Rewrites the layer, color and material settings of every live object stored in a document
  /// definition. Failures on individual objects are ignored so the remaining objects are still
  /// updated.
  /// </summary>
  private static void TryNormalizeDefinitionObjectAttributes(
    RhinoDoc doc,
    InstanceDefinition definition,
    int layerIndex)
  {
    if (definition is null || definition.IsDeleted)
    {
      return;
    }

    RhinoObject[]? objects;
    try
    {
      objects = definition.GetObjects();
    }
    catch
    {
      return;
    }

    if (objects is null)
    {
      return;
    }

    for (var i = 0; i < objects.Length; i++)
    {
      var obj = objects[i];
      if (obj is null || obj.IsDeleted)
      {
        continue;
      }

      var attrs = obj.Attributes?.Duplicate() ?? new ObjectAttributes();
      NormalizeProxyAttributes(attrs, layerIndex);
      try
      {
        doc.Objects.ModifyAttributes(obj, attrs, quiet: true);
      }
      catch
      {
      }
    }
  }

  /// <summary>
  /// Clearing MaterialIndex and taking color and material from the layer makes each proxy show the
  /// layer's black color and default material.
  /// </summary>
  private static void NormalizeProxyAttributes(ObjectAttributes attributes, int layerIndex)
  {
    if (attributes is null)
    {
      return;
    }

    attributes.LayerIndex = layerIndex;
    attributes.ColorSource = ObjectColorSource.ColorFromLayer;
    attributes.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
    attributes.MaterialIndex = -1;
  }

  /// <summary>
  /// Example: the name "Man Walking 01" with an id whose N-format text starts with 0123abcd becomes
  /// "RhinoBanana-PeopleProxy-Man-Walking-01-0123abcd". The id suffix keeps same-named sources
  /// apart and gives the same name on every run, which is what allows reuse by name. The sanitized
  /// part is cut to 48 characters.
  /// </summary>
  private static string BuildDefinitionName(string sourceName, Guid sourceDefinitionId)
  {
    var name = SanitizeName(sourceName);
    if (name.Length == 0)
    {
      name = "Block";
    }

    if (name.Length > 48)
    {
      name = name.Substring(0, 48);
    }

    var idTag = sourceDefinitionId.ToString("N").Substring(0, 8);
    return $"{DefinitionNamePrefix}-{name}-{idTag}";
  }

  /// <summary>
  /// Keeps letters, digits, '-' and '_', turns each whitespace character into '-', and drops
  /// everything else. For example, "Adult (sitting)" becomes "Adult-sitting", and "a  b" becomes
  /// "a--b".
  /// </summary>
  private static string SanitizeName(string? name)
  {
    var raw = (name ?? string.Empty).Trim();
    if (raw.Length == 0)
    {
      return string.Empty;
    }

    var chars = new char[raw.Length];
    var count = 0;
    for (var i = 0; i < raw.Length; i++)
    {
      var c = raw[i];
      if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
      {
        chars[count++] = c;
        continue;
      }

      if (char.IsWhiteSpace(c))
      {
        chars[count++] = '-';
      }
    }

    return count > 0
      ? new string(chars, 0, count)
      : string.Empty;
  }
}
