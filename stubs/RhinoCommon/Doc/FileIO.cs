// Stand-in for RhinoCommon (Rhino is not rebuilt here): a .3dm file read through Rhino3dm into the stand-in's types.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO;

public class File3dm : IDisposable
{
    private readonly List<InstanceDefinitionGeometry> _definitions;

    internal File3dm(List<InstanceDefinitionGeometry> definitions, List<File3dmObject> objects)
    {
        _definitions = definitions;
        Objects = new File3dmObjectTable(objects);
    }

    public File3dmObjectTable Objects { get; }

    public IEnumerable<InstanceDefinitionGeometry> AllInstanceDefinitions => _definitions;

    /// <summary>Reads the file; null when Rhino3dm cannot read it.</summary>
    public static File3dm? Read(string path) => ThreeDmReader.ReadFile(path);

    /// <summary>The model is held in managed memory here, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}

public class File3dmObject
{
    internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes)
    {
        Geometry = geometry;
        Attributes = attributes;
    }

    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
}

public class File3dmObjectTable
{
    private readonly List<File3dmObject> _objects;

    internal File3dmObjectTable(List<File3dmObject> objects)
    {
        _objects = objects;
    }

    public IEnumerator<File3dmObject> GetEnumerator() => _objects.GetEnumerator();
}
