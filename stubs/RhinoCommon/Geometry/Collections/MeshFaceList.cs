// Stand-in for RhinoCommon (Rhino is not rebuilt here): the faces of a mesh as vertex indices; a triangle
// repeats its third index as the fourth.
namespace Rhino.Geometry.Collections;

public class MeshFaceList
{
    private readonly Mesh _mesh;

    internal MeshFaceList(Mesh mesh) => _mesh = mesh;

    internal List<(int A, int B, int C, int D)> Items { get; } = new();

    public int Count => Items.Count;

    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
    {
        Items.Add((vertex1, vertex2, vertex3, vertex4));
        return Items.Count - 1;
    }

    // Removes faces with indices out of range, repeated corners or no area; a quad with one repeated
    // corner becomes a triangle. Returns how many faces were removed.
    public int CullDegenerateFaces()
    {
        var vertices = _mesh.Vertices.Items;
        var removed = 0;
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            var corners = Corners(Items[i]).Distinct().ToArray();
            var inRange = corners.All(index => (uint)index < (uint)vertices.Count);
            if (inRange && corners.Length == 3)
                Items[i] = (corners[0], corners[1], corners[2], corners[2]);
            if (!inRange || corners.Length < 3 || FaceNormal(Items[i], vertices).Length == 0)
            {
                Items.RemoveAt(i);
                removed++;
            }
        }

        return removed;
    }

    internal static bool IsQuad((int A, int B, int C, int D) face) => face.C != face.D;

    internal static IEnumerable<int> Corners((int A, int B, int C, int D) face)
        => IsQuad(face) ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };

    internal static bool IsValidFace((int A, int B, int C, int D) face, int vertexCount)
    {
        var corners = Corners(face).ToArray();
        return corners.All(index => (uint)index < (uint)vertexCount) && corners.Distinct().Count() == corners.Length;
    }

    // Area-weighted normal (twice the area long); zero for faces with indices out of range.
    internal static Vector3d FaceNormal((int A, int B, int C, int D) face, IReadOnlyList<Point3d> vertices)
    {
        if (Corners(face).Any(index => (uint)index >= (uint)vertices.Count))
            return default;
        return IsQuad(face)
            ? Vector3d.Cross(vertices[face.C] - vertices[face.A], vertices[face.D] - vertices[face.B])
            : Vector3d.Cross(vertices[face.B] - vertices[face.A], vertices[face.C] - vertices[face.A]);
    }
}
