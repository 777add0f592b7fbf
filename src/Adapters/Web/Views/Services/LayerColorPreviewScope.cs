/*
 * Temporarily recolours a Rhino document for a layer-colour preview and puts it back on Dispose.
 * Apply turns undo recording off and gives each renderable layer its colour from
 * LayerColorPalette. It also switches objects that do not take their colour from the layer to use
 * the layer colour, recording original colours and attribute copies as it goes. Dispose restores
 * objects first, then layer colours, then the earlier undo-recording flag. A null result means
 * nothing was left changed; otherwise the caller owns the scope and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed class LayerColorPreviewScope : IDisposable
{
    private readonly RhinoDoc _doc;
    /// <summary>
    /// Every visited layer is recorded, even one left unchanged. Restoring skips layers whose
    /// colour already matches.
    /// </summary>
    private readonly List<(Guid layerId, Color originalColor)> _originalLayerColors;
    private readonly List<(Guid objectId, ObjectAttributes originalAttributes)> _originalObjectAttributes;
    private readonly bool _undoRecordingEnabled;
    /// <summary>
    /// Makes Dispose run its restore only once.
    /// </summary>
    private bool _restored;

    private LayerColorPreviewScope(
        RhinoDoc doc,
        List<(Guid layerId, Color originalColor)> originalLayerColors,
        List<(Guid objectId, ObjectAttributes originalAttributes)> originalObjectAttributes,
        bool undoRecordingEnabled)
    {
        _doc = doc;
        _originalLayerColors = originalLayerColors;
        _originalObjectAttributes = originalObjectAttributes;
        _undoRecordingEnabled = undoRecordingEnabled;
    }

    internal static LayerColorPreviewScope? Apply(RhinoDoc? doc)
    {
        if (doc == null)
        {
            return null;
        }

        var undoRecordingEnabled = doc.UndoRecordingEnabled;
        // Undo recording stays off until the scope is disposed, so the temporary edits stay out of
        // the undo history.
        doc.UndoRecordingEnabled = false;

        var originalLayerColors = new List<(Guid layerId, Color originalColor)>();
        var originalObjectAttributes = new List<(Guid objectId, ObjectAttributes originalAttributes)>();

        try
        {
            var layers = LayerQuery.GetRenderableLayers(doc);
            if (layers.Count == 0)
            {
                doc.UndoRecordingEnabled = undoRecordingEnabled;
                return null;
            }

            var requests = new List<LayerColorRequest>(layers.Count);
            foreach (var layer in layers)
            {
                requests.Add(new LayerColorRequest(layer.Id, layer.Color));
            }

            // Assignments are keyed by layer id, and the last one wins for a duplicate id. A layer
            // with no assignment keeps its colour.
            var assignments = LayerColorPalette.AssignColors(requests);
            var assignedById = new Dictionary<Guid, Color>(assignments.Count);
            foreach (var assignment in assignments)
            {
                assignedById[assignment.Id] = assignment.Color;
            }

            foreach (var layer in layers)
            {
                // The original colour is recorded before any change, so RestoreState can put it
                // back.
                originalLayerColors.Add((layer.Id, layer.Color));

                if (!assignedById.TryGetValue(layer.Id, out var assignedColor))
                {
                    continue;
                }

                if (layer.Color == assignedColor)
                {
                    continue;
                }

                layer.Color = assignedColor;
                doc.Layers.Modify(layer, layer.Id, true);
            }

            // Errors in the object pass are swallowed. A scope is still returned, holding every
            // change recorded so far, so Dispose can undo them.
            try
            {
                var objects = doc.Objects;
                if (objects != null)
                {
                    foreach (var rhinoObj in objects)
                    {
                        if (rhinoObj == null || rhinoObj.IsDeleted)
                        {
                            continue;
                        }

                        var attrs = rhinoObj.Attributes;
                        // Objects that already use the layer colour are neither recorded nor
                        // modified.
                        if (attrs == null || attrs.ColorSource == ObjectColorSource.ColorFromLayer)
                        {
                            continue;
                        }

                        // Two separate duplicates are used, so editing one never alters the saved
                        // original.
                        originalObjectAttributes.Add((rhinoObj.Id, attrs.Duplicate()));

                        var updated = attrs.Duplicate();
                        updated.ColorSource = ObjectColorSource.ColorFromLayer;
                        objects.ModifyAttributes(rhinoObj, updated, true);
                    }
                }
            }
            catch
            {
            }

            return new LayerColorPreviewScope(
                doc,
                originalLayerColors,
                originalObjectAttributes,
                undoRecordingEnabled);
        }
        catch
        {
            // Rolls back any partial layer or object changes and restores the undo flag before
            // rethrowing.
            RestoreState(doc, originalObjectAttributes, originalLayerColors, undoRecordingEnabled);
            throw;
        }
    }

    public void Dispose()
    {
        if (_restored)
        {
            return;
        }

        _restored = true;

        RestoreState(
            _doc,
            _originalObjectAttributes,
            _originalLayerColors,
            _undoRecordingEnabled);
    }

    /// <summary>
    /// Each step has its own try block, so one failing object or layer does not stop the rest from
    /// being restored. Ids that FindId no longer resolves are skipped.
    /// </summary>
    private static void RestoreState(
        RhinoDoc? doc,
        IEnumerable<(Guid objectId, ObjectAttributes originalAttributes)> originalObjectAttributes,
        IEnumerable<(Guid layerId, Color originalColor)> originalLayerColors,
        bool undoRecordingEnabled)
    {
        if (doc == null)
        {
            return;
        }

        try
        {
            foreach (var state in originalObjectAttributes)
            {
                try
                {
                    var rhinoObj = doc.Objects.FindId(state.objectId);
                    if (rhinoObj == null)
                    {
                        continue;
                    }

                    doc.Objects.ModifyAttributes(rhinoObj, state.originalAttributes, true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        try
        {
            foreach (var state in originalLayerColors)
            {
                try
                {
                    var layer = doc.Layers.FindId(state.layerId);
                    if (layer == null)
                    {
                        continue;
                    }

                    if (layer.Color == state.originalColor)
                    {
                        continue;
                    }

                    layer.Color = state.originalColor;
                    doc.Layers.Modify(layer, layer.Id, true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        try
        {
            // Set last so the restoring edits are also kept out of the undo history.
            doc.UndoRecordingEnabled = undoRecordingEnabled;
        }
        catch
        {
        }
    }
}
