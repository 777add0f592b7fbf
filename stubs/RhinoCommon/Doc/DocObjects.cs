// Stand-in for RhinoCommon (Rhino is not rebuilt here): document components, objects and attributes held in memory.
using System.Drawing;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects;

public class ModelComponent
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Index { get; set; } = -1;
    /// <summary>
    /// This is always false here, because nothing sets it. In Rhino a deleted component reports
    /// true.
    /// </summary>
    public bool IsDeleted { get; }
}

public sealed class Layer : ModelComponent
{
    internal Tables.LayerTable? Table;

    public Color Color { get; set; } = Color.Black;
    public Guid ParentLayerId { get; set; }
    private int _renderMaterialIndex = -1;
    private RenderMaterial? _renderMaterial;

    /// <summary>Index in the document's materials; -1 (no material) also drops the render material.</summary>
    public int RenderMaterialIndex
    {
        get => _renderMaterialIndex;
        set
        {
            _renderMaterialIndex = value;
            if (value < 0)
                _renderMaterial = null;
        }
    }

    /// <summary>Committing the layer points <see cref="RenderMaterialIndex"/> at this render material's plain material.</summary>
    public RenderMaterial? RenderMaterial
    {
        get => _renderMaterial;
        set
        {
            _renderMaterial = value;
            if (value is null)
                _renderMaterialIndex = -1;
        }
    }

    /// <summary>Names from the top-level layer down, joined with "::".</summary>
    public string FullPath
    {
        get
        {
            var path = Name;
            var parentId = ParentLayerId;
            for (var depth = 0; parentId != Guid.Empty && Table is not null && depth < 100; depth++)
            {
                var parent = Table.FindId(parentId);
                if (parent is null)
                    break;
                path = parent.Name + "::" + path;
                parentId = parent.ParentLayerId;
            }
            return path;
        }
    }

    internal Layer Copy() => (Layer)MemberwiseClone();
}

public enum TextureType
{
    Bitmap = 1,
    Transparency = 3,
}

public class Texture
{
    public string FileName { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

public class Material : ModelComponent
{
    public Color DiffuseColor { get; set; } = Color.White;
    public double Transparency { get; set; }

    /// <summary>Nothing is rendered here, so the texture is only checked, not kept.</summary>
    public bool SetTexture(Texture texture, TextureType which) => texture is not null && !string.IsNullOrWhiteSpace(texture.FileName);

    public bool SetBitmapTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Bitmap);
}

public enum InstanceDefinitionLayerStyle
{
    None = 0,
    Reference = 2,
}

public sealed class InstanceDefinition : ModelComponent
{
    internal readonly List<RhinoObject> Members = new();

    /// <summary>Set by whoever links the block (a test here); a new definition is not linked.</summary>
    public InstanceDefinitionLayerStyle LayerStyle { get; set; } = InstanceDefinitionLayerStyle.None;

    public RhinoObject[] GetObjects() => Members.ToArray();
}

public enum ObjectColorSource
{
    ColorFromLayer = 0,
    ColorFromObject = 1,
}

public enum ObjectMaterialSource
{
    MaterialFromLayer = 0,
    MaterialFromObject = 1,
}

[Flags]
public enum ObjectType : uint
{
    None = 0,
    Curve = 0x4,
    Surface = 0x8,
    Brep = 0x10,
    Mesh = 0x20,
    Annotation = 0x200,
    InstanceReference = 0x1000,
    Hatch = 0x10000,
    SubD = 0x40000,
    PolysrfFilter = 0x200000,
    ClipPlane = 0x20000000,
    Extrusion = 0x40000000,
}

public class ObjectAttributes
{
    private Dictionary<string, string> _userStrings = new(StringComparer.Ordinal);

    public Guid ObjectId { get; set; }
    public int LayerIndex { get; set; }
    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
    public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
    public int MaterialIndex { get; set; } = -1;
    internal bool Visible { get; set; } = true;

    public bool SetUserString(string key, string value)
    {
        if (string.IsNullOrEmpty(key))
            return false;
        if (value is null)
            _userStrings.Remove(key);
        else
            _userStrings[key] = value;
        return true;
    }

    public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings, StringComparer.Ordinal);
        return copy;
    }
}

public class ObjectEnumeratorSettings
{
    public ObjectType ObjectTypeFilter { get; set; } = ObjectType.None;
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    /// <summary>In this stand-in: also yield objects that are members of block definitions.</summary>
    public bool IdefObjects { get; set; }
}

public class RhinoObject
{
    internal RhinoDoc? Document;
    private ObjectAttributes _attributes;

    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
        Geometry = geometry;
        _attributes = attributes;
    }

    public Guid Id => _attributes.ObjectId;
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes
    {
        get => _attributes;
        set => _attributes = value;
    }
    /// <summary>
    /// This is always false here, even after the object is removed from a document. In Rhino a
    /// deleted object reports true.
    /// </summary>
    public bool IsDeleted { get; }
    public bool IsHidden => !_attributes.Visible;
    /// <summary>True for the objects that make up a block definition.</summary>
    internal bool IsInstanceDefinitionGeometry { get; set; }

    public ObjectType ObjectType => Geometry switch
    {
        Extrusion => ObjectType.Extrusion,
        Mesh => ObjectType.Mesh,
        Brep => ObjectType.Brep,
        Surface => ObjectType.Surface,
        Curve => ObjectType.Curve,
        InstanceReferenceGeometry => ObjectType.InstanceReference,
        _ => ObjectType.None,
    };
}

public class InstanceObject : RhinoObject
{
    internal InstanceObject(InstanceReferenceGeometry geometry, ObjectAttributes attributes)
        : base(geometry, attributes)
    {
    }

    public InstanceDefinition? InstanceDefinition =>
        Document?.InstanceDefinitions.FindById(((InstanceReferenceGeometry)Geometry).ParentIdefId);
}

public class ObjRef
{
    private readonly RhinoObject _object;

    public ObjRef(RhinoObject rhinoObject)
    {
        _object = rhinoObject;
    }

    public RhinoObject Object() => _object;
    public GeometryBase Geometry() => _object.Geometry;
    public Curve? Curve() => _object.Geometry as Curve;
    public Surface? Surface() => _object.Geometry as Surface;
    public Mesh? Mesh() => _object.Geometry as Mesh;
    public Brep? Brep() => _object.Geometry switch
    {
        Brep brep => brep,
        Extrusion extrusion => extrusion.ToBrep(),
        _ => null,
    };
}
