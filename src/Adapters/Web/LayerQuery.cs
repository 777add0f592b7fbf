/*
 * Collects the layers that hold material-relevant geometry, including geometry reached through
 * block instances. GetRenderableLayers passes every document object to AddObjectLayers, which adds
 * layer indices to one shared set and recurses into block definitions. The result keeps only
 * existing, named layers, sorted by full path.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using System;
using System.Collections.Generic;

namespace RhinoBanana.Adapters.Web;

internal static class LayerQuery
{
    // Limit layer metadata scanning to objects that can participate in material rendering.
    private const ObjectType MaterialRelevantObjectTypes =
        ObjectType.Surface |
        ObjectType.Brep |
        ObjectType.Mesh |
        ObjectType.SubD |
        ObjectType.PolysrfFilter |
        ObjectType.Extrusion;

    internal static List<Layer> GetRenderableLayers(RhinoDoc doc)
    {
        var result = new List<Layer>();
        // A null document yields an empty list rather than an exception.
        if (doc == null)
        {
            return result;
        }

        var usedLayers = new HashSet<int>();
        // Holds only the ids of block definitions on the current recursion path, not every
        // definition seen so far.
        var definitionStack = new HashSet<Guid>();
        foreach (var obj in doc.Objects)
        {
            AddObjectLayers(doc, obj, usedLayers, definitionStack);
        }

        foreach (var layerIndex in usedLayers)
        {
            var layer = doc.Layers.FindIndex(layerIndex);
            if (layer == null || layer.IsDeleted)
            {
                continue;
            }

            var name = layer.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            result.Add(layer);
        }

        // Layers are ordered by full path, ignoring case, so the result does not depend on the
        // set's enumeration order.
        result.Sort((a, b) => string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    internal static bool IsMaterialRelevantObjectType(ObjectType objectType)
    {
        // Any shared flag bit counts, so a combined value containing the Mesh bit returns true.
        return (objectType & MaterialRelevantObjectTypes) != 0;
    }

    private static void AddObjectLayers(RhinoDoc doc, RhinoObject obj, HashSet<int> indices, HashSet<Guid> definitionStack)
    {
        if (obj == null)
        {
            return;
        }

        if (obj.IsDeleted)
        {
            return;
        }

        if (obj is InstanceObject instance)
        {
            var definition = instance.InstanceDefinition;
            if (definition == null)
            {
                return;
            }

            // Add fails when this definition is already being expanded higher up, which means it
            // nests itself; stopping here prevents endless recursion.
            if (!definitionStack.Add(definition.Id))
            {
                return;
            }

            try
            {
                // For any layer style other than None, only the instance's own layer is recorded,
                // and the definition's child objects are not visited.
                if (definition.LayerStyle != InstanceDefinitionLayerStyle.None)
                {
                    AddLayerIndex(obj.Attributes?.LayerIndex ?? -1, indices);
                    return;
                }

                var children = definition.GetObjects();
                if (children == null || children.Length == 0)
                {
                    return;
                }

                for (var i = 0; i < children.Length; i++)
                {
                    var child = children[i];
                    if (child != null)
                    {
                        AddObjectLayers(doc, child, indices, definitionStack);
                    }
                }
            }
            finally
            {
                // Removing the id in finally lets the same definition be expanded again under a
                // sibling instance, even if a child throws.
                definitionStack.Remove(definition.Id);
            }

            return;
        }

        // Other kinds of objects, such as curves or points, add no layer.
        if (!IsMaterialRelevantObjectType(obj.ObjectType))
        {
            return;
        }

        AddLayerIndex(obj.Attributes?.LayerIndex ?? -1, indices);
    }

    private static void AddLayerIndex(int index, HashSet<int> indices)
    {
        // Negative indices are skipped, including the -1 used when attributes are null.
        if (index < 0)
        {
            return;
        }

        indices.Add(index);
    }
}
