// Stand-in for RhinoCommon (Rhino is not rebuilt here): render materials and texture mappings, kept as plain values.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render;

public class RenderMaterial
{
    private RenderMaterial(Material material)
    {
        SimulatedMaterial = material;
        Name = material.Name;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; }

    /// <summary>The plain material this render material was made from.</summary>
    internal Material SimulatedMaterial { get; }

    public static RenderMaterial? CreateBasicMaterial(Material material, RhinoDoc doc) =>
        material is null ? null : new RenderMaterial(material);
}

public class TextureMapping
{
    private TextureMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
    {
        Plane = plane;
        Dx = dx;
        Dy = dy;
        Dz = dz;
        Capped = capped;
    }

    internal Plane Plane { get; }
    internal Interval Dx { get; }
    internal Interval Dy { get; }
    internal Interval Dz { get; }
    internal bool Capped { get; }

    public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
        new(plane, dx, dy, dz, capped);
}
