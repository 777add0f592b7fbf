// Stand-in for RhinoCommon (Rhino is not rebuilt here): a range of numbers; nothing reads its ends.
namespace Rhino.Geometry;

public struct Interval
{
    public Interval(double t0, double t1)
    {
    }
}
