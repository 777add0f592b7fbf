using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoBanana.Adapters.Web.Api.LibraryInstall;
using RhinoBanana.Adapters.Web.Api.MaterialLibrary;
using RhinoBanana.Adapters.Web.Api.SaveFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace RhinoBanana.Tests;

/// <summary>The texture library jobs over HTTP, then the manifest, archive and release rules they rest on.</summary>
public class MaterialLibraryTests
{
    private const string Route = "/api/material-library";
    /// <summary>
    /// Later asserts compare installed and served files with these exact bytes.
    /// </summary>
    private static readonly byte[] Oak = LibraryData.Png(160, 110, 60, 255);

    private static string TextureManifest => JsonSerializer.Serialize(new
    {
        library = "Test textures",
        pack_version = "1.2.0",
        assets = new object[]
        {
            new { id = "oak", name = "Oak", category = "wood", prompt = "oak planks", tags = new[] { "wood" }, size = "2 x 1 m", files = new[] { new { path = "libraries/textures/oak.png" } } },
            new { id = "slate", name = "Slate", category = "stone", prompt = "slate", tags = new[] { "stone" }, size = "1 x 1 m", files = new[] { new { path = "libraries/textures/slate.png" } } },
        },
    });

    /// <summary>
    /// The archive paths match the file paths in the manifest, so both assets are kept.
    /// </summary>
    private static byte[] TextureZip() => LibraryData.Zip(
        ("texture-manifest.json", Encoding.UTF8.GetBytes(TextureManifest)),
        ("libraries/textures/oak.png", Oak),
        ("libraries/textures/slate.png", LibraryData.Png(70, 80, 90, 255)));

    /// <summary>
    /// The tests share one AppData folder, so each one reinstalls the library instead of relying on
    /// an earlier test's install.
    /// </summary>
    private static void InstallTextures() => Assert.True(MaterialLibraryInstaller.InstallFromArchiveBytes(TextureZip()).Success);

    [Fact]
    public async Task Install_from_storage_installs_the_latest_release_beside_the_models()
    {
        // Without an idToken the request is refused before any storage is read.
        var (_, missing) = await PluginHost.PostJsonAsync(Route, "{\"action\":\"installFromStorage\",\"storageBucket\":\"b\"}");
        Assert.Equal("missing_credentials", missing.GetProperty("error").GetProperty("code").GetString());

        // A model folder and manifest are placed beside the textures to check that installing
        // textures leaves them in place.
        Directory.CreateDirectory(Path.Combine(LibraryData.Assets, "models"));
        File.WriteAllText(Path.Combine(LibraryData.Assets, "model-manifest.json"), "{}");
        using var storage = new LocalStorage(new()
        {
            ["b.appspot.com/assets/latest.json"] = Encoding.UTF8.GetBytes("{\"textures\":{\"version\":\"1.2.0\",\"path\":\"assets/textures-1.2.0.zip\"}}"),
            ["b.appspot.com/assets/textures-1.2.0.zip"] = TextureZip(),
        });
        var (_, body) = await PluginHost.PostJsonAsync(Route, "{\"action\":\"installFromStorage\",\"storageBucket\":\"gs://b.appspot.com/x\",\"idToken\":\"any\"}");

        var data = LibraryData.Data(body);
        Assert.Equal("1.2.0", data.GetProperty("installedVersion").GetString());
        Assert.Equal("1.2.0", data.GetProperty("remoteVersion").GetString());
        Assert.Equal("assets/textures-1.2.0.zip", data.GetProperty("remotePath").GetString());
        Assert.Equal(2, data.GetProperty("assetCount").GetInt32());
        Assert.Equal(Oak, File.ReadAllBytes(Path.Combine(LibraryData.Assets, "libraries", "textures", "oak.png")));
        Assert.True(File.Exists(Path.Combine(LibraryData.Assets, "model-manifest.json")));
    }

