// Stand-in for RhinoCommon (Rhino is not rebuilt here): a 4x4 transformation matrix acting on column vectors.
using System.Runtime.CompilerServices;

namespace Rhino.Geometry;

public struct Transform
{
    // Row-major cells; the default value is the zero matrix, as in Rhino.
    private Cells _cells;

    public double this[int row, int column]
    {
        readonly get => _cells[Index(row, column)];
        set => _cells[Index(row, column)] = value;
    }

    public static Transform Identity
    {
        get
        {
            var xform = new Transform();
            for (var i = 0; i < 4; i++)
                xform[i, i] = 1;
            return xform;
        }
    }

    public static Transform Translation(Vector3d motion)
    {
        var xform = Identity;
        xform[0, 3] = motion.X;
        xform[1, 3] = motion.Y;
        xform[2, 3] = motion.Z;
        return xform;
    }

    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        var xform = Identity;
        xform[0, 0] = scaleFactor;
        xform[1, 1] = scaleFactor;
        xform[2, 2] = scaleFactor;
        xform[0, 3] = anchor.X * (1 - scaleFactor);
        xform[1, 3] = anchor.Y * (1 - scaleFactor);
        xform[2, 3] = anchor.Z * (1 - scaleFactor);
        return xform;
    }

    // Right-handed rotation by angleRadians about the axis through rotationCenter.
    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
    {
        var axis = rotationAxis.Unitized();
        var cos = Math.Cos(angleRadians);
        var sin = Math.Sin(angleRadians);
        var t = 1 - cos;
        double x = axis.X, y = axis.Y, z = axis.Z;

        var xform = Identity;
        xform[0, 0] = cos + t * x * x;
        xform[0, 1] = t * x * y - sin * z;
        xform[0, 2] = t * x * z + sin * y;
        xform[1, 0] = t * x * y + sin * z;
        xform[1, 1] = cos + t * y * y;
        xform[1, 2] = t * y * z - sin * x;
        xform[2, 0] = t * x * z - sin * y;
        xform[2, 1] = t * y * z + sin * x;
        xform[2, 2] = cos + t * z * z;

        // The centre stays fixed: c - R·c.
        for (var row = 0; row < 3; row++)
        {
            var rc = xform[row, 0] * rotationCenter.X + xform[row, 1] * rotationCenter.Y + xform[row, 2] * rotationCenter.Z;
            xform[row, 3] = (row == 0 ? rotationCenter.X : row == 1 ? rotationCenter.Y : rotationCenter.Z) - rc;
        }

        return xform;
    }

    // a * b applies b first, then a.
    public static Transform operator *(Transform a, Transform b)
    {
        var product = new Transform();
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                var sum = 0.0;
                for (var k = 0; k < 4; k++)
                    sum += a[row, k] * b[k, column];
                product[row, column] = sum;
            }
        }

        return product;
    }

    public readonly bool Equals(Transform other)
    {
        for (var i = 0; i < 16; i++)
        {
            if (_cells[i] != other._cells[i])
                return false;
        }

        return true;
    }

    private static int Index(int row, int column)
    {
        if ((uint)row > 3 || (uint)column > 3)
            throw new IndexOutOfRangeException();
        return row * 4 + column;
    }

    [InlineArray(16)]
    private struct Cells
    {
        private double _element;
    }
}
