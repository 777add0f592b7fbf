// Stand-in for RhinoCommon (Rhino is not rebuilt here): curves, surfaces, extrusions and breps held as the
// points that span them (control points, vertices or box corners), enough for bounds, transforms and copies.
namespace Rhino.Geometry;

public class Curve : GeometryBase
{
    private readonly List<Point3d> _points;

    public Curve(IEnumerable<Point3d> points) => _points = points.ToList();

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(_points);

    public override bool Transform(Transform xform) => PointHeld.Transform(_points, xform);

    public override GeometryBase Duplicate() => new Curve(_points);
}

public class Surface : GeometryBase
{
    private readonly List<Point3d> _points;

    public Surface(IEnumerable<Point3d> points) => _points = points.ToList();

    internal IReadOnlyList<Point3d> Points => _points;

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(_points);

    public override bool Transform(Transform xform) => PointHeld.Transform(_points, xform);

    public override GeometryBase Duplicate() => new Surface(_points);
}

public class Extrusion : Surface
{
    public Extrusion(IEnumerable<Point3d> points)
        : base(points)
    {
    }

    public Brep ToBrep() => new(Points);

    // Kinks do not matter for a brep held as points, so both forms give the same brep.
    public Brep ToBrep(bool splitKinkyFaces) => ToBrep();

    public override GeometryBase Duplicate() => new Extrusion(Points);
}

public class Brep : GeometryBase
{
    private readonly List<Point3d> _points;

    public Brep(IEnumerable<Point3d> points) => _points = points.ToList();

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(_points);

    public override bool Transform(Transform xform) => PointHeld.Transform(_points, xform);

    public override GeometryBase Duplicate() => new Brep(_points);
}

internal static class PointHeld
{
    internal static bool Transform(List<Point3d> points, Transform xform)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            p.Transform(xform);
            points[i] = p;
        }

        return true;
    }
}
