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

/// <summary>A texture mapping; the stand-in draws nothing, so it keeps none of the mapping's shape.</summary>
public class TextureMapping
{
    public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) => new();
}
