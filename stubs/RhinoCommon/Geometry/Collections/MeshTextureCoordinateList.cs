// Stand-in for RhinoCommon (Rhino is not rebuilt here): the texture coordinates of a mesh, one per vertex.
namespace Rhino.Geometry.Collections;

public class MeshTextureCoordinateList
{
    internal MeshTextureCoordinateList()
    {
    }

    internal List<(float S, float T)> Items { get; } = new();

    public int Add(float s, float t)
    {
        Items.Add((s, t));
        return Items.Count - 1;
    }
}
