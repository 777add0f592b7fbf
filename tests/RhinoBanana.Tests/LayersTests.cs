using System.Drawing;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoBanana.Adapters.Web;
using Xunit;

namespace RhinoBanana.Tests;

/// <summary>/api/layers and /api/doc/layer-overrides, each in a document of the test's own.</summary>
public class LayersTests
{
    private const string OverridesKey = "RhinoBanana.LayerOverrides";

    [Fact]
    public async Task Layers_lists_the_layers_that_hold_renderable_objects()
    {
        // Four layers are set up. "Empty" holds no objects and "Notes" holds only a curve, so
        // neither is listed. Walls has two breps and a material, and Glass has one mesh and none.
        var doc = RhinoDoc.CreateHeadless(null);
        var brick = doc.Materials.Add(new Material { Name = "Brick" });
        var walls = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.Red, RenderMaterialIndex = brick });
        var glass = doc.Layers.Add(new Layer { Name = "Glass", Color = Color.Blue });
        var notes = doc.Layers.Add(new Layer { Name = "Notes", Color = Color.Yellow });
        doc.Layers.Add(new Layer { Name = "Empty", Color = Color.Green });
        var corners = new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 1) };
        doc.Objects.Add(new Brep(corners), new ObjectAttributes { LayerIndex = walls });
        doc.Objects.Add(new Brep(corners), new ObjectAttributes { LayerIndex = walls });
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, 0);
        mesh.Vertices.Add(1, 0, 0);
        mesh.Vertices.Add(0, 1, 0);
        mesh.Faces.AddFace(0, 1, 2);
        doc.Objects.Add(mesh, new ObjectAttributes { LayerIndex = glass });
        doc.Objects.Add(new Curve(corners), new ObjectAttributes { LayerIndex = notes });

        using var active = new ActiveDoc(doc);

        var data = (await PluginHost.GetJsonAsync("/api/layers")).Body.GetProperty("data");

        var layers = data.GetProperty("layers").EnumerateArray().Select(l => (
            Id: l.GetProperty("id").GetString()!,
            Name: l.GetProperty("name").GetString()!,
            Color: l.GetProperty("color").GetString()!,
            ColorName: l.GetProperty("colorName").GetString()!,
            HasMaterial: l.GetProperty("hasMaterial").GetBoolean(),
            Material: l.GetProperty("existingMaterialName").GetString()!,
            Count: l.GetProperty("objectCount").GetInt32())).ToArray();
        // Glass comes before Walls although Walls was added first, so the listing is not in
        // layer-table order. Colours are upper-case "#RRGGBB" with a colour name.
        Assert.Equal(new[]
        {
            (doc.Layers[glass].Id.ToString(), "Glass", "#0000FF", "Blue", false, "", 1),
            (doc.Layers[walls].Id.ToString(), "Walls", "#FF0000", "Red", true, "Brick", 2),
        }, layers);
        // This is true here, where Glass is the only listed layer without a material.
        Assert.True(data.GetProperty("hasMissingMaterials").GetBoolean());
        Assert.Equal("#FFFFFF", data.GetProperty("backgroundColor").GetString());
        Assert.Equal("White", data.GetProperty("backgroundColorName").GetString());
    }

    [Fact]
    public async Task A_linked_block_instance_lists_its_own_layer()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var site = doc.Layers.Add(new Layer { Name = "Site", Color = Color.Red });
        // The block definition holds a brep and is given no attributes of its own.
        var block = doc.InstanceDefinitions.Add("Linked", "", Point3d.Origin, new GeometryBase[] { new Brep(new[] { new Point3d(0, 0, 0), new Point3d(1, 1, 1) }) }, new ObjectAttributes[0]);
        doc.InstanceDefinitions[block].LayerStyle = InstanceDefinitionLayerStyle.Reference;
        var instance = doc.Objects.FindId(doc.Objects.AddInstanceObject(block, Transform.Identity))!;
        doc.Objects.ModifyAttributes(instance, new ObjectAttributes { LayerIndex = site }, true);
        using var active = new ActiveDoc(doc);

        var data = (await PluginHost.GetJsonAsync("/api/layers")).Body.GetProperty("data");

        // Only the layer the instance sits on is listed.
        Assert.Equal("Site", Assert.Single(data.GetProperty("layers").EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Layer_overrides_are_normalised_stored_and_read_back()
    {
        using var active = new ActiveDoc(RhinoDoc.CreateHeadless(null));
        var doc = active.Doc;
        // Keys and values are trimmed. An entry whose key or value is blank is dropped. Modes are
        // lower-cased. An empty hint is filled with include true and mode "geometrically".
        const string body = "{\"overrides\":{\" Walls \":\" brick \",\"X\":\"  \",\" \":\"y\"},\"layerHints\":{\"Glass\":{\"include\":false,\"mode\":\"REGIONALLY\"},\"Walls\":{}}}";
        const string expected = "{\"overrides\":{\"Walls\":\"brick\"},\"layerHints\":{\"Glass\":{\"include\":false,\"mode\":\"regionally\"},\"Walls\":{\"include\":true,\"mode\":\"geometrically\"}}}";

        var (status, posted) = await PluginHost.PostJsonAsync("/api/doc/layer-overrides", body);
        var (_, read) = await PluginHost.GetJsonAsync("/api/doc/layer-overrides");

        Assert.Equal(200, status);
        Assert.Equal(expected, posted.GetProperty("data").GetRawText());
        // The document string holds exactly the normalised payload that the POST echoes back.
        Assert.Equal(expected, doc.Strings.GetValue(OverridesKey));
        Assert.Equal(expected, read.GetProperty("data").GetRawText());
        // When every override is blank, the stored value becomes an empty string, not an empty
        // payload.
        await PluginHost.PostJsonAsync("/api/doc/layer-overrides", "{\"overrides\":{\"a\":\" \"}}");
        Assert.Equal("", doc.Strings.GetValue(OverridesKey));
    }

    [Theory]
    [InlineData("{\" Walls \":\" x \",\"Glass\":\"\"}", "{\"overrides\":{\"Walls\":\"x\"},\"layerHints\":{}}")]
    [InlineData("{\"layerHints\":{\" G \":{\"mode\":\"Regionally\"},\"H\":null}}", "{\"overrides\":{},\"layerHints\":{\"G\":{\"include\":true,\"mode\":\"regionally\"},\"H\":{\"include\":true,\"mode\":\"geometrically\"}}}")]
    [InlineData("not json", "{\"overrides\":{},\"layerHints\":{}}")]
    public async Task Stored_overrides_are_read_as_payload_or_legacy_map(string stored, string expected)
    {
        using var active = new ActiveDoc(RhinoDoc.CreateHeadless(null));
        active.Doc.Strings.SetString(OverridesKey, stored);

        var (_, body) = await PluginHost.GetJsonAsync("/api/doc/layer-overrides");

        Assert.Equal(expected, body.GetProperty("data").GetRawText());
    }

    [Fact]
    public async Task Without_a_document_layers_are_empty_and_overrides_are_refused()
    {
        // With no document, the listing is still answered, with no layers and the white
        // background. Storing overrides is refused with 400.
        using var none = new ActiveDoc(null!);

        var (_, layers) = await PluginHost.GetJsonAsync("/api/layers");
        var (status, posted) = await PluginHost.PostJsonAsync("/api/doc/layer-overrides", "{\"overrides\":{\"a\":\"b\"}}");

        Assert.Equal(0, layers.GetProperty("data").GetProperty("layers").GetArrayLength());
        Assert.Equal("#FFFFFF", layers.GetProperty("data").GetProperty("backgroundColor").GetString());
        Assert.Equal(400, status);
        Assert.Equal("no_active_document", posted.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Palette_gives_each_layer_its_own_entry_never_black_and_greys_only_grey()
    {
        // The two reds collide, and 250,10,5 competes for the same entry, so the palette has to
        // move layers off their nearest colour. The grey's channels run from 120 to 128, 8 apart:
        // the edge of what the last assert allows.
        var colors = new[] { Color.Red, Color.Red, Color.Black, Color.FromArgb(120, 125, 128), Color.FromArgb(250, 10, 5) };

        var assigned = LayerColorPalette.AssignColors(colors.Select(c => new LayerColorRequest(Guid.NewGuid(), c)).ToList());

        Assert.Equal(colors.Length, assigned.Select(a => a.Hex).Distinct().Count());
        // Only one of the two identical reds can keep the name "Red".
        Assert.Contains(assigned.Take(2), a => a.Name == "Red");
        Assert.DoesNotContain(assigned, a => a.Name == "Black");
        // A grey (or black) layer gets a grey entry: channels at most 8 apart.
        Assert.All(assigned.Skip(2).Take(2), a => Assert.InRange(new[] { a.Color.R, a.Color.G, a.Color.B }.Max() - new[] { a.Color.R, a.Color.G, a.Color.B }.Min(), 0, 8));
    }
}
