// Stand-in for RhinoCommon (Rhino is not rebuilt here): a plane; only the world XY plane is made, and nothing reads its axes.
namespace Rhino.Geometry;

public struct Plane
{
    public static Plane WorldXY => default;
}
