// Stand-in for RhinoCommon (Rhino is not rebuilt here): the document, its units and unit factors, held in memory.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public enum UnitSystem
{
    None = 0,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Meters = 4,
    Kilometers = 5,
    Microinches = 6,
    Mils = 7,
    Inches = 8,
    Feet = 9,
    Miles = 10,
    Angstroms = 12,
    Nanometers = 13,
    Decimeters = 14,
    Dekameters = 15,
    Hectometers = 16,
    Megameters = 17,
    Gigameters = 18,
    Yards = 19,
    PrinterPoints = 20,
    PrinterPicas = 21,
    NauticalMiles = 22,
    AstronomicalUnits = 23,
    LightYears = 24,
    Parsecs = 25,
}

public static class RhinoMath
{
    /// <summary>Length of one unit in metres; None and custom units count as metres.</summary>
    public static double MetersPerUnit(UnitSystem units) => units switch
    {
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 1e-3,
        UnitSystem.Centimeters => 1e-2,
        UnitSystem.Meters => 1.0,
        UnitSystem.Kilometers => 1e3,
        UnitSystem.Microinches => 0.0254e-6,
        UnitSystem.Mils => 0.0254e-3,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Miles => 1609.344,
        UnitSystem.Angstroms => 1e-10,
        UnitSystem.Nanometers => 1e-9,
        UnitSystem.Decimeters => 0.1,
        UnitSystem.Dekameters => 10.0,
        UnitSystem.Hectometers => 100.0,
        UnitSystem.Megameters => 1e6,
        UnitSystem.Gigameters => 1e9,
        UnitSystem.Yards => 0.9144,
        UnitSystem.PrinterPoints => 0.0254 / 72.0,
        UnitSystem.PrinterPicas => 0.0254 / 6.0,
        UnitSystem.NauticalMiles => 1852.0,
        UnitSystem.AstronomicalUnits => 1.495978707e11,
        UnitSystem.LightYears => 9.4607304725808e15,
        UnitSystem.Parsecs => 3.08567758149137e16,
        _ => 1.0,
    };
}

public sealed class RhinoDoc
{
    private static RhinoDoc? _activeDoc;

    private RhinoDoc()
    {
        Layers = new LayerTable(this);
        Objects = new ObjectTable(this);
        Materials = new MaterialTable();
        RenderMaterials = new RenderMaterialTable();
        InstanceDefinitions = new InstanceDefinitionTable(this);
        Strings = new StringTable();
        Views = new ViewTable();
        NamedViews = new NamedViewTable();
    }

    /// <summary>The document the plug-in works on; the host (or a test) sets it, null when none is open.</summary>
    public static RhinoDoc? ActiveDoc
    {
        get => Volatile.Read(ref _activeDoc);
        set => Volatile.Write(ref _activeDoc, value);
    }

    public LayerTable Layers { get; }
    public ObjectTable Objects { get; }
    public MaterialTable Materials { get; }
    public RenderMaterialTable RenderMaterials { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public StringTable Strings { get; }
    public ViewTable Views { get; }
    public NamedViewTable NamedViews { get; }
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public bool Modified { get; set; }
    public bool UndoRecordingEnabled { get; set; } = true;
    /// <summary>
    /// A new document: Rhino's Default layer and the Top, Front, Right and Perspective views.
    /// With a template path, the template's content is read in as well.
    /// </summary>
    public static RhinoDoc CreateHeadless(string? templatePath) => Create(templatePath);

    /// <summary>Opens a .3dm file (through Rhino3dm) into a new document.</summary>
    public static RhinoDoc OpenHeadless(string path) => Create(path);

    private static RhinoDoc Create(string? path)
    {
        var doc = new RhinoDoc();
        doc.Views.AddStandardViews();
        if (!string.IsNullOrEmpty(path))
            ThreeDmReader.ReadInto(doc, path);
        if (doc.Layers.Count == 0)
            doc.Layers.Add(new Layer { Name = "Default", Color = System.Drawing.Color.Black });
        doc.Modified = false;
        return doc;
    }
}