    [Fact]
    public async Task List_shows_the_installed_textures()
    {
        // The library is removed first, so the not-installed message can be seen.
        if (Directory.Exists(LibraryData.Assets))
            Directory.Delete(LibraryData.Assets, true);
        var (_, empty) = await PluginHost.GetJsonAsync(Route);
        // The reply is still ok true, since Data asserts that; the missing library is reported
        // inside data.
        Assert.Equal("Texture library is not installed.", LibraryData.Data(empty).GetProperty("error").GetString());

        InstallTextures();
        var (_, body) = await PluginHost.GetJsonAsync(Route);

        var data = LibraryData.Data(body);
        Assert.Equal("Test textures", data.GetProperty("library").GetString());
        var assets = data.GetProperty("assets").EnumerateArray().ToArray();
        Assert.Equal(new[] { "oak", "slate" }, assets.Select(a => a.GetProperty("id").GetString()));
        // Paths are given relative to AppData, with "Assets/" and forward slashes.
        Assert.Equal("Assets/libraries/textures/oak.png", assets[0].GetProperty("previewPath").GetString());
        Assert.Equal("2 x 1 m", assets[0].GetProperty("size").GetString());
    }

    [Theory]
    [InlineData("Assets/libraries/textures/oak.png", 200)]
    [InlineData("Assets/texture-manifest.json", 415)]
    [InlineData("Assets/libraries/textures/none.png", 404)]
    [InlineData("../../oak.png", 404)]
    [InlineData("", 404)]
    public async Task File_route_serves_images_inside_assets_only(string path, int expected)
    {
        InstallTextures();
        var (status, bytes, response) = await PluginHost.GetBytesAsync("/api/material-library/file?path=" + Uri.EscapeDataString(path));

        Assert.Equal(expected, status);
        if (expected == 200)
        {
            Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(Oak, bytes);
        }
    }

    [Fact]
    public async Task Create_material_adds_one_render_material_per_texture()
    {
        InstallTextures();
        using var active = new ActiveDoc(RhinoDoc.CreateHeadless(null));

        // The id is trimmed and matched without regard to case. The second call finds the material
        // made by the first, so exactly one render material exists.
        var first = LibraryData.Data((await PluginHost.PostJsonAsync(Route, "{\"action\":\"createMaterial\",\"textureId\":\" OAK \"}")).Body);
        var second = LibraryData.Data((await PluginHost.PostJsonAsync(Route, "{\"action\":\"createMaterial\",\"textureId\":\"oak\"}")).Body);

        Assert.False(first.GetProperty("alreadyExists").GetBoolean());
        Assert.True(second.GetProperty("alreadyExists").GetBoolean());
        Assert.Equal("Oak", first.GetProperty("materialName").GetString());
        Assert.Equal("Assets/libraries/textures/oak.png", first.GetProperty("texturePath").GetString());
        var material = Assert.Single(active.Doc.RenderMaterials);
        Assert.Equal(material.Id.ToString(), first.GetProperty("materialId").GetString());
        Assert.Equal(material.Id.ToString(), second.GetProperty("materialId").GetString());
    }

