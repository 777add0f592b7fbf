/*
 * Exercises the view listing and capture routes against headless Rhino documents, plus unit checks
 * of the target id codec and the size and crop helpers. Each route test wraps a fresh document in
 * an ActiveDoc scope that is disposed at the end, calls the route through PluginHost, and checks
 * the status and the PNG size read by ImageSharp. Several tests also check that capturing leaves
 * the camera, layers, undo recording and Modified flag as they were. DocWithSavedView supplies the
 * shared starting document, so camera changes leaking from a saved view show up as a wrong lens
 * length.
 */
using System.Drawing;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoBanana.Adapters.Web.Views.Services;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using SixImage = SixLabors.ImageSharp.Image;

namespace RhinoBanana.Tests;

public class ViewsTests
{
    [Fact]
    public async Task Views_lists_model_views_layouts_and_saved_views()
    {
        using var scope = new ActiveDoc(DocWithSavedView());
        // The layout is created under the name "Page 1", and its page name is then set to "A1
        // Plan". The expected id below escapes "Page 1", while the expected label is "A1 Plan".
        scope.Doc.Views.AddPageView("Page 1", 420, 297).PageName = "A1 Plan";

        var (status, body) = await PluginHost.GetJsonAsync("/api/views");

        Assert.Equal(200, status);
        var data = body.GetProperty("data");
        Assert.Equal("modelView:Perspective", data.GetProperty("activeTargetId").GetString());
        var targets = data.GetProperty("targets").EnumerateArray().ToList();
        // The expected order is the four model views, then layouts, then saved views, with the
        // space in the layout name percent-encoded.
        Assert.Equal(
            new[] { "modelView:Top", "modelView:Front", "modelView:Right", "modelView:Perspective", "layout:Page%201", "savedView:Entrance" },
            targets.Select(t => t.GetProperty("id").GetString()));
        var layout = targets[4];
        Assert.Equal(("A1 Plan", 420d, 297d), (layout.GetProperty("label").GetString(), layout.GetProperty("width").GetDouble(), layout.GetProperty("height").GetDouble()));
        Assert.True(layout.GetProperty("capabilities").GetProperty("supportsLayoutPreview").GetBoolean());
        // Inside the query string the colon of the target id is escaped as %3A.
        Assert.Equal("/api/view/thumb?targetId=savedView%3AEntrance", targets[5].GetProperty("thumbnailUrl").GetString());
        foreach (var target in targets)
        {
            var (thumbStatus, png, _) = await PluginHost.GetBytesAsync(target.GetProperty("thumbnailUrl").GetString()!);
            // The target id is the failure message, so a broken thumbnail names its target.
            Assert.True(thumbStatus == 200 && SixImage.Identify(png) is not null, target.GetProperty("id").GetString());
        }
    }

    [Fact]
    public async Task Screenshot_is_scaled_to_the_long_edge()
    {
        using var scope = new ActiveDoc(DocWithSavedView());

        var size = await GetPngSizeAsync("/api/view/screenshot?targetId=modelView:Perspective&maxEdge=256");

        // Only the longer side is pinned to maxEdge; the other follows the viewport aspect.
        Assert.Equal(256, Math.Max(size.Width, size.Height));
    }

    [Fact]
    public async Task Render_preview_of_a_saved_view_is_cropped_and_puts_the_viewport_back()
    {
        using var scope = new ActiveDoc(DocWithSavedView());
        var viewport = scope.Doc.Views.ActiveView!.ActiveViewport;
        // A 4:3 viewport is used with a 16:9 request, so the output must be cropped. A long edge
        // of 512 at 16:9 gives 512 × 9 / 16 = 288.
        viewport.Size = new Size(800, 600);

        var size = await GetPngSizeAsync("/api/view/render-preview?targetId=savedView:Entrance&maxEdge=512&aspectRatio=16:9");

        Assert.Equal(new Size(512, 288), size);
        // The saved view has lens 35, so a lens of 50 here shows that the live viewport was put
        // back after the capture.
        Assert.Equal(50, viewport.Camera35mmLensLength);
        Assert.False(scope.Doc.Modified);
    }

