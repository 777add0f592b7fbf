/*
 * Runs the RhinoBananaInsertPeopleProxy command through the console with typed answers, each test
 * in a headless document of its own holding one flat surface. The surface id is typed first, then
 * one placement point per line, and an empty line ends the run; when input runs out instead, the
 * command reports a cancel but keeps what it placed. The checks cover the layer and definitions
 * the command creates or reuses, the marker user string on each instance, and each instance's
 * transform.
 */
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RhinoBanana.Tests;

/// <summary>RhinoBananaInsertPeopleProxy with the shipped people asset, in a document of the test's own.</summary>
public class PeopleProxyTests
{
    private const string Command = "RhinoBananaInsertPeopleProxy";
    private const string ProxyLayer = "People Proxy geometry";

    [Fact]
    public void Command_places_two_people_at_the_picked_points()
    {
        // Two points and a closing empty line; the surface id is the first answer.
        var (output, doc) = Run(NewDocWithSurface(out var surfaceId), surfaceId, "1000,2000,0", "5000,5000,0", "");

        Assert.Contains("RhinoBanana: Inserted 2 people proxy block(s).", output);
        var layer = doc.Layers.Single(l => l.Name == ProxyLayer);
        var instances = Instances(doc);
        Assert.Equal(2, instances.Length);
        // Neighbouring instances use different block definitions.
        Assert.NotEqual(instances[0].InstanceDefinition!.Id, instances[1].InstanceDefinition!.Id);
        var points = new[] { new Point3d(1000, 2000, 0), new Point3d(5000, 5000, 0) };
        for (var i = 0; i < instances.Length; i++)
        {
            Assert.Equal(layer.Index, instances[i].Attributes.LayerIndex);
            Assert.Equal("1", instances[i].Attributes.GetUserString("RhinoBanana.PeopleProxy"));
            // The instance geometry carries the placement transform, checked against the typed
            // point.
            AssertPlacedAt(((InstanceReferenceGeometry)instances[i].Geometry).Xform, points[i]);
        }
    }

    [Fact]
    public void A_second_run_reuses_the_definitions_layer_and_keeps_neighbours_different()
    {
        var doc = NewDocWithSurface(out var surfaceId);
        // A layer whose name differs only in case, coloured red, which the command must take over
        // instead of adding another.
        doc.Layers.Add(new Layer { Name = "people proxy GEOMETRY", Color = System.Drawing.Color.Red });
        Run(doc, surfaceId, "0,0,0", "");
        var definition = Instances(doc)[0].InstanceDefinition!;
        // One member of a definition from the first run is moved to layer 0, so the second run has
        // to put it back.
        var member = definition.GetObjects()[0];
        var moved = member.Attributes.Duplicate();
        moved.LayerIndex = 0;
        doc.Objects.ModifyAttributes(member, moved, quiet: true);

        // Four points, so five instances exist afterwards, the first from the first run.
        var (output, _) = Run(doc, surfaceId, "1,0,0", "2,0,0", "3,0,0", "4,0,0", "");

        Assert.Contains("RhinoBanana: Inserted 4 people proxy block(s).", output);
        var layer = Assert.Single(doc.Layers, l => l.Name.Equals(ProxyLayer, StringComparison.OrdinalIgnoreCase));
        // The reused layer's colour is reset to black.
        Assert.Equal(System.Drawing.Color.Black.ToArgb(), layer.Color.ToArgb());
        var instances = Instances(doc);
        // Five instances share only two definitions, so the second run reused the first run's
        // definitions rather than adding new ones.
        var definitions = instances.Select(o => o.InstanceDefinition!).DistinctBy(d => d.Id).ToList();
        Assert.Equal(2, definitions.Count);
        // Each definition name ends in eight lowercase hex digits.
        Assert.All(definitions, d => Assert.Matches(new Regex("^RhinoBanana-PeopleProxy-(Man-01|Woman-02)-[0-9a-f]{8}$"), d.Name));
        Assert.All(definitions.SelectMany(d => d.GetObjects()), o =>
        {
            Assert.Equal(layer.Index, o.Attributes.LayerIndex);
            // Every member, including the one moved to layer 0, is back on the proxy layer and
            // takes its colour from the layer.
            Assert.Equal(ObjectColorSource.ColorFromLayer, o.Attributes.ColorSource);
        });
        // Instance 0 came from the first run at the origin; instances 1 to 4 are the second run's
        // points (i, 0, 0).
        for (var i = 1; i < instances.Length; i++)
        {
            // No repeat within one run; a run starts afresh.
            if (i > 1)
            {
                Assert.NotEqual(instances[i - 1].InstanceDefinition!.Id, instances[i].InstanceDefinition!.Id);
            }

            AssertPlacedAt(((InstanceReferenceGeometry)instances[i].Geometry).Xform, new Point3d(i, 0, 0));
        }
    }

