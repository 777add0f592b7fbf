// Stand-in for RhinoCommon (Rhino is not rebuilt here): an axis-aligned box given by its two extreme corners.
namespace Rhino.Geometry;

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);

    public Point3d Min { get; }

    public Point3d Max { get; }

    public readonly Point3d Center => new((Min.X + Max.X) * 0.5, (Min.Y + Max.Y) * 0.5, (Min.Z + Max.Z) * 0.5);

    public readonly Vector3d Diagonal => Max - Min;

    public readonly bool IsValid
        => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public static BoundingBox Union(BoundingBox a, BoundingBox b)
        => !a.IsValid ? b : !b.IsValid ? a : FromPoints(new[] { a.Min, a.Max, b.Min, b.Max });

    // Replaces the box with the box around its eight transformed corners.
    public bool Transform(Transform xform)
    {
        if (!IsValid)
            return false;

        var corners = new List<Point3d>(8);
        for (var i = 0; i < 8; i++)
        {
            var corner = new Point3d(
                (i & 1) == 0 ? Min.X : Max.X,
                (i & 2) == 0 ? Min.Y : Max.Y,
                (i & 4) == 0 ? Min.Z : Max.Z);
            corner.Transform(xform);
            corners.Add(corner);
        }

        this = FromPoints(corners);
        return IsValid;
    }

    // The box around the valid points, or Unset when there are none.
    internal static BoundingBox FromPoints(IEnumerable<Point3d> points)
    {
        var box = Unset;
        var any = false;
        foreach (var p in points)
        {
            if (!p.IsValid)
                continue;
            box = any
                ? new BoundingBox(
                    new Point3d(Math.Min(box.Min.X, p.X), Math.Min(box.Min.Y, p.Y), Math.Min(box.Min.Z, p.Z)),
                    new Point3d(Math.Max(box.Max.X, p.X), Math.Max(box.Max.Y, p.Y), Math.Max(box.Max.Z, p.Z)))
                : new BoundingBox(p, p);
            any = true;
        }

        return box;
    }
}
