// Stand-in for RhinoCommon (Rhino is not rebuilt here): block definitions and block references as read from a file.
namespace Rhino.Geometry;

public class InstanceReferenceGeometry : GeometryBase
{
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
    {
        ParentIdefId = instanceDefinitionId;
        Xform = transform;
    }

    public Guid ParentIdefId { get; }

    public Transform Xform { get; private set; }

    // The definition's geometry is not at hand here, so a reference has no bounds of its own.
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Unset;

    public override bool Transform(Transform xform)
    {
        Xform = xform * Xform;
        return true;
    }

    public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
}

public class InstanceDefinitionGeometry : Rhino.DocObjects.ModelComponent
{
    private readonly Guid[] _objectIds;

    public InstanceDefinitionGeometry(Guid id, string name, IEnumerable<Guid> objectIds)
    {
        Id = id;
        Name = name;
        _objectIds = objectIds.ToArray();
    }

    // The ids of the file objects that make up the definition.
    public Guid[] GetObjectIds() => (Guid[])_objectIds.Clone();
}
