// Stand-in for RhinoCommon (Rhino is not rebuilt here): reads .3dm files through Rhino3dm and turns them into the stand-in's types.
extern alias R3dm;

using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using R = R3dm::Rhino;

namespace Rhino;

internal static class ThreeDmReader
{
    /// <summary>The file's block definitions and objects in the stand-in's types; null when unreadable.</summary>
    internal static File3dm? ReadFile(string path)
    {
        using var file = R.FileIO.File3dm.Read(path);
        if (file is null)
            return null;
        var definitions = file.AllInstanceDefinitions
            .Select(d => new InstanceDefinitionGeometry(d.Id, d.Name, d.GetObjectIds()))
            .ToList();
        var objects = new List<File3dmObject>();
        foreach (var item in file.Objects)
        {
            var geometry = ConvertGeometry(item.Geometry);
            if (geometry is not null)
                objects.Add(new File3dmObject(geometry, ConvertAttributes(item.Attributes)));
        }
        return new File3dm(definitions, objects);
    }

    /// <summary>Reads units, layers, materials, strings, block definitions, objects and views of a .3dm into the document.</summary>
    internal static void ReadInto(RhinoDoc doc, string path)
    {
        using var file = R.FileIO.File3dm.Read(path)
            ?? throw new IOException($"Rhino3dm could not read '{path}'.");

        doc.ModelUnitSystem = (UnitSystem)(int)file.Settings.ModelUnitSystem;

        foreach (var source in file.AllMaterials)
        {
            var material = new Material
            {
                Id = source.Id,
                Name = source.Name,
                DiffuseColor = source.DiffuseColor,
                Transparency = source.Transparency,
            };
            var bitmap = source.GetBitmapTexture();
            if (bitmap is not null && !string.IsNullOrEmpty(bitmap.FileName))
                material.SetBitmapTexture(bitmap.FileName);
            doc.Materials.Add(material);
        }

        // Layers keep their index order, so object layer indices stay valid; parents come first in a file.
        foreach (var source in file.AllLayers.OrderBy(l => l.Index))
        {
            var layer = new Layer
            {
                Id = source.Id,
                Name = source.Name,
                Color = source.Color,
                ParentLayerId = source.ParentLayerId,
                RenderMaterialIndex = source.RenderMaterialIndex,
            };
            doc.Layers.Add(layer);
        }

        for (var i = 0; i < file.Strings.Count; i++)
            doc.Strings.SetString(file.Strings.GetKey(i), file.Strings.GetValue(i));

        var objectsById = new Dictionary<Guid, R.FileIO.File3dmObject>();
        foreach (var item in file.Objects)
            objectsById[item.Attributes.ObjectId] = item;

        // Definitions go in before the objects that reference them; nested references only need the id.
        var memberIds = new HashSet<Guid>();
        foreach (var source in file.AllInstanceDefinitions)
        {
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            foreach (var id in source.GetObjectIds())
            {
                memberIds.Add(id);
                if (!objectsById.TryGetValue(id, out var member))
                    continue;
                var converted = ConvertGeometry(member.Geometry);
                if (converted is null)
                    continue;
                geometry.Add(converted);
                attributes.Add(ConvertAttributes(member.Attributes));
            }
            if (geometry.Count > 0)
                doc.InstanceDefinitions.Add(source.Id, source.Name, Point3d.Origin, geometry, attributes);
        }

        foreach (var item in file.Objects)
        {
            if (memberIds.Contains(item.Attributes.ObjectId))
                continue;
            var geometry = ConvertGeometry(item.Geometry);
            if (geometry is not null)
                doc.Objects.Add(geometry, ConvertAttributes(item.Attributes));
        }

        foreach (var view in file.Views)
        {
            var target = doc.Views.FindModelView(view.Name);
            if (target is not null && view.Viewport is not null)
                target.MainViewport.SetViewProjection(new ViewportInfo(ConvertCamera(view.Viewport, target.MainViewport.Size)), false);
        }

        foreach (var view in file.NamedViews)
        {
            if (view.Viewport is not null)
                doc.NamedViews.Add(new ViewInfo(view.Name, new ViewportInfo(ConvertCamera(view.Viewport, null))));
        }
    }

