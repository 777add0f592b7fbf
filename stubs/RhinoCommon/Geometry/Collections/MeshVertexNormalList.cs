// Stand-in for RhinoCommon (Rhino is not rebuilt here): the vertex normals of a mesh.
namespace Rhino.Geometry.Collections;

public class MeshVertexNormalList
{
    private readonly Mesh _mesh;

    internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

    internal List<Vector3d> Items { get; } = new();

    public int Count => Items.Count;

    public Vector3d this[int index] => Items[index];

    public int Add(float x, float y, float z)
    {
        Items.Add(new Vector3d(x, y, z));
        return Items.Count - 1;
    }

    // One unit normal per vertex from the area-weighted normals of the faces around it; a vertex no face
    // uses gets the zero vector.
    public bool ComputeNormals()
    {
        Items.Clear();
        Items.AddRange(SumFaceNormals(_mesh).Select(sum => sum.Unitized()));
        return _mesh.Faces.Items.Count > 0;
    }

    // At each vertex, the sum of the (area-weighted) normals of the faces around it.
    internal static Vector3d[] SumFaceNormals(Mesh mesh)
    {
        var vertices = mesh.Vertices.Items;
        var sums = new Vector3d[vertices.Count];
        foreach (var face in mesh.Faces.Items)
        {
            var normal = MeshFaceList.FaceNormal(face, vertices);
            foreach (var index in MeshFaceList.Corners(face))
            {
                if ((uint)index < (uint)sums.Length)
                    sums[index] = new Vector3d(sums[index].X + normal.X, sums[index].Y + normal.Y, sums[index].Z + normal.Z);
            }
        }

        return sums;
    }
}
