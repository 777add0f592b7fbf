// Stand-in for RhinoCommon (Rhino is not rebuilt here): a point in 3-D space with plain arithmetic.
namespace Rhino.Geometry;

public struct Point3d
{
    // The value Rhino uses for "not set" doubles.
    internal const double UnsetValue = -1.23432101234321e+308;

    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }

    public static Point3d Origin => new(0, 0, 0);

    internal static Point3d Unset => new(UnsetValue, UnsetValue, UnsetValue);

    public bool IsValid => IsValidDouble(X) && IsValidDouble(Y) && IsValidDouble(Z);

    public double DistanceToSquared(Point3d other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        var dz = Z - other.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    public void Transform(Transform xform)
    {
        var x = xform[0, 0] * X + xform[0, 1] * Y + xform[0, 2] * Z + xform[0, 3];
        var y = xform[1, 0] * X + xform[1, 1] * Y + xform[1, 2] * Z + xform[1, 3];
        var z = xform[2, 0] * X + xform[2, 1] * Y + xform[2, 2] * Z + xform[2, 3];
        var w = xform[3, 0] * X + xform[3, 1] * Y + xform[3, 2] * Z + xform[3, 3];
        if (w != 0 && w != 1)
        {
            x /= w;
            y /= w;
            z /= w;
        }

        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d operator +(Point3d point, Vector3d vector)
        => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);

    public static Vector3d operator -(Point3d point1, Point3d point2)
        => new(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);

    internal static bool IsValidDouble(double value)
        => value != UnsetValue && double.IsFinite(value);
}
