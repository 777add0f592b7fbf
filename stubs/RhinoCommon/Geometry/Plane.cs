// Stand-in for RhinoCommon (Rhino is not rebuilt here): a plane given by an origin and three axes.
namespace Rhino.Geometry;

public struct Plane
{
    private Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
    {
        Origin = origin;
        XAxis = xAxis;
        YAxis = yAxis;
        ZAxis = zAxis;
    }

    public static Plane WorldXY => new(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), Vector3d.ZAxis);

    internal Point3d Origin { get; }

    internal Vector3d XAxis { get; }

    internal Vector3d YAxis { get; }

    internal Vector3d ZAxis { get; }
}
