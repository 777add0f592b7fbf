// Stand-in for RhinoCommon (Rhino is not rebuilt here): a range of numbers from T0 to T1.
namespace Rhino.Geometry;

public struct Interval
{
    public Interval(double t0, double t1)
    {
        T0 = t0;
        T1 = t1;
    }

    internal double T0 { get; }

    internal double T1 { get; }
}
