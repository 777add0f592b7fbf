/*
 * Tests the output-folder endpoints of the plug-in's web server and two of their helpers. The
 * endpoints cover setting and reading the machine or document folder, asking for it on the
 * console, paging the image list, reading image sizes, streaming a file and handing it to the
 * desktop opener. Each test takes an OutputFolder, which makes a new headless document active and
 * gives it a unique folder under ConfigHome. It also blanks the machine folder setting, and
 * disposing puts the previous document and setting back. OutputFolder.Image writes real encoded
 * images with a chosen write time, which the listing order and size reading depend on.
 */
using System.Text.Json;
using Rhino;
using Rhino.StandIn;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web.Api;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static RhinoBanana.Tests.LibraryData;

namespace RhinoBanana.Tests;

/// <summary>
/// A new active document whose output folder is a new temporary folder (or none); disposing puts
/// back the previous document and machine folder.
/// </summary>
internal sealed class OutputFolder : IDisposable
{
    private const string MachineKey = RhinoHostConstants.PluginSettingsKeys.MachineOutputDir;
    /// <summary>
    /// Field initializers run before the constructor body, so this document is already active when
    /// the constructor writes the document key; ActiveDoc also starts the plug-in first.
    /// </summary>
    private readonly ActiveDoc _active = new(RhinoDoc.CreateHeadless(null));
    private readonly string _previousMachineDir;

    internal OutputFolder(bool set = true)
    {
        // The machine folder is saved and then blanked so that only the document key, or nothing,
        // decides what the endpoints see; Dispose writes the saved value back.
        _previousMachineDir = RhinoBananaPlugIn.Instance!.Settings.GetString(MachineKey, string.Empty);
        RhinoBananaPlugIn.Instance.Settings.SetString(MachineKey, string.Empty);
        // With set false the folder is neither created nor stored, so a test can drive both
        // through the API.
        if (set)
        {
            Directory.CreateDirectory(Dir);
            Doc.Strings.SetString(RhinoHostConstants.DocKeys.OutputDir, Dir);
        }
    }

    internal RhinoDoc Doc => _active.Doc;

    /// <summary>
    /// The GUID in "N" form makes the folder name unique per instance; an auto-property
    /// initializer, so Dir is already set when the constructor uses it.
    /// </summary>
    internal string Dir { get; } = Path.Combine(PluginHost.ConfigHome, "out-" + Guid.NewGuid().ToString("N"));

    /// <summary>Writes a real image (format from the extension) of the given size, last written at the given time.</summary>
    internal static string Image(string path, int width, int height, DateTime? written = null)
    {
        // Creates any missing parent folders, which is how paths such as Dir + "2/x.png" get a
        // sibling folder whose name starts with Dir's text.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var image = new Image<Rgba32>(width, height, new Rgba32(200, 60, 40)))
        {
            // ImageSharp picks the encoder from the extension, so ".png" and ".jpg" give real
            // files of those formats; the using block closes the file before the write time is
            // set, so no later write moves it.
            image.Save(path);
        }

        // A null time means now; the listing test backdates one file to control the order.
        File.SetLastWriteTimeUtc(path, written ?? DateTime.UtcNow);
        return path;
    }

    public void Dispose()
    {
        // The previous active document comes back first, then the saved machine folder.
        _active.Dispose();
        RhinoBananaPlugIn.Instance!.Settings.SetString(MachineKey, _previousMachineDir);
    }
}

public class OutputFolderTests
{
    [Fact]
    public async Task Output_dir_is_set_for_the_machine_or_the_document_and_read_back()
    {
        using var folder = new OutputFolder(set: false);
        var machineDir = Path.Combine(folder.Dir, "machine");

        // The folder is sent with a trailing slash and does not exist yet; the endpoint creates
        // it, and the read back expects it without the slash.
        var (status, body) = await PluginHost.PostJsonAsync("/api/doc/output-dir", Json(new { outputDir = machineDir + "/", scope = "machine" }));
        Assert.Equal(200, status);
        Assert.True(Directory.Exists(machineDir));
        Assert.Equal("machine", Data(body).GetProperty("outputDirSource").GetString());
        var (_, read) = await PluginHost.GetJsonAsync("/api/doc/output-dir");
        Assert.Equal(machineDir, Data(read).GetProperty("outputDir").GetString());

        (_, body) = await PluginHost.PostJsonAsync("/api/doc/output-dir", Json(new { outputDir = folder.Dir, scope = "document" }));
        // Document scope goes into the document's strings, while the response still reports the
        // machine folder alongside the document override.
        Assert.Equal(folder.Dir, folder.Doc.Strings.GetValue(RhinoHostConstants.DocKeys.OutputDir));
        Assert.Equal("document", Data(body).GetProperty("outputDirSource").GetString());
        Assert.Equal(machineDir, Data(body).GetProperty("machineOutputDir").GetString());
        Assert.True(Data(body).GetProperty("usingDocumentOverride").GetBoolean());
    }

