// Stand-in for RhinoCommon (Rhino is not rebuilt here): a direction in 3-D space.
namespace Rhino.Geometry;

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public static Vector3d ZAxis => new(0, 0, 1);

    internal readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    internal static Vector3d Cross(Vector3d a, Vector3d b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    // Unit vector in the same direction, or the zero vector when there is no direction.
    internal readonly Vector3d Unitized()
    {
        var length = Length;
        return length > 0 && double.IsFinite(length) ? new Vector3d(X / length, Y / length, Z / length) : default;
    }
}
