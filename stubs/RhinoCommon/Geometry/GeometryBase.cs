// Stand-in for RhinoCommon (Rhino is not rebuilt here): the base of all geometry held by objects.
namespace Rhino.Geometry;

public abstract class GeometryBase
{
    public abstract BoundingBox GetBoundingBox(bool accurate);

    // Applies the transformation to the geometry itself; false when it cannot be applied.
    public abstract bool Transform(Transform xform);

    // A deep copy.
    public abstract GeometryBase Duplicate();
}