    [Fact]
    public async Task Shaded_preview_restores_layer_colours_attributes_and_undo()
    {
        using var scope = new ActiveDoc(DocWithSavedView());
        var doc = scope.Doc;
        var walls = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.Red });
        var glass = doc.Layers.Add(new Layer { Name = "Glass", Color = Color.Gray });
        doc.Objects.Add(Box(), new ObjectAttributes { LayerIndex = walls });
        var tinted = doc.Objects.Add(Box(), new ObjectAttributes { LayerIndex = glass, ColorSource = ObjectColorSource.ColorFromObject });
        // Modified is cleared after the setup edits, so the final check sees only changes made by
        // the preview route.
        doc.Modified = false;

        var size = await GetPngSizeAsync("/api/view/shaded-preview?targetId=modelView:Perspective&maxEdge=300");

        // In this test the long edge of 300 is expected to be the width.
        Assert.Equal(300, size.Width);
        Assert.Equal(Color.Red.ToArgb(), doc.Layers[walls].Color.ToArgb());
        Assert.Equal(Color.Gray.ToArgb(), doc.Layers[glass].Color.ToArgb());
        // The object set to take its colour from itself must keep that source after the preview.
        Assert.Equal(ObjectColorSource.ColorFromObject, doc.Objects.FindId(tinted)!.Attributes.ColorSource);
        Assert.True(doc.UndoRecordingEnabled);
        Assert.False(doc.Modified);
    }

    [Fact]
    public async Task Layout_preview_takes_the_page_aspect()
    {
        using var scope = new ActiveDoc(DocWithSavedView());
        scope.Doc.Views.AddPageView("Page 1", 420, 297);

        var size = await GetPngSizeAsync("/api/view/layout-preview?targetId=layout:Page%201&maxEdge=1024");

        // A 420 × 297 page at a long edge of 1024 gives 1024 × 297 / 420 ≈ 724.1, which is
        // truncated to 724.
        Assert.Equal(new Size(1024, 724), size);
    }

    [Fact]
    public async Task Depth_preview_sends_the_range_in_metres()
    {
        using var scope = new ActiveDoc(DocWithSavedView());
        const string path = "/api/view/depth-preview?targetId=modelView:Perspective&maxEdge=128";

        // The response is kept because the depth range travels in headers, not in the PNG.
        var (status, png, response) = await PluginHost.GetBytesAsync(path);

        Assert.Equal(200, status);
        Assert.Equal(128, SixImage.Identify(png).Width);
        // The Perspective camera of a new (millimetre) document clips at 1 and 2000 units.
        Assert.Equal((0.001, 2.0), (DepthHeader(response, "Min"), DepthHeader(response, "Max")));
    }

    [Fact]
    public async Task Camera_info_reads_saved_and_model_views()
    {
        using var scope = new ActiveDoc(DocWithSavedView());
        var perspective = scope.Doc.Views.ActiveView!.ActiveViewport;

        var (_, saved) = await PluginHost.GetJsonAsync("/api/view/camera-info?targetId=savedView:Entrance");
        var (_, top) = await PluginHost.GetJsonAsync("/api/view/camera-info?targetId=modelView:Top");

        // The raw JSON is compared, so both the property order and the integer form of 35 are part
        // of the contract.
        Assert.Equal("{\"lensMm\":35,\"projection\":\"perspective\"}", saved.GetProperty("data").GetRawText());
        Assert.Equal("parallel", top.GetProperty("data").GetProperty("projection").GetString());
        // Reading camera info for the saved view must not apply its 35 mm lens to the live
        // Perspective viewport.
        Assert.Equal(50, perspective.Camera35mmLensLength);
    }

    [Fact]
    public async Task Thumb_draws_the_saved_view_name()
    {
        using var scope = new ActiveDoc(DocWithSavedView());

        var (status, png, _) = await PluginHost.GetBytesAsync("/api/view/thumb?targetId=savedView%3AEntrance");

        Assert.Equal(200, status);
        using var image = SixImage.Load<Rgba32>(png);
        // The lightness count is a proxy for the drawn name. Of the 57,600 pixels, the count must
        // be at least 20 to show that text was drawn, and at most 10,000 to rule out a mostly
        // light image.
        Assert.Equal((320, 180), (image.Width, image.Height));
        var lightPixels = 0;
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
                lightPixels += image[x, y].R > 200 ? 1 : 0;
        }
        Assert.InRange(lightPixels, 20, 10000);
    }

    [Theory]
    [InlineData("screenshot?targetId=modelView:Gone", "stale_capture_target")]
    [InlineData("depth-preview?targetId=savedView:Gone", "stale_capture_target")]
    [InlineData("layout-preview?targetId=layout:Page%201", "stale_capture_target")]
    [InlineData("render-preview?targetId=planet:Perspective", "invalid_target_id")]
    [InlineData("camera-info?targetId=modelView:", "invalid_target_id")]
    public async Task Unknown_or_malformed_target_is_refused(string route, string code)
    {
        using var scope = new ActiveDoc(DocWithSavedView());

        var (status, body) = await PluginHost.GetJsonAsync("/api/view/" + route);

        Assert.Equal(400, status);
        Assert.Equal(code, body.GetProperty("error").GetProperty("code").GetString());
    }

    [Theory]
    [InlineData("modelView", "Perspective", "modelView:Perspective", "Window")]
    [InlineData("savedView", "a:b c", "savedView:a%3Ab%20c", "NamedView")]
    [InlineData("Named-View", "Entrance", "Named-View:Entrance", "NamedView")]
    [InlineData("page", "Page 1", "page:Page%201", "Layout")]
    public void Target_id_codec_round_trips_names_and_kind_aliases(string kind, string name, string id, string selection)
    {
        // An alias such as "Named-View" or "page" is kept as given in the id but resolves to the
        // canonical selection. Names are percent-encoded, so "a:b c" becomes "a%3Ab%20c" and
        // decodes back unchanged.
        Assert.Equal(id, CaptureTargetIdCodec.Create(kind, name));
        Assert.True(CaptureTargetIdCodec.TryParse(id, out var parsedName, out var parsedSelection, out _));
        Assert.Equal((name, selection), (parsedName, parsedSelection.ToString()));
    }

    [Theory]
    [InlineData("")]
    [InlineData(":Top")]
    [InlineData("modelView:%20")]
    public void Target_id_codec_rejects_malformed_ids(string id)
    {
        // The rows are an empty id, an id with no kind, and a name that decodes to only a space.
        Assert.False(CaptureTargetIdCodec.TryParse(id, out _, out _, out _));
    }

    [Theory]
    [InlineData(1920, 1080, 1.0, "420,0,1080,1080")]
    [InlineData(800, 600, 4 / 3.0, null)]
    [InlineData(800, 600, 0.0, null)]
    public void Crop_box_is_centred_on_the_asked_aspect(int width, int height, double aspect, string? expected)
    {
        // A 1920 × 1080 frame at aspect 1 keeps a centred 1080 square starting at x = (1920 −
        // 1080) / 2 = 420. A frame that already has the asked aspect, or an aspect of 0, gets no
        // crop box.
        var box = ViewCaptureSupport.ResolveCropBox(width, height, aspect);

        Assert.Equal(expected, box is { } b ? $"{b.X},{b.Y},{b.Width},{b.Height}" : null);
    }

    [Theory]
    [InlineData(600, 800, 20000, 6144, 8192)]
    [InlineData(640, 480, 0, 640, 480)]
    public void Capture_size_scales_the_long_edge_within_the_cap(int viewWidth, int viewHeight, int maxEdge, int width, int height)
    {
        var viewport = RhinoDoc.CreateHeadless(null).Views.ActiveView!.ActiveViewport;
        viewport.Size = new Size(viewWidth, viewHeight);

        // In the first row the long edge is held to 8192, so 600 × 800 becomes 6144 × 8192 (600 ×
        // 8192 / 800). A maxEdge of 0 keeps the viewport size as it is.
        ViewCaptureSupport.GetCaptureSize(viewport, maxEdge, out var w, out var h);

        Assert.Equal((width, height), (w, h));
    }

    [Theory]
    [InlineData(297, 420, 1024, 724, 1024)]
    [InlineData(420, 297, 0, 256, 181)]
    public void Layout_capture_size_follows_the_page(double pageWidth, double pageHeight, int maxEdge, int width, int height)
    {
        var page = RhinoDoc.CreateHeadless(null).Views.AddPageView("Page", pageWidth, pageHeight);

        // A maxEdge of 0 falls back to a long edge of 256, giving 256 × 297 / 420 ≈ 181 for the
        // short side.
        ViewCaptureSupport.GetLayoutCaptureSize(page, maxEdge, out var w, out var h);

        Assert.Equal((width, height), (w, h));
    }

    private static async Task<Size> GetPngSizeAsync(string path)
    {
        var (status, png, response) = await PluginHost.GetBytesAsync(path);
        Assert.True(status == 200, $"{path}: {status}");
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        // Identify reads only the image header, which is enough to get the size.
        var info = SixImage.Identify(png);
        return new Size(info.Width, info.Height);
    }

    private static double DepthHeader(HttpResponseMessage response, string bound) =>
        double.Parse(response.Headers.GetValues($"X-RhinoBanana-Depth-{bound}Meters").Single(), System.Globalization.CultureInfo.InvariantCulture);

    private static Brep Box() => new(new[] { new Point3d(0, 0, 0), new Point3d(100, 100, 100) });

    /// <summary>A new document with a saved view "Entrance" (lens 35; Perspective stays at 50).</summary>
    private static RhinoDoc DocWithSavedView()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var perspective = doc.Views.ActiveView!.ActiveViewport;
        perspective.Camera35mmLensLength = 35;
        // The named view is captured while the lens is 35, and the lens is then reset. This lets
        // tests tell the saved camera apart from the live one.
        doc.NamedViews.Add("Entrance", perspective);
        perspective.Camera35mmLensLength = 50;
        // Clearing Modified lets tests assert that a route did not dirty the document.
        doc.Modified = false;
        return doc;
    }
}
