// Stand-in for RhinoCommon (Rhino is not rebuilt here): the vertex locations of a mesh.
namespace Rhino.Geometry.Collections;

public class MeshVertexList
{
    private readonly Mesh _mesh;

    internal MeshVertexList(Mesh mesh) => _mesh = mesh;

    internal List<Point3d> Items { get; } = new();

    public int Count => Items.Count;

    public int Add(float x, float y, float z)
    {
        Items.Add(new Point3d(x, y, z));
        return Items.Count - 1;
    }

    // Merges vertices with the same location (and, unless ignored, the same normal and texture coordinate).
    // True when vertices were merged.
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
        var useNormals = !ignoreNormals && _mesh.Normals.Items.Count == Items.Count;
        var useTextureCoordinates = !ignoreAdditional && _mesh.TextureCoordinates.Items.Count == Items.Count;
        var map = new int[Items.Count];
        var firstByKey = new Dictionary<(Point3d, Vector3d, (float, float)), int>();
        var count = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var key = (
                Items[i],
                useNormals ? _mesh.Normals.Items[i] : default,
                useTextureCoordinates ? _mesh.TextureCoordinates.Items[i] : default);
            if (!firstByKey.TryGetValue(key, out var index))
                firstByKey[key] = index = count++;
            map[i] = index;
        }

        if (count == Items.Count)
            return false;
        _mesh.Reindex(map, count);
        return true;
    }

    // Removes the vertices no face uses; returns how many were removed.
    public int CullUnused()
    {
        var used = new bool[Items.Count];
        foreach (var face in _mesh.Faces.Items)
        {
            foreach (var index in MeshFaceList.Corners(face))
            {
                if ((uint)index < (uint)used.Length)
                    used[index] = true;
            }
        }

        var map = new int[Items.Count];
        var count = 0;
        for (var i = 0; i < map.Length; i++)
            map[i] = used[i] ? count++ : -1;

        var removed = Items.Count - count;
        if (removed > 0)
            _mesh.Reindex(map, count);
        return removed;
    }
}
