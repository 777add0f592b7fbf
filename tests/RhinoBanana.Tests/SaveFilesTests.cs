/*
 * Tests the save-files route, which turns each source string into an image in the configured
 * output folder. Sources can be a data URL, file URI, storage URL, local path or bare base64.
 * Route tests wrap an OutputFolder scope, send JSON built by Json and read results through Data. A
 * repeated request id replays the first successful save. The unit tests pin SaveFilesNaming's
 * title cleaning and collision suffixes, which strategy claims each source, which remote hosts may
 * be downloaded from, and the order in which credentials are offered.
 */
using System.Text.RegularExpressions;
using RhinoBanana.Adapters.Web.Api.SaveFiles;
using Xunit;
using static RhinoBanana.Tests.LibraryData;
using static RhinoBanana.Tests.OutputFolderTests;

namespace RhinoBanana.Tests;

public class SaveFilesTests
{
    /// <summary>
    /// Environment variable naming an extra allowed storage origin; the last theory sets it and
    /// restores the previous value.
    /// </summary>
    private const string StorageVariable = "RHINOBANANA_STORAGE_URL";

    [Fact]
    public async Task Save_files_writes_each_source_under_the_prompt_name_and_replays_a_repeated_request()
    {
        using var folder = new OutputFolder();
        // Sources are written to a sibling -src folder so only saved outputs land in folder.Dir.
        var png = OutputFolder.Image(folder.Dir + "-src/a.png", 5, 5);
        var jpeg = OutputFolder.Image(folder.Dir + "-src/b.jpg", 6, 6);
        // The object name gen/c.png appears URL-encoded as gen%2Fc.png in the request URL below.
        using var storage = new LocalStorage(new() { ["bucket/gen/c.png"] = File.ReadAllBytes(png) });
        var request = Json(new
        {
            files = new[]
            {
                "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(png)),
                new Uri(jpeg).AbsoluteUri,
                $"{storage.Url}v0/b/bucket/o/gen%2Fc.png?alt=media&token=t"
            },
            promptTitle = "Chair test",
            requestId = Guid.NewGuid().ToString()
        });

        var (_, first) = await PluginHost.PostJsonAsync("/api/save-files", request);
        // The same requestId is sent twice; the second answer replays the first file list. The
        // count of three files and the single storage request show nothing was written or
        // downloaded again.
        var (_, again) = await PluginHost.PostJsonAsync("/api/save-files", request);

        var files = Data(first).GetProperty("files").EnumerateArray().Select(f => f.GetString()!).ToArray();
        Assert.Equal(new[] { ".png", ".jpg", ".png" }, files.Select(Path.GetExtension));
        // Names are RB, the title and a timestamp with seven fractional digits; two saves in the
        // same tick get a (2) suffix instead of overwriting.
        Assert.All(files, f => Assert.Matches(new Regex(@"^RB Chair test \d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d\.\d{7}( \(2\))?\.(png|jpg)$"), Path.GetFileName(f)));
        // The output folder holds exactly the returned files.
        Assert.Equal(files.Order(), Directory.GetFiles(folder.Dir).Order());
        Assert.Equal(File.ReadAllBytes(jpeg), File.ReadAllBytes(files[1]));
        Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(files[2]));
        Assert.Equal(files, Data(again).GetProperty("files").EnumerateArray().Select(f => f.GetString()!));
        Assert.Equal(3, Directory.GetFiles(folder.Dir).Length);
        Assert.Single(storage.Requests);
    }

    [Fact]
    public async Task Save_files_reports_a_bad_source_and_asks_for_a_folder_when_none_is_set()
    {
        using (new OutputFolder())
        {
            // nope matches no known source form.
            var (status, body) = await PluginHost.PostJsonAsync("/api/save-files", "{\"files\":[\"nope\"]}");

            Assert.Equal(200, status);
            var error = body.GetProperty("error");
            Assert.Equal("save_files_failed", error.GetProperty("code").GetString());
            // With every source failing, the error message is the first warning, ending with the
            // failed source.
            Assert.EndsWith(": nope", error.GetProperty("message").GetString());
            Assert.Equal(error.GetProperty("message").GetString(), error.GetProperty("details").GetProperty("warnings")[0].GetString());
        }

        // With no output folder configured, the route asks for one instead of saving.
        using (new OutputFolder(set: false))
        {
            var (_, body) = await PluginHost.PostJsonAsync("/api/save-files", "{\"files\":[\"nope\"]}");
            Assert.Equal("Please select output folder for the model.", body.GetProperty("error").GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task Concurrent_requests_with_one_id_save_once_but_a_failed_id_is_tried_again()
    {
        using var folder = new OutputFolder();
        var dataUrl = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(OutputFolder.Image(folder.Dir + "-src/a.png", 2, 2)));
        var id = Guid.NewGuid().ToString();
        // This first use of the id fails, and the failure is not remembered, so the later requests
        // still save.
        var (_, failed) = await PluginHost.PostJsonAsync("/api/save-files", Json(new { files = new[] { "nope" }, requestId = id }));

        // Three concurrent requests share the id once the leading space is trimmed; only one file
        // is written, and all three answers name it.
        var saves = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => PluginHost.PostJsonAsync("/api/save-files", Json(new { files = new[] { dataUrl }, requestId = " " + id }))));

        Assert.False(failed.GetProperty("ok").GetBoolean());
        var saved = Assert.Single(Directory.GetFiles(folder.Dir));
        Assert.All(saves, s => Assert.Equal(saved, Data(s.Body).GetProperty("files")[0].GetString()));
    }

    [Fact]
    public async Task Local_paths_are_kept_inside_the_folder_copied_from_outside_and_bare_base64_is_decoded()
    {
        using var folder = new OutputFolder();
        var inside = OutputFolder.Image(Path.Combine(folder.Dir, "inside.png"), 3, 3);
        var outside = OutputFolder.Image(folder.Dir + "-src/outside.png", 3, 3);
        var base64 = Convert.ToBase64String(File.ReadAllBytes(OutputFolder.Image(folder.Dir + "-src/large.png", 300, 200)));
        var text = folder.Dir + "-src/notes.txt";
        File.WriteAllText(text, "not an image");

        // A file already in the folder is returned as is, the outside file is copied in, and bare
        // base64 is decoded. The text file is refused with a warning, and the blank entry is
        // skipped without one, giving three files and a single warning.
        var (_, body) = await PluginHost.PostJsonAsync("/api/save-files", Json(new { files = new[] { inside, outside, base64, text, " " } }));

        var files = Data(body).GetProperty("files").EnumerateArray().Select(f => f.GetString()!).ToArray();
        Assert.Equal(inside, files[0]);
        Assert.Equal(File.ReadAllBytes(outside), File.ReadAllBytes(files[1]));
        Assert.Equal(Convert.FromBase64String(base64), File.ReadAllBytes(files[2]));
        Assert.Equal(3, files.Length);
        Assert.Equal("Only local image files can be saved.", Assert.Single(Data(body).GetProperty("warnings").EnumerateArray()).GetString());
    }

    [Theory]
    [InlineData("Chair test", "RB Chair test")]
    [InlineData("rb  chair/\ttest. ", "rb chair--test")]
    [InlineData(" . ", "RB Prompt")]
    [InlineData(null, "RB Prompt")]
    public void Names_come_from_the_cleaned_title_and_time_and_never_overwrite(string? title, string expectedBase)
    {
        var dir = Directory.CreateDirectory(Path.Combine(PluginHost.ConfigHome, "naming-" + Guid.NewGuid().ToString("N"))).FullName;
        // Six ticks appear as the seventh fractional digit: 03.04.05.0000006.
        var time = new DateTime(2024, 1, 2, 3, 4, 5).AddTicks(6);
        // A title is prefixed with RB unless it already starts with rb in any case. Runs of spaces
        // collapse, slash and tab each become a dash, and trailing dots and spaces are trimmed. A
        // title that cleans to nothing, or null, gives RB Prompt.
        var safeTitle = SaveFilesNaming.SanitizePromptTitle(title);

        var first = SaveFilesNaming.BuildOutputFilePath(dir, "jpg", safeTitle, time);
        File.WriteAllText(first, "");
        // An empty extension falls back to png; jpg without a dot and .png with one are both
        // accepted.
        var second = SaveFilesNaming.BuildOutputFilePath(dir, "", safeTitle, time);
        File.WriteAllText(second, "");

        Assert.Equal(expectedBase + " 2024-01-02 03.04.05.0000006.jpg", Path.GetFileName(first));
        Assert.Equal(expectedBase + " 2024-01-02 03.04.05.0000006.png", Path.GetFileName(second));
        // Asking again once both files exist yields a (2) suffix rather than an overwrite.
        Assert.Equal(expectedBase + " 2024-01-02 03.04.05.0000006 (2).png", Path.GetFileName(SaveFilesNaming.BuildOutputFilePath(dir, ".png", safeTitle, time)));
    }

    /// <summary>
    /// Schemes match ignoring case and leading space, loopback http counts as remote, and anything
    /// unrecognised falls to the direct strategy.
    /// </summary>
    [Theory]
    [InlineData(" data:image/png;base64,AAAA", typeof(SaveFilesDataUrlSourceStrategy))]
    [InlineData("FILE:///tmp/a.png", typeof(SaveFilesFileUriSourceStrategy))]
    [InlineData("HTTPS://storage.googleapis.com/a.png", typeof(SaveFilesRemoteUrlSourceStrategy))]
    [InlineData("http://127.0.0.1/a.png", typeof(SaveFilesRemoteUrlSourceStrategy))]
    [InlineData("ftp://host/a.png", typeof(SaveFilesDirectSourceStrategy))]
    public void Each_source_is_claimed_by_exactly_one_strategy(string source, Type expected)
    {
        ISaveFilesSourceStrategy[] strategies =
        {
            new SaveFilesDataUrlSourceStrategy(),
            new SaveFilesFileUriSourceStrategy(),
            new SaveFilesRemoteUrlSourceStrategy(new SaveFilesRemoteDownloadClient()),
            new SaveFilesDirectSourceStrategy()
        };

        // Exactly one strategy may claim each source, so the order of the strategies cannot change
        // the outcome.
        Assert.IsType(expected, Assert.Single(strategies, s => s.CanHandle(source)));
    }

    /// <summary>
    /// The v0/b host over https is allowed and offers the Firebase t form before Bearer t, while
    /// the plain storage host offers Bearer first. Plain http to the v0/b host and a host that only
    /// begins with the storage host name get neither. The configured loopback origin is allowed
    /// over http.
    /// </summary>
    [Theory]
    [InlineData("https://firebasestorage.googleapis.com/v0/b/x/o/a.png", true, "Firebase t|Bearer t")]
    [InlineData("https://storage.googleapis.com/x/a.png", true, "Bearer t|Firebase t")]
    [InlineData("http://firebasestorage.googleapis.com/v0/b/x/o/a.png", false, "")]
    [InlineData("https://storage.googleapis.com.example.com/a.png", false, "")]
    [InlineData("http://127.0.0.1:9199/v0/b/x/o/a.png", true, "Bearer t|Firebase t")]
    public void Downloads_and_credentials_go_only_to_the_storage_hosts(string url, bool allowed, string credentials)
    {
        var uri = new Uri(url);
        var previous = Environment.GetEnvironmentVariable(StorageVariable);
        // Only the origin of this value matters: its path differs from the requested one, yet the
        // loopback row is allowed.
        Environment.SetEnvironmentVariable(StorageVariable, "http://127.0.0.1:9199/some/path");
        try
        {
            Assert.Equal(allowed, SaveFilesRemotePolicy.IsAllowedRemoteDownloadUri(uri));
            Assert.Equal(credentials, string.Join("|", SaveFilesRemoteDownloadClient.BuildAuthorizationCandidates(uri, "Bearer t")));
            Environment.SetEnvironmentVariable(StorageVariable, null);
            // Once the variable is cleared, only the https rows stay allowed, so the loopback row
            // is refused.
            Assert.Equal(allowed && uri.Scheme == "https", SaveFilesRemotePolicy.IsAllowedRemoteDownloadUri(uri));
        }
        finally
        {
            // Restores whatever value the process had before, including none.
            Environment.SetEnvironmentVariable(StorageVariable, previous);
        }
    }
}