    private static ObjectAttributes ConvertAttributes(R.DocObjects.ObjectAttributes source)
    {
        var attributes = new ObjectAttributes
        {
            ObjectId = source.ObjectId,
            LayerIndex = source.LayerIndex,
            ColorSource = (ObjectColorSource)(int)source.ColorSource,
            MaterialSource = (ObjectMaterialSource)(int)source.MaterialSource,
            MaterialIndex = source.MaterialIndex,
            Visible = source.Visible,
        };
        var userStrings = source.GetUserStrings();
        foreach (var key in userStrings.AllKeys)
        {
            if (key is not null)
                attributes.SetUserString(key, userStrings[key] ?? string.Empty);
        }
        return attributes;
    }

    /// <summary>Meshes and block references in full; curves, surfaces and breps as the points that span them; other kinds are skipped.</summary>
    private static GeometryBase? ConvertGeometry(R.Geometry.GeometryBase? source)
    {
        switch (source)
        {
            case R.Geometry.Mesh mesh:
                return ConvertMesh(mesh);
            case R.Geometry.InstanceReferenceGeometry reference:
                return new InstanceReferenceGeometry(reference.ParentIdefId, ConvertTransform(reference.Xform));
            case R.Geometry.Extrusion extrusion:
                return new Extrusion(Corners(extrusion));
            case R.Geometry.Brep brep:
                return new Brep(brep.Vertices.Select(v => ConvertPoint(v.Location)));
            case R.Geometry.Surface surface:
                var nurbsSurface = surface.ToNurbsSurface();
                return nurbsSurface is null ? new Surface(Corners(surface)) : new Surface(nurbsSurface.Points.Select(p => ConvertPoint(p.Location)));
            case R.Geometry.Curve curve:
                var nurbsCurve = curve.ToNurbsCurve();
                return nurbsCurve is null ? new Curve(Corners(curve)) : new Curve(nurbsCurve.Points.Select(p => ConvertPoint(p.Location)));
            default:
                return null;
        }
    }

    private static Mesh ConvertMesh(R.Geometry.Mesh source)
    {
        var mesh = new Mesh();
        for (var i = 0; i < source.Vertices.Count; i++)
        {
            var v = source.Vertices[i];
            mesh.Vertices.Add(v.X, v.Y, v.Z);
        }
        for (var i = 0; i < source.Faces.Count; i++)
        {
            var f = source.Faces[i];
            mesh.Faces.AddFace(f.A, f.B, f.C, f.D);
        }
        for (var i = 0; i < source.Normals.Count; i++)
        {
            var n = source.Normals[i];
            mesh.Normals.Add(n.X, n.Y, n.Z);
        }
        for (var i = 0; i < source.TextureCoordinates.Count; i++)
        {
            var t = source.TextureCoordinates[i];
            mesh.TextureCoordinates.Add(t.X, t.Y);
        }
        return mesh;
    }

    private static IEnumerable<Point3d> Corners(R.Geometry.GeometryBase source) =>
        source.GetBoundingBox(true).GetCorners().Select(ConvertPoint);

    private static Point3d ConvertPoint(R.Geometry.Point3d p) => new(p.X, p.Y, p.Z);

    private static Vector3d ConvertVector(R.Geometry.Vector3d v) => new(v.X, v.Y, v.Z);

    private static Transform ConvertTransform(R.Geometry.Transform source)
    {
        var xform = new Transform();
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
                xform[row, column] = source[row, column];
        }
        return xform;
    }

    /// <summary>The file's camera (unit direction, up from its orthonormal frame) and frustum; the screen port is the file's own unless a window size is given.</summary>
    private static ViewportCamera ConvertCamera(R.DocObjects.ViewportInfo source, Size? windowSize)
    {
        var port = source.ScreenPort;
        var screenPort = windowSize is { } size
            ? new Rectangle(0, 0, size.Width, size.Height)
            : new Rectangle(port.X, port.Y, port.Width, port.Height);
        return new ViewportCamera(
            ConvertPoint(source.CameraLocation),
            ConvertVector(source.CameraDirection).Unitized(),
            ConvertVector(source.CameraY),
            source.IsPerspectiveProjection,
            source.Camera35mmLensLength,
            source.FrustumLeft,
            source.FrustumRight,
            source.FrustumBottom,
            source.FrustumTop,
            source.FrustumNear,
            source.FrustumFar,
            screenPort);
    }
}