    [Fact]
    public async Task Browse_output_dir_asks_on_the_console_and_stores_the_typed_folder_or_cancels()
    {
        using var folder = new OutputFolder(set: false);
        // The first typed line answers the first browse; the empty second line answers the second
        // browse, which then reports canceled.
        Host.Input = new StringReader(folder.Dir + "\n\n");

        var (_, picked) = await PluginHost.PostJsonAsync("/api/doc/browse-output-dir", "{\"scope\":\"machine\"}");
        var (_, canceled) = await PluginHost.PostJsonAsync("/api/doc/browse-output-dir", "{\"scope\":\"machine\"}");

        Assert.Contains("Select RhinoBanana machine output folder", PluginHost.Console.ToString());
        Assert.False(Data(picked).GetProperty("canceled").GetBoolean());
        Assert.Equal(folder.Dir, Data(picked).GetProperty("outputDir").GetString());
        Assert.True(Directory.Exists(folder.Dir));
        Assert.True(Data(canceled).GetProperty("canceled").GetBoolean());
        // Canceling leaves the machine setting at the folder picked first.
        Assert.Equal(folder.Dir, RhinoBananaPlugIn.Instance!.Settings.GetString(RhinoHostConstants.PluginSettingsKeys.MachineOutputDir, ""));
    }

    [Fact]
    public async Task Output_images_pages_web_images_newest_first()
    {
        using var folder = new OutputFolder();
        // Backdated by an hour, so the older file sorts last even though its name sorts first.
        var older = OutputFolder.Image(Path.Combine(folder.Dir, "older.png"), 4, 4, DateTime.UtcNow.AddHours(-1));
        var newer = OutputFolder.Image(Path.Combine(folder.Dir, "newer.jpg"), 4, 4);
        // Not an image, so the total stays 2.
        File.WriteAllText(Path.Combine(folder.Dir, "notes.txt"), "x");

        var (_, first) = await PluginHost.GetJsonAsync("/api/doc/output-images?limit=1");
        var (_, second) = await PluginHost.GetJsonAsync("/api/doc/output-images?offset=1&limit=1");
        // Offset 9 is past the two images and comes back as 2, limit 100 comes back as 48, and the
        // page is empty.
        var (_, clamped) = await PluginHost.GetJsonAsync("/api/doc/output-images?offset=9&limit=100");

        Assert.Equal(2, Data(first).GetProperty("total").GetInt32());
        Assert.Equal(newer, Data(first).GetProperty("files")[0].GetProperty("path").GetString());
        Assert.Equal(older, Assert.Single(Data(second).GetProperty("files").EnumerateArray()).GetProperty("path").GetString());
        Assert.Equal(2, Data(clamped).GetProperty("offset").GetInt32());
        Assert.Equal(48, Data(clamped).GetProperty("limit").GetInt32());
        Assert.Empty(Data(clamped).GetProperty("files").EnumerateArray());
    }

    [Fact]
    public async Task Output_image_meta_reads_real_sizes_of_images_in_the_folder_only()
    {
        using var folder = new OutputFolder();
        var wide = OutputFolder.Image(Path.Combine(folder.Dir, "wide.png"), 64, 32);
        var tall = OutputFolder.Image(Path.Combine(folder.Dir, "tall.png"), 20, 40);
        // The sibling folder "Dir2" shares Dir's text as a prefix, so the test checks containment
        // by folder rather than by string start.
        var outside = OutputFolder.Image(folder.Dir + "2/outside.png", 8, 8);

        var (_, body) = await PluginHost.PostJsonAsync("/api/doc/output-image-meta", Json(new { paths = new[] { wide, tall, outside } }));

        // Comparing tuples as a sequence checks each path's own width and height, their order, and
        // that the outside path is dropped.
        var items = Data(body).GetProperty("items").EnumerateArray()
            .Select(i => (i.GetProperty("path").GetString(), i.GetProperty("width").GetInt32(), i.GetProperty("height").GetInt32()));
        Assert.Equal(new (string?, int, int)[] { (wide, 64, 32), (tall, 20, 40) }, items);
    }