    [Fact]
    public async Task Assign_material_sets_the_layer_material_and_the_objects_mapping()
    {
        InstallTextures();
        using var active = new ActiveDoc(RhinoDoc.CreateHeadless(null));
        var layerIndex = active.Doc.Layers.Add(new Layer { Name = "Walls" });
        var layerId = active.Doc.Layers[layerIndex].Id;
        var objectId = active.Doc.Objects.Add(new Surface(new[] { new Point3d(0, 0, 0), new Point3d(1, 1, 0) }),
            new ObjectAttributes { LayerIndex = layerIndex, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = 3 });
        var materialId = LibraryData.Data((await PluginHost.PostJsonAsync(Route, "{\"action\":\"createMaterial\",\"textureId\":\"oak\"}")).Body)
            .GetProperty("materialId").GetString();

        var (_, body) = await PluginHost.PostJsonAsync(Route,
            $"{{\"action\":\"assignMaterial\",\"materialId\":\"{materialId}\",\"layerIds\":[\"{layerId}\",\"{layerId}\"],\"applyMapping\":true,\"textureId\":\"oak\"}}");

        var data = LibraryData.Data(body);
        Assert.Equal(1, data.GetProperty("assignedLayerCount").GetInt32());
        Assert.Equal(1, data.GetProperty("updatedObjectMaterialCount").GetInt32());
        Assert.Equal(1, data.GetProperty("mappedObjectCount").GetInt32());
        Assert.Equal(materialId, active.Doc.Layers.FindId(layerId)!.RenderMaterial!.Id.ToString());
        var attributes = active.Doc.Objects.FindId(objectId)!.Attributes;
        // The object had its own material, index 3. It is switched to its layer's material with
        // index -1, so the layer's new material shows on it.
        Assert.Equal(ObjectMaterialSource.MaterialFromLayer, attributes.MaterialSource);
        Assert.Equal(-1, attributes.MaterialIndex);
    }

    [Theory]
    [InlineData("{\"action\":\"assignMaterial\",\"materialId\":\"abc\"}", "invalid_material_id")]
    [InlineData("{\"action\":\"assignMaterial\",\"materialId\":\"8f0a6a47-5d7a-4c39-9d29-3f1f7d2a0b11\",\"layerIds\":[\" \"]}", "missing_layer_selection")]
    [InlineData("{\"action\":\"assignMaterial\",\"materialId\":\"8f0a6a47-5d7a-4c39-9d29-3f1f7d2a0b11\",\"layerIds\":[\"x\"],\"applyMapping\":true}", "missing_texture_id")]
    [InlineData("{\"action\":\"assignMaterial\",\"materialId\":\"8f0a6a47-5d7a-4c39-9d29-3f1f7d2a0b11\",\"layerIds\":[\"x\"]}", "assign_material_failed")]
    [InlineData("{\"action\":\"createMaterial\",\"textureId\":\"walnut\"}", "texture_not_found")]
    [InlineData("{\"action\":\"paint\"}", "unsupported_action")]
    public async Task Actions_refuse_bad_input(string json, string code)
    {
        InstallTextures();
        var (status, body) = await PluginHost.PostJsonAsync(Route, json);

        // Refusals come back as HTTP 200 with ok false and an error code, not as an HTTP error
        // status.
        Assert.Equal(200, status);
        Assert.False(body.GetProperty("ok").GetBoolean());
        Assert.Equal(code, body.GetProperty("error").GetProperty("code").GetString());
    }

    [Theory]
    [InlineData("2 x 1 m", 2.0, 1.0)]
    [InlineData("0 x 1 m", 0.0, 0.0)]
    [InlineData("2 x 1", 0.0, 0.0)]
    public void Texture_size_is_read_in_metres(string size, double width, double height)
    {
        var ok = MaterialLibrarySizeParser.TryParseSizeInMeters(size, out var w, out var h);

        Assert.Equal(width > 0, ok);
        if (ok)
            Assert.Equal((width, height), (w, h));
    }

