/*
 * Temporarily hides visible document objects of chosen types and shows them again on Dispose, so a
 * capture is drawn without them. The static factories OR the requested types into one filter and
 * hide each matching object that is not already hidden. Only ids whose hide call succeeded are
 * recorded, and Dispose shows exactly those, so objects the user had hidden stay hidden. Errors
 * during enumeration, hiding or showing are swallowed, so the scope restores whatever was hidden
 * before a failure.
 */
using Rhino;
using Rhino.DocObjects;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

internal sealed class CaptureObjectVisibilityScope : IDisposable
{
    private static readonly ObjectType[] ShadedRenderedArtifactTypes =
    {
        ObjectType.Hatch,
        ObjectType.ClipPlane,
        ObjectType.Annotation
    };

    private readonly RhinoDoc _doc;
    /// <summary>
    /// Ids this scope hid itself; the only objects Dispose will show again.
    /// </summary>
    private readonly List<Guid> _hiddenIds;

    private CaptureObjectVisibilityScope(RhinoDoc doc, List<Guid> hiddenIds)
    {
        _doc = doc;
        _hiddenIds = hiddenIds;
    }

    internal static CaptureObjectVisibilityScope HideObjectType(RhinoDoc doc, ObjectType objectType, bool includeIdefObjects = false)
    {
        return HideObjectTypes(doc, includeIdefObjects, objectType);
    }

    internal static CaptureObjectVisibilityScope HideShadedRenderedArtifacts(RhinoDoc doc)
    {
        // Covers hatches, clipping planes and annotations, including objects inside block
        // definitions.
        return HideObjectTypes(doc, includeIdefObjects: true, ShadedRenderedArtifactTypes);
    }

    internal static CaptureObjectVisibilityScope HideDepthClipPlanes(RhinoDoc doc)
    {
        return HideObjectType(doc, Rhino.DocObjects.ObjectType.ClipPlane);
    }

    internal static CaptureObjectVisibilityScope HideObjectTypes(RhinoDoc doc, bool includeIdefObjects, params ObjectType[] objectTypes)
    {
        // With no types, the scope hides nothing and its Dispose does nothing.
        if (objectTypes == null || objectTypes.Length == 0)
            return new CaptureObjectVisibilityScope(doc, new List<Guid>());

        // Combines the flags, for example Hatch, ClipPlane and Annotation into one filter, so a
        // single enumeration finds all of them.
        var objectTypeFilter = ObjectType.None;
        for (int i = 0; i < objectTypes.Length; i++)
            objectTypeFilter |= objectTypes[i];

        var hiddenIds = new List<Guid>();
        try
        {
            var settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = objectTypeFilter,
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = false,
                IdefObjects = includeIdefObjects
            };

            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                // Already hidden objects are skipped, so Dispose never reveals something the user
                // hid.
                if (obj?.IsHidden == false && TryHide(doc, obj))
                    hiddenIds.Add(obj.Id);
            }
        }
        catch
        {
        }

        return new CaptureObjectVisibilityScope(doc, hiddenIds);
    }

    public void Dispose()
    {
        foreach (var id in _hiddenIds)
        {
            try
            {
                _doc.Objects.Show(id, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns false on an exception as well as on a refused hide, so that object is left out of
    /// the restore list.
    /// </summary>
    private static bool TryHide(RhinoDoc doc, RhinoObject obj)
    {
        try
        {
            return doc.Objects.Hide(obj, true);
        }
        catch
        {
            return false;
        }
    }
}