    [Fact]
    public async Task File_streams_an_image_of_the_folder_and_nothing_outside_it()
    {
        using var folder = new OutputFolder();
        var inside = OutputFolder.Image(Path.Combine(folder.Dir, "a.png"), 3, 3);
        var outside = OutputFolder.Image(folder.Dir + "2/a.png", 3, 3);

        // GetBytesAsync sends no trust headers by default, so this GET is served without them.
        var (status, bytes, response) = await PluginHost.GetBytesAsync("/api/file?path=" + Uri.EscapeDataString(inside));
        var (outsideStatus, _, _) = await PluginHost.GetBytesAsync("/api/file?path=" + Uri.EscapeDataString(outside));

        Assert.Equal(200, status);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(File.ReadAllBytes(inside), bytes);
        // A file outside the output folder answers 404.
        Assert.Equal(404, outsideStatus);
    }

    [Theory]
    [InlineData("/api/open-file", "a.png")]
    [InlineData("/api/reveal-file", "")]
    public async Task Open_and_reveal_hand_the_file_to_the_desktop(string route, string expectedName)
    {
        using var folder = new OutputFolder();
        var image = OutputFolder.Image(Path.Combine(folder.Dir, "a.png"), 3, 3);
        var bin = folder.Dir + "-bin";
        var record = Path.Combine(bin, "xdg-open.txt");
        Directory.CreateDirectory(bin);
        // A shell script named xdg-open that writes its first argument to the record file, so the
        // test can see what the endpoint launched.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > \"{record}\"\n");
        // SetUnixFileMode is unsupported on Windows, so the execute bit is set only elsewhere.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first on PATH, with ':' as separator, makes the recording script win over
        // any system opener.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var (status, body) = await PluginHost.PostJsonAsync(route, Json(new { path = image }));
            // An empty path is refused with 400 and code invalid_path.
            var (blankStatus, blank) = await PluginHost.PostJsonAsync(route, "{\"path\":\"\"}");

            Assert.Equal(200, status);
            Assert.True(body.GetProperty("ok").GetBoolean());
            // The opener runs in its own process after the response returns, so the record is
            // polled up to 100 times 50 ms, about 5 seconds.
            for (var i = 0; i < 100 && !File.Exists(record); i++)
            {
                await Task.Delay(50);
            }

            // Open passes the file itself; reveal, with an empty name, passes the containing
            // folder, since Path.Combine(dir, "") is dir.
            Assert.Equal(Path.Combine(folder.Dir, expectedName).TrimEnd('/'), File.ReadAllText(record).Trim());
            Assert.Equal(400, blankStatus);
            Assert.Equal("invalid_path", blank.GetProperty("error").GetProperty("code").GetString());
        }
        finally
        {
            // PATH is put back even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Theory]
    [InlineData(null, "document")]
    [InlineData(" Document ", "document")]
    [InlineData("machin", "machine")]
    public void Scope_defaults_to_document_and_anything_else_is_machine(string? scope, string expected)
    {
        // Null and " Document " both give document, so the value is trimmed and matched without
        // case; "machin" shows any other text becomes machine rather than being matched by prefix.
        Assert.Equal(expected, RhinoOutputDirectoryResolver.NormalizeScope(scope));
    }

    [Theory]
    [InlineData("a.png", null)]
    [InlineData("file://{dir}/a.png", null)]
    [InlineData("missing.png", "output_file_not_found")]
    [InlineData("notes.txt", "invalid_path")]
    [InlineData("{dir}2/a.png", "invalid_path")]
    [InlineData("https://example.com/a.png", "invalid_path")]
    public void Only_existing_images_inside_the_output_folder_pass(string path, string? expectedError)
    {
        // One fixed folder shared by every case of this theory; the files are rewritten each time.
        var dir = Path.Combine(PluginHost.ConfigHome, "paths", "out");
        OutputFolder.Image(Path.Combine(dir, "a.png"), 1, 1);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        OutputFolder.Image(dir + "2/a.png", 1, 1);
        path = path.Replace("{dir}", dir);
        // Bare names are joined to the folder, while anything with a '/' (the sibling path, both
        // URLs) is passed as typed.
        var candidate = path.Contains('/') ? path : Path.Combine(dir, path);

        var normalized = DocumentFileHelper.NormalizeOutputFilePath(candidate, dir, true, out var errorCode, out _);

        Assert.Equal(expectedError, errorCode);
        Assert.Equal(expectedError == null ? Path.Combine(dir, "a.png") : null, normalized);
    }

    internal static string Json(object value) => JsonSerializer.Serialize(value);
}