    [Fact]
    public void Manifest_keeps_only_assets_whose_file_lies_inside_assets()
    {
        InstallTextures();
        // The outside file exists, so "away" can only be dropped because its path leaves Assets.
        File.WriteAllBytes(Path.Combine(PluginHost.AppData, "outside.png"), Oak);
        Assert.True(MaterialLibraryManifest.TryParse(
            "{\"Assets\":[{\"id\":\" oak \",\"tags\":null,\"files\":[{\"path\":\"libraries\\\\textures\\\\oak.png\"}]}," +
            "{\"id\":\"away\",\"files\":[{\"path\":\"../outside.png\"}]},{\"id\":\"gone\",\"files\":[{\"path\":\"x.png\"}]},{\"id\":\"bare\"},{\"files\":[{\"path\":\"libraries/textures/oak.png\"}]}]}",
            out var manifest, out _));

        Assert.True(MaterialLibraryCatalog.TryBuildTextureAssets(manifest, out var assets, out _));
        var asset = Assert.Single(assets);
        // With no name given, the name falls back to the id.
        Assert.Equal(("oak", "oak", "Assets/libraries/textures/oak.png"), (asset.Id, asset.Name, asset.TexturePath));
        // The lookup ignores case.
        Assert.True(manifest.TryResolveTextureAsset("OAK", out _, out _));
        Assert.False(manifest.TryResolveTextureAsset("bare", out _, out var error));
        Assert.Equal("Texture file is missing in manifest.", error);
        Assert.False(MaterialLibraryManifest.TryParse("null", out _, out _));
    }

    [Fact]
    public void Texture_install_without_a_manifest_keeps_the_installed_library()
    {
        InstallTextures();

        var result = MaterialLibraryInstaller.InstallFromArchiveBytes(LibraryData.Zip(("libraries/textures/new.png", Oak)));

        // The existing manifest is kept, and no "Assets.__*" staging folder is left behind.
        Assert.Equal((false, "Texture manifest is missing from archive."), (result.Success, result.Error));
        Assert.True(File.Exists(Path.Combine(LibraryData.Assets, "texture-manifest.json")));
        Assert.Empty(Directory.GetDirectories(PluginHost.AppData, "Assets.__*"));
    }