    [Theory]
    [InlineData(false, "RhinoBanana: People proxy insertion canceled.")]
    [InlineData(true, "RhinoBanana: People proxy insertion canceled after inserting 1 block(s).")]
    public void Cancel_keeps_what_was_placed(bool pickFirst, string message)
    {
        var doc = NewDocWithSurface(out var surfaceId);
        // Without the closing empty line, the end of input is Esc.
        var (output, _) = pickFirst ? Run(doc, surfaceId, "0,0,0") : Run(doc, "");

        Assert.Contains(message, output);
        Assert.Equal(pickFirst ? 1 : 0, Instances(doc).Length);
    }

    private static RhinoDoc NewDocWithSurface(out string surfaceId)
    {
        var doc = RhinoDoc.CreateHeadless(null);
        // A surface from four control points spanning 0 to 10000 in X and Y; its id is returned as
        // text to be typed as the command's first answer.
        surfaceId = doc.Objects.Add(new Surface(new[] { new Point3d(0, 0, 0), new Point3d(10000, 0, 0), new Point3d(0, 10000, 0), new Point3d(10000, 10000, 0) }), null).ToString();
        return doc;
    }

    private static (string Output, RhinoDoc Doc) Run(RhinoDoc doc, params string[] typedLines)
    {
        // The document is active only while the command runs, and the previous one is restored
        // afterwards.
        using var active = new ActiveDoc(doc);
        // The console collects output from the whole test run, so only the text after this offset
        // belongs to this command.
        var start = PluginHost.Console.ToString().Length;
        PluginHost.RunCommand(Command, typedLines);
        return (PluginHost.Console.ToString()[start..], doc);
    }

    /// <summary>
    /// Instances come back in document enumeration order, which the tests pair with the typed
    /// points.
    /// </summary>
    internal static InstanceObject[] Instances(RhinoDoc doc) =>
        doc.Objects.GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = ObjectType.InstanceReference }).Cast<InstanceObject>().ToArray();

    /// <summary>The block origin lands on the point, turned about Z only and scaled uniformly in [0.93, 1.07).</summary>
    private static void AssertPlacedAt(Transform xform, Point3d point)
    {
        var origin = Point3d.Origin;
        origin.Transform(xform);
        // The squared distance under 1e-12 allows about 1e-6 units of error.
        Assert.True(origin.DistanceToSquared(point) < 1e-12, $"origin went to {origin.X},{origin.Y},{origin.Z}");
        // For scale s and turn θ about Z the first column holds s·cosθ and s·sinθ, so its length
        // is s; for example s = 1, θ = 90° gives (0, 1) and length 1.
        var scale = Math.Sqrt(xform[0, 0] * xform[0, 0] + xform[1, 0] * xform[1, 0]);
        // The upper bound 1.07 - 1e-12 makes the range half-open.
        Assert.InRange(scale, 0.93, 1.07 - 1e-12);
        // Z scales by the same factor, and the zero entries below rule out any tilt out of the XY
        // plane.
        Assert.Equal(scale, xform[2, 2], 9);
        Assert.Equal(0, xform[2, 0], 9);
        Assert.Equal(0, xform[2, 1], 9);
        Assert.Equal(0, xform[0, 2], 9);
    }
}
