// Stand-in for RhinoCommon (Rhino is not rebuilt here): the document's tables, plain in-memory lists.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables;

public sealed class LayerTable : IEnumerable<Layer>
{
    private readonly RhinoDoc _doc;
    private readonly List<Layer> _layers = new();

    internal LayerTable(RhinoDoc doc)
    {
        _doc = doc;
    }

    public int Count => _layers.Count;

    /// <summary>Like Rhino, hands out a copy; changes are committed with <see cref="Modify"/>.</summary>
    public Layer this[int index] => _layers[index].Copy();

    public Layer? FindIndex(int index) => index >= 0 && index < _layers.Count ? this[index] : null;

    public Layer? FindId(Guid id)
    {
        var stored = _layers.Find(l => l.Id == id);
        return stored?.Copy();
    }

    /// <summary>Adds a copy of the layer; -1 when the name is blank or already used under the same parent.</summary>
    public int Add(Layer layer)
    {
        if (layer is null || string.IsNullOrWhiteSpace(layer.Name))
            return -1;
        if (_layers.Exists(l => l.ParentLayerId == layer.ParentLayerId &&
                                string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
            return -1;
        if (layer.ParentLayerId != Guid.Empty && _layers.Find(l => l.Id == layer.ParentLayerId) is null)
            return -1;

        var stored = layer.Copy();
        stored.Table = this;
        stored.Index = _layers.Count;
        LinkRenderMaterial(stored);
        if (stored.Id == Guid.Empty || _layers.Exists(l => l.Id == stored.Id))
            stored.Id = Guid.NewGuid();
        _layers.Add(stored);
        _doc.Modified = true;
        return stored.Index;
    }

    public bool Modify(Layer newSettings, Guid layerId, bool quiet)
    {
        var index = _layers.FindIndex(l => l.Id == layerId);
        if (newSettings is null || index < 0)
            return false;
        var stored = newSettings.Copy();
        stored.Table = this;
        stored.Id = layerId;
        stored.Index = index;
        LinkRenderMaterial(stored);
        _layers[index] = stored;
        _doc.Modified = true;
        return true;
    }

    private void LinkRenderMaterial(Layer layer)
    {
        var renderMaterial = layer.RenderMaterial;
        if (renderMaterial is null)
            return;
        var material = renderMaterial.SimulatedMaterial;
        material.Name = renderMaterial.Name;
        var index = _doc.Materials.IndexOf(material);
        layer.RenderMaterialIndex = index >= 0 ? index : _doc.Materials.Add(material);
    }

    public IEnumerator<Layer> GetEnumerator()
    {
        for (var i = 0; i < _layers.Count; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MaterialTable
{
    private readonly List<Material> _materials = new();

    public int Count => _materials.Count;

    public Material this[int index] => _materials[index];

    internal int IndexOf(Material material) => _materials.IndexOf(material);

    public int Add(Material material)
    {
        if (material is null)
            return -1;
        material.Index = _materials.Count;
        if (material.Id == Guid.Empty)
            material.Id = Guid.NewGuid();
        _materials.Add(material);
        return material.Index;
    }

    public IEnumerator<Material> GetEnumerator() => _materials.GetEnumerator();
}

public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>
{
    private readonly List<RenderMaterial> _materials = new();

    /// <summary>False for null or for a render material already in the table.</summary>
    public bool Add(RenderMaterial c)
    {
        if (c is null || _materials.Exists(m => m.Id == c.Id))
            return false;
        _materials.Add(c);
        return true;
    }

    public IEnumerator<RenderMaterial> GetEnumerator() => _materials.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class StringTable
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public string? GetValue(string key) => key is not null && _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Stores the value and returns the previous one (null when there was none).</summary>
    public string? SetString(string key, string value)
    {
        var previous = GetValue(key);
        if (value is null)
            _values.Remove(key);
        else
            _values[key] = value;
        return previous;
    }
}

public sealed class NamedViewTable
{
    private readonly List<ViewInfo> _views = new();

    public int Count => _views.Count;

    public ViewInfo this[int index] => _views[index];

    /// <summary>Index of the named view, ignoring case; -1 when none has that name.</summary>
    public int FindByName(string name) =>
        _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Saves the camera of a viewport under a name (replacing a view of that name); returns its index.</summary>
    public int Add(string name, RhinoViewport viewport) => Add(new ViewInfo(name, new ViewportInfo(viewport)));

    internal int Add(ViewInfo view)
    {
        if (string.IsNullOrWhiteSpace(view.Name))
            return -1;
        var existing = FindByName(view.Name);
        if (existing >= 0)
        {
            _views[existing] = view;
            return existing;
        }
        _views.Add(view);
        return _views.Count - 1;
    }
}

public sealed class ViewTable
{
    private readonly List<RhinoView> _views = new();
    private RhinoView? _activeView;

    public RhinoView? ActiveView => _activeView;

    // Nothing is drawn: the views have no window.
    public void Redraw()
    {
    }

    /// <summary>Adds a layout page of the given paper size (in document units) and returns it.</summary>
    public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
    {
        var pageNumber = 0;
        foreach (var view in _views)
        {
            if (view is RhinoPageView)
                pageNumber++;
        }
        var page = new RhinoPageView(title, pageWidth, pageHeight, pageNumber);
        _views.Add(page);
        return page;
    }

    internal void AddStandardViews()
    {
        foreach (var name in new[] { "Top", "Front", "Right", "Perspective" })
            _views.Add(new RhinoView(RhinoViewport.CreateStandard(name)));
        _activeView = _views[^1];
    }

    internal RhinoView? FindModelView(string name) =>
        _views.Find(v => v is not RhinoPageView && string.Equals(v.MainViewport.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
}

public sealed class InstanceDefinitionTable
{
    private readonly RhinoDoc _doc;
    private readonly List<InstanceDefinition> _definitions = new();

    internal InstanceDefinitionTable(RhinoDoc doc)
    {
        _doc = doc;
    }

    internal int Count => _definitions.Count;

    public InstanceDefinition this[int index] => _definitions[index];

    /// <summary>The definition of that name (ignoring case), or null.</summary>
    public InstanceDefinition? Find(string instanceDefinitionName) =>
        _definitions.Find(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

    internal InstanceDefinition? FindById(Guid id) => _definitions.Find(d => d.Id == id);

    /// <summary>
    /// Makes a block definition whose member objects are the given geometry (moved so the base point
    /// lands on the origin) with the paired attributes. Returns its index, or -1.
    /// </summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        return Add(Guid.Empty, name, basePoint, geometry, attributes);
    }

    internal int Add(Guid id, string name, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (string.IsNullOrWhiteSpace(name) || Find(name) is not null || geometry is null)
            return -1;
        var geometryList = geometry.ToList();
        var attributeList = attributes?.ToList() ?? new List<ObjectAttributes>();
        if (geometryList.Count == 0 || geometryList.Exists(g => g is null))
            return -1;

        var definition = new InstanceDefinition
        {
            Id = id == Guid.Empty || _definitions.Exists(d => d.Id == id) ? Guid.NewGuid() : id,
            Name = name,
            Index = _definitions.Count,
        };
        var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
        var moveToOrigin = !(basePoint.X == 0 && basePoint.Y == 0 && basePoint.Z == 0);
        for (var i = 0; i < geometryList.Count; i++)
        {
            var member = geometryList[i].Duplicate();
            if (moveToOrigin)
                member.Transform(toOrigin);
            var memberAttributes = i < attributeList.Count && attributeList[i] is not null
                ? attributeList[i].Duplicate()
                : new ObjectAttributes();
            definition.Members.Add(_doc.Objects.AddDefinitionMember(member, memberAttributes));
        }
        _definitions.Add(definition);
        _doc.Modified = true;
        return definition.Index;
    }
}

public sealed class ObjectTable
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();
    private readonly Dictionary<Guid, RhinoObject> _byId = new();

    internal ObjectTable(RhinoDoc doc)
    {
        _doc = doc;
    }

    /// <summary>Adds an object (a copy of the attributes; a fresh id when none or a used one is given) and returns its id.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
    {
        if (geometry is null)
            return Guid.Empty;
        return Store(geometry, attributes?.Duplicate() ?? new ObjectAttributes(), member: false).Id;
    }

    /// <summary>Places a block instance; Guid.Empty for an index that is not a definition.</summary>
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform)
    {
        var definitions = _doc.InstanceDefinitions;
        if (instanceDefinitionIndex < 0 || instanceDefinitionIndex >= definitions.Count)
            return Guid.Empty;
        var definition = definitions[instanceDefinitionIndex];
        return Store(new InstanceReferenceGeometry(definition.Id, instanceXform), new ObjectAttributes(), member: false).Id;
    }

    internal RhinoObject AddDefinitionMember(GeometryBase geometry, ObjectAttributes attributes) =>
        Store(geometry, attributes, member: true);

    private RhinoObject Store(GeometryBase geometry, ObjectAttributes attributes, bool member)
    {
        if (attributes.ObjectId == Guid.Empty || _byId.ContainsKey(attributes.ObjectId))
            attributes.ObjectId = Guid.NewGuid();
        RhinoObject obj = geometry is InstanceReferenceGeometry reference
            ? new InstanceObject(reference, attributes)
            : new RhinoObject(geometry, attributes);
        obj.Document = _doc;
        obj.IsInstanceDefinitionGeometry = member;
        _objects.Add(obj);
        _byId[obj.Id] = obj;
        _doc.Modified = true;
        return obj;
    }

    public RhinoObject? FindId(Guid id) => _byId.GetValueOrDefault(id);

    /// <summary>Model objects (not block members) on the layer, hidden ones included.</summary>
    public RhinoObject[] FindByLayer(Layer layer)
    {
        if (layer is null)
            return Array.Empty<RhinoObject>();
        return _objects.Where(o => !o.IsInstanceDefinitionGeometry && o.Attributes.LayerIndex == layer.Index).ToArray();
    }

    /// <summary>
    /// Objects by type and state. IdefObjects = true also yields block members (this stand-in's choice);
    /// objects are never locked here, so LockedObjects changes nothing.
    /// </summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
    {
        settings ??= new ObjectEnumeratorSettings();
        return _objects.Where(o =>
            (settings.IdefObjects || !o.IsInstanceDefinitionGeometry) &&
            (o.IsHidden ? settings.HiddenObjects : settings.NormalObjects) &&
            (settings.ObjectTypeFilter == ObjectType.None || (o.ObjectType & settings.ObjectTypeFilter) != 0)).ToList();
    }

    /// <summary>True when the object was visible and is hidden now.</summary>
    public bool Hide(RhinoObject obj, bool ignoreLayerMode)
    {
        var stored = obj is null ? null : FindId(obj.Id);
        if (stored is null || stored.IsHidden)
            return false;
        stored.Attributes.Visible = false;
        _doc.Modified = true;
        return true;
    }

    /// <summary>True when the object was hidden and is visible now.</summary>
    public bool Show(Guid objectId, bool ignoreLayerMode)
    {
        var stored = FindId(objectId);
        if (stored is null || !stored.IsHidden)
            return false;
        stored.Attributes.Visible = true;
        _doc.Modified = true;
        return true;
    }

    /// <summary>Replaces the object's attributes with a copy of the new ones (its id is kept).</summary>
    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
        var stored = obj is null ? null : FindId(obj.Id);
        if (stored is null || newAttributes is null)
            return false;
        var copy = newAttributes.Duplicate();
        copy.ObjectId = stored.Id;
        stored.Attributes = copy;
        _doc.Modified = true;
        return true;
    }

    public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping)
    {
        var stored = obj is null ? null : FindId(obj.Id);
        if (stored is null || mapping is null)
            return false;
        _doc.Modified = true;
        return true;
    }

    /// <summary>Like Rhino: model objects that are neither deleted nor hidden.</summary>
    public IEnumerator<RhinoObject> GetEnumerator() =>
        _objects.Where(o => !o.IsHidden && !o.IsInstanceDefinitionGeometry).ToList().GetEnumerator();
}