    [Theory]
    [InlineData(false, "libraries/a.png", true)]
    [InlineData(true, "libraries/a.png", true)]
    [InlineData(false, "../escaped.png", false)]
    [InlineData(true, "libraries/../../escaped.png", false)]
    public void Archives_extract_inside_the_target_only(bool tarZst, string entry, bool ok)
    {
        var root = Path.Combine(Path.GetTempPath(), "rb-extract-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(root, "in");
        (string, byte[])[] entries = [("texture-manifest.json", "{}"u8.ToArray()), ("@PaxHeader", "x"u8.ToArray()), (entry, Oak)];
        var archive = tarZst ? LibraryData.TarZst(entries) : LibraryData.Zip(entries);

        // One escaping entry fails the whole extraction, and nothing is written to the folder
        // above the target.
        var extracted = LibraryArchiveExtractor.TryExtractArchiveStream(new MemoryStream(archive), target, out var error);

        Assert.Equal(ok, extracted);
        Assert.False(File.Exists(Path.Combine(root, "escaped.png")));
        if (ok)
        {
            Assert.Equal(Oak, File.ReadAllBytes(Path.Combine(target, "libraries", "a.png")));
            Assert.Equal(!tarZst, File.Exists(Path.Combine(target, "@PaxHeader")));
        }
        else
        {
            Assert.StartsWith("Archive entry is outside destination", error);
        }

        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData("{\"textures\":{\"version\":\"3\",\"path\":\"assets/t.zip\"}}", "https://firebasestorage.googleapis.com/v0/b/b/o/assets%2Ft.zip?alt=media", null)]
    [InlineData("{\"textures\":{\"version\":\"3\",\"path\":\"/dist/t.zip\"}}", "https://firebasestorage.googleapis.com/v0/b/b/o/assets%2Ft.zip?alt=media", null)]
    [InlineData("{\"textures\":{\"version\":\"3\",\"path\":\"t.zip\"}}", "https://firebasestorage.googleapis.com/v0/b/b/o/assets%2Ft.zip?alt=media", null)]
    [InlineData("{\"textures\":{\"version\":\"3\",\"path\":\"gs://other/x/t.zip\"}}", "https://firebasestorage.googleapis.com/v0/b/other/o/x%2Ft.zip?alt=media", null)]
    [InlineData("{\"textures\":{\"version\":\"3\",\"path\":\"https://cdn.example/t.zip\"}}", "https://cdn.example/t.zip", null)]
    [InlineData("{\"textures\":{\"version\":\"3\",\"path\":\"https://cdn.example/t.zip\"}}", "https://cdn.example/other.zip", "Unable to download archive. Tried 1 candidate URL(s).")]
    [InlineData("{\"models\":{\"version\":\"3\",\"path\":\"m.zip\"}}", "", "Latest metadata is missing 'textures'.")]
    [InlineData("{\"textures\":{\"version\":\" \",\"path\":\"t.zip\"}}", "", "Latest metadata 'textures' is invalid.")]
    [InlineData(null, "", "Unable to download latest metadata. Tried 2 candidate URL(s).")]
    public async Task Latest_release_resolves_the_archive_address(string? latest, string archiveUrl, string? error)
    {
        var served = new Dictionary<string, byte[]> { [archiveUrl] = Oak };
        // latest.json is served only at the second address, so a success here also shows the
        // fallback after the first one answers 404.
        if (latest != null)
            served["https://storage.googleapis.com/b/assets/latest.json"] = Encoding.UTF8.GetBytes(latest);
        var handler = new RecordingHandler(served);
        var resolver = new FirebaseStorageLatestReleaseResolver(new SaveFilesRemoteDownloadClient(handler));

        var result = await resolver.DownloadLatestArchiveAsync("textures", "gs://b", "tok", 1 << 20, 1 << 20, CancellationToken.None);

        Assert.Equal(error == null, result.Ok);
        if (error == null)
            Assert.Equal(Oak, result.ArchiveBytes);
        else
            Assert.StartsWith(error, result.Error);
        // The first request always goes to latest.json at the first address, carrying the token as
        // "Firebase tok".
        Assert.Equal(("https://firebasestorage.googleapis.com/v0/b/b/o/assets%2Flatest.json?alt=media", "Firebase tok"), handler.Requests[0]);
        // The token is never sent to the third-party host.
        Assert.All(handler.Requests.Where(r => r.Url.Contains("cdn.example")), r => Assert.Null(r.Authorization));
    }

    /// <summary>Answers from a table of URLs (404 otherwise) and records each request with its Authorization.</summary>
    private sealed class RecordingHandler(Dictionary<string, byte[]> served) : HttpMessageHandler
    {
        internal List<(string Url, string? Authorization)> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests are looked up by absolute URI, so the keys in served must be written in
            // that escaped form.
            var url = request.RequestUri!.AbsoluteUri;
            Requests.Add((url, request.Headers.Authorization?.ToString()));
            return Task.FromResult(served.TryGetValue(url, out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}

/// <summary>Library test data made in code: PNG images, zip and tar.zst archives, and the reply envelope.</summary>
internal static class LibraryData
{
    internal static string Assets => Path.Combine(PluginHost.AppData, "Assets");

    internal static JsonElement Data(JsonElement body)
    {
        Assert.True(body.GetProperty("ok").GetBoolean(), body.ToString());
        return body.GetProperty("data");
    }

    internal static byte[] Png(byte r, byte g, byte b, byte a)
    {
        // Each image is a solid 2 by 2 block, so different colours give different bytes.
        using var image = new Image<Rgba32>(2, 2, new Rgba32(r, g, b, a));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    internal static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in entries)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        }

        // ZipArchive writes its central directory when disposed, so the bytes are read only after
        // the inner block has closed.
        return stream.ToArray();
    }

    internal static byte[] TarZst(params (string Name, byte[] Bytes)[] entries)
    {
        using var tar = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed. Disposing the writer
        // first adds the end-of-archive blocks before the bytes are compressed.
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            foreach (var (name, bytes) in entries)
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(bytes) });
        }

        return new ZstdSharp.Compressor().Wrap(tar.ToArray()).ToArray();
    }
}
