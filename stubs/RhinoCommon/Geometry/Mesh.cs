// Stand-in for RhinoCommon (Rhino is not rebuilt here): a polygon mesh of triangles and quads with optional
// vertex normals and texture coordinates, held in memory.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public class Mesh : GeometryBase
{
    public Mesh()
    {
        Vertices = new MeshVertexList(this);
        Faces = new MeshFaceList(this);
        Normals = new MeshVertexNormalList(this);
        TextureCoordinates = new MeshTextureCoordinateList();
    }

    public MeshVertexList Vertices { get; }

    public MeshFaceList Faces { get; }

    public MeshVertexNormalList Normals { get; }

    public MeshTextureCoordinateList TextureCoordinates { get; }

    public bool IsValid => IsValidWithLog(out _);

    // Valid means: at least one face, every face uses distinct vertex indices in range, every vertex is a
    // valid point, and normals and texture coordinates are either absent or one per vertex.
    public bool IsValidWithLog(out string log)
    {
        var problems = new List<string>();
        var vertexCount = Vertices.Items.Count;
        if (Faces.Items.Count == 0)
            problems.Add("Mesh has no faces.");
        for (var i = 0; i < vertexCount; i++)
        {
            if (!Vertices.Items[i].IsValid)
            {
                problems.Add($"Vertex {i} is not a valid point.");
                break;
            }
        }

        for (var i = 0; i < Faces.Items.Count; i++)
        {
            if (!MeshFaceList.IsValidFace(Faces.Items[i], vertexCount))
            {
                problems.Add($"Face {i} has invalid vertex indices.");
                break;
            }
        }

        if (Normals.Items.Count != 0 && Normals.Items.Count != vertexCount)
            problems.Add($"Mesh has {Normals.Items.Count} normals for {vertexCount} vertices.");
        if (TextureCoordinates.Items.Count != 0 && TextureCoordinates.Items.Count != vertexCount)
            problems.Add($"Mesh has {TextureCoordinates.Items.Count} texture coordinates for {vertexCount} vertices.");

        log = string.Join(Environment.NewLine, problems);
        return problems.Count == 0;
    }

    // Drops faces with bad indices, then vertices no face uses.
    public bool Compact()
    {
        var vertexCount = Vertices.Items.Count;
        Faces.Items.RemoveAll(face => !MeshFaceList.IsValidFace(face, vertexCount));
        Vertices.CullUnused();
        return true;
    }

    // Merges vertices at the same location whose surrounding faces turn by no more than the angle, then
    // recomputes the vertex normals.
    public void Weld(double angleToleranceRadians)
    {
        var faceNormalsAtVertex = MeshVertexNormalList.SumFaceNormals(this);

        var map = new int[Vertices.Items.Count];
        var kept = new List<int>();
        var byLocation = new Dictionary<Point3d, List<int>>();
        for (var i = 0; i < map.Length; i++)
        {
            var location = Vertices.Items[i];
            if (!byLocation.TryGetValue(location, out var candidates))
                byLocation[location] = candidates = new List<int>();

            map[i] = -1;
            var direction = faceNormalsAtVertex[i].Unitized();
            foreach (var newIndex in candidates)
            {
                var other = faceNormalsAtVertex[kept[newIndex]].Unitized();
                if (AngleBetween(direction, other) <= angleToleranceRadians)
                {
                    map[i] = newIndex;
                    break;
                }
            }

            if (map[i] < 0)
            {
                map[i] = kept.Count;
                candidates.Add(kept.Count);
                kept.Add(i);
            }
        }

        Reindex(map, kept.Count);
        Normals.ComputeNormals();
    }

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(Vertices.Items);

    // Moves the vertices; normals follow the inverse transpose of the linear part and are unitized again.
    public override bool Transform(Transform xform)
    {
        PointHeld.Transform(Vertices.Items, xform);

        double a = xform[0, 0], b = xform[0, 1], c = xform[0, 2];
        double d = xform[1, 0], e = xform[1, 1], f = xform[1, 2];
        double g = xform[2, 0], h = xform[2, 1], k = xform[2, 2];
        var det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
        if (det == 0 || !double.IsFinite(det))
        {
            if (Normals.Items.Count > 0)
                Normals.ComputeNormals();
            return true;
        }

        // The cofactor matrix equals det · (inverse transpose), so only the sign of det is needed.
        var sign = Math.Sign(det);
        for (var i = 0; i < Normals.Items.Count; i++)
        {
            var n = Normals.Items[i];
            var x = (e * k - f * h) * n.X + (f * g - d * k) * n.Y + (d * h - e * g) * n.Z;
            var y = (c * h - b * k) * n.X + (a * k - c * g) * n.Y + (b * g - a * h) * n.Z;
            var z = (b * f - c * e) * n.X + (c * d - a * f) * n.Y + (a * e - b * d) * n.Z;
            Normals.Items[i] = new Vector3d(sign * x, sign * y, sign * z).Unitized();
        }

        return true;
    }

    public override GeometryBase Duplicate()
    {
        var copy = new Mesh();
        copy.Vertices.Items.AddRange(Vertices.Items);
        copy.Faces.Items.AddRange(Faces.Items);
        copy.Normals.Items.AddRange(Normals.Items);
        copy.TextureCoordinates.Items.AddRange(TextureCoordinates.Items);
        return copy;
    }

    // Renumbers vertices: old vertex i becomes map[i] (-1 removes it; several may share one new index, the
    // first keeps its normal and texture coordinate). Faces that lose a vertex are dropped. Normals and
    // texture coordinates are renumbered only when there is one per vertex.
    internal void Reindex(int[] map, int newCount)
    {
        var oldCount = Vertices.Items.Count;
        var vertices = new Point3d[newCount];
        var normals = Normals.Items.Count == oldCount ? new Vector3d[newCount] : null;
        var textureCoordinates = TextureCoordinates.Items.Count == oldCount ? new (float S, float T)[newCount] : null;
        var filled = new bool[newCount];
        for (var i = 0; i < oldCount; i++)
        {
            var j = map[i];
            if (j < 0 || filled[j])
                continue;
            filled[j] = true;
            vertices[j] = Vertices.Items[i];
            if (normals != null)
                normals[j] = Normals.Items[i];
            if (textureCoordinates != null)
                textureCoordinates[j] = TextureCoordinates.Items[i];
        }

        Vertices.Items.Clear();
        Vertices.Items.AddRange(vertices);
        if (normals != null)
        {
            Normals.Items.Clear();
            Normals.Items.AddRange(normals);
        }

        if (textureCoordinates != null)
        {
            TextureCoordinates.Items.Clear();
            TextureCoordinates.Items.AddRange(textureCoordinates);
        }

        var faces = new List<(int A, int B, int C, int D)>(Faces.Items.Count);
        foreach (var face in Faces.Items)
        {
            int Map(int index) => (uint)index < (uint)oldCount ? map[index] : -1;
            var mapped = (Map(face.A), Map(face.B), Map(face.C), Map(face.D));
            if (mapped.Item1 >= 0 && mapped.Item2 >= 0 && mapped.Item3 >= 0 && mapped.Item4 >= 0)
                faces.Add(mapped);
        }

        Faces.Items.Clear();
        Faces.Items.AddRange(faces);
    }

    private static double AngleBetween(Vector3d a, Vector3d b)
    {
        if (a.Length == 0 || b.Length == 0)
            return 0;
        var dot = Math.Clamp(a.X * b.X + a.Y * b.Y + a.Z * b.Z, -1.0, 1.0);
        return Math.Acos(dot);
    }
}
