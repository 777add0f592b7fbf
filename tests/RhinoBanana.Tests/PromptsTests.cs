/*
 * Exercises saved prompts and the prompt image cache through the plug-in's HTTP routes and two
 * static helpers. Prompt route tests run inside WithPromptStores, which gives each one a fresh
 * active document and empty plug-in prompts. They post add, update and delete mutations and read
 * the list back. The document route persists under a document string and the plug-in route under a
 * plug-in setting, both keyed by PromptsKey. Image tests write, download or pick files into the
 * PromptImages folder under PluginHost.AppData and fetch them back. PromptPayloadNormalizer and
 * PromptMutationApplier are also called directly to pin their defaults, limits and id matching.
 */
using System.Text.Json;
using Rhino;
using Rhino.StandIn;
using RhinoBanana.Adapters.Web.Api;
using RhinoBanana.Domain.Contracts.Generated;
using PromptDataPayload = RhinoBanana.Domain.Contracts.Generated.PromptDataPayload;
using Xunit;

namespace RhinoBanana.Tests;

/// <summary>Saved prompts (document and plug-in settings) and the prompt image cache.</summary>
public class PromptsTests
{
    /// <summary>
    /// Key under which both stores keep the prompt list as a JSON array; the tests read it raw to
    /// check what was actually persisted.
    /// </summary>
    private const string PromptsKey = "RhinoBanana.Prompts";
    /// <summary>
    /// Fixed bytes used as image content under .png names; every round trip compares them byte for
    /// byte.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4 };

    [Theory]
    [InlineData("/api/plugin/prompts")]
    [InlineData("/api/doc/prompts")]
    public async Task Prompts_are_added_listed_newest_first_updated_and_deleted(string route)
    {
        var stored = await WithPromptStores(async doc =>
        {
            await Mutate(route, "{\"action\":\"add\",\"prompt\":{\"id\":\"p1\",\"title\":\"Chair\",\"savedAt\":\"2025-01-01T00:00:00.0000000Z\",\"data\":{\"text\":\"a red chair\"}}}");
            // p2 has no title, so its listed title comes from the text, with the double space and
            // the newline each collapsed to one space.
            await Mutate(route, "{\"action\":\"add\",\"prompt\":{\"id\":\"p2\",\"savedAt\":\"2025-01-02T00:00:00.0000000Z\",\"data\":{\"text\":\"a  blue\\ntable\"}}}");
            var (_, listed) = await PluginHost.GetJsonAsync(route);
            // The prompt with the newest savedAt comes first, so p2 precedes p1.
            Assert.Equal(new[] { "p2:a blue table", "p1:Chair" }, Listed(listed.GetProperty("data")));

            // Updating p1 with a later savedAt and a new title moves it to the front; each
            // mutation answer carries the whole list.
            var updated = await Mutate(route, "{\"action\":\"update\",\"prompt\":{\"id\":\"p1\",\"title\":\"Stool\",\"savedAt\":\"2025-01-03T00:00:00.0000000Z\",\"data\":{\"text\":\"a stool\"}}}");
            Assert.Equal(new[] { "p1:Stool", "p2:a blue table" }, Listed(updated.GetProperty("data")));
            var deleted = await Mutate(route, "{\"action\":\"delete\",\"id\":\"p2\"}");
            Assert.Equal(new[] { "p1:Stool" }, Listed(deleted.GetProperty("data")));

            // An unknown action answers ok false with a message instead of a failing HTTP status.
            var (_, renamed) = await PluginHost.PostJsonAsync(route, "{\"action\":\"rename\"}");
            Assert.False(renamed.GetProperty("ok").GetBoolean());
            Assert.Equal("Unsupported action.", renamed.GetProperty("error").GetProperty("message").GetString());
            // Returns the raw persisted string from whichever store the route writes to, so the
            // check after the scope sees exactly what was saved.
            return route.Contains("/doc/") ? doc.Strings.GetValue(PromptsKey) : Settings.GetString(PromptsKey, "");
        });

        // Only p1 remains, holding the updated text.
        var prompt = Assert.Single(JsonDocument.Parse(stored!).RootElement.EnumerateArray());
        Assert.Equal("a stool", prompt.GetProperty("data").GetProperty("text").GetString());
    }

    /// <summary>
    /// First row: the preset reference keeps its kind and trimmed presetId while the extra field is
    /// dropped, and the wrongly typed snapshot and deleted flag become null. Second row: the stored
    /// JSON is cut off and cannot be read.
    /// </summary>
    [Theory]
    [InlineData("[{\"id\":\"a\",\"data\":{\"text\":\"t\",\"predefinedPresetRef\":{\"kind\":\"named\",\"presetId\":\" x \",\"more\":1},\"predefinedPresetSnapshot\":\"bad\",\"sourceCommunityPromptDeleted\":\"yes\"}}]", null)]
    [InlineData("[{\"id\":\"a\"", "prompt_read_failed")]
    public async Task Stored_prompts_are_repaired_and_unreadable_ones_are_never_overwritten(string raw, string? errorCode)
    {
        await WithPromptStores(async doc =>
        {
            doc.Strings.SetString(PromptsKey, raw);
            var (_, read) = await PluginHost.GetJsonAsync("/api/doc/prompts");
            var (_, added) = await PluginHost.PostJsonAsync("/api/doc/prompts", "{\"action\":\"add\",\"prompt\":{\"id\":\"b\"}}");

            // When the stored text is unreadable, both reading and adding fail, and the raw text
            // stays unchanged instead of being replaced by a list holding only the new prompt.
            if (errorCode != null)
            {
                Assert.Equal(errorCode, read.GetProperty("error").GetProperty("code").GetString());
                Assert.Equal("prompt_write_failed", added.GetProperty("error").GetProperty("code").GetString());
                Assert.Equal(raw, doc.Strings.GetValue(PromptsKey));
                return 0;
            }

            // Repaired values show up in the read answer, and in the readable case the add still
            // succeeds.
            var data = read.GetProperty("data").GetProperty("prompts")[0].GetProperty("data");
            Assert.Equal("{\"kind\":\"named\",\"presetId\":\"x\"}", data.GetProperty("predefinedPresetRef").GetRawText());
            Assert.Equal(JsonValueKind.Null, data.GetProperty("predefinedPresetSnapshot").ValueKind);
            Assert.Equal(JsonValueKind.Null, data.GetProperty("sourceCommunityPromptDeleted").ValueKind);
            Assert.True(added.GetProperty("ok").GetBoolean());
            return 0;
        });
    }

    [Fact]
    public async Task Cached_image_is_written_served_and_deleted()
    {
        var (_, written) = await PluginHost.PostJsonAsync("/api/prompt-image/cache",
            $"{{\"action\":\"write\",\"id\":\"w1\",\"fileName\":\"photo.png\",\"mimeType\":\"image/png\",\"dataBase64\":\"{Convert.ToBase64String(Png)}\"}}");
        // The cached name is the source name with the id appended before the extension: photo.png
        // plus w1 gives photo-w1.png.
        Assert.Equal("{\"path\":\"PromptImages/photo-w1.png\",\"fileName\":\"photo-w1.png\"}", written.GetProperty("data").GetRawText());

        // The path query is URL-encoded, and the request sets the flag that the image route checks
        // (see the theory further down).
        var (status, bytes, response) = await PluginHost.GetBytesAsync("/api/prompt-image?path=PromptImages%2Fphoto-w1.png", trusted: true);
        Assert.Equal(200, status);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(Png, bytes);

        // Delete answers an empty data object and removes the file from the cache folder.
        var (_, deleted) = await PluginHost.PostJsonAsync("/api/prompt-image/cache", "{\"action\":\"delete\",\"path\":\"PromptImages/photo-w1.png\"}");
        Assert.Equal("{}", deleted.GetProperty("data").GetRawText());
        Assert.False(File.Exists(Path.Combine(PluginHost.AppData, "PromptImages", "photo-w1.png")));
    }

    [Fact]
    public async Task Download_fetches_from_the_configured_storage_origin_only()
    {
        // Local server holding one object under bucket/cat.png; it records each request path so
        // the forwarded URL can be checked.
        using var storage = new LocalStorage(new() { ["bucket/cat.png"] = Png });

        var (_, downloaded) = await PluginHost.PostJsonAsync("/api/prompt-image/cache",
            $"{{\"action\":\"download\",\"id\":\"d1\",\"url\":\"{storage.Url}v0/b/bucket/o/cat.png?alt=media&token=t\"}}");
        // This body has no action, yet the answer is the download check's message, so a url alone
        // leads to the download path; plain http is refused there.
        var (_, elsewhere) = await PluginHost.PostJsonAsync("/api/prompt-image/cache", "{\"url\":\"http://127.0.0.1:1/cat.png\"}");

        // With no file name given, the cached name is just the id plus an extension: d1.png.
        Assert.Equal("PromptImages/d1.png", downloaded.GetProperty("data").GetProperty("path").GetString());
        // The object path and query reach the storage server unchanged.
        Assert.Equal("/v0/b/bucket/o/cat.png?alt=media&token=t", storage.Requests[0]);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(PluginHost.AppData, "PromptImages", "d1.png")));
        Assert.Equal("Download URL must be https.", elsewhere.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public async Task Browse_asks_on_the_console_and_caches_the_typed_file()
    {
        var source = Path.Combine(PluginHost.ConfigHome, "pick.png");
        File.WriteAllBytes(source, Png);

        // The console reader supplies the typed path followed by Enter; the next browse gets only
        // Enter, which counts as cancelling.
        Host.Input = new StringReader(source + "\n");
        var (_, picked) = await PluginHost.PostJsonAsync("/api/prompt-image/browse", "");
        Host.Input = new StringReader("\n");
        var (_, canceled) = await PluginHost.PostJsonAsync("/api/prompt-image/browse", "");

        Assert.Contains("Select prompt image", PluginHost.Console.ToString());
        var data = picked.GetProperty("data");
        Assert.False(data.GetProperty("canceled").GetBoolean());
        Assert.Equal("pick.png", data.GetProperty("fileName").GetString());
        Assert.Equal("image/png", data.GetProperty("mimeType").GetString());
        var path = data.GetProperty("path").GetString()!;
        // The cached copy is named from the picked file's base name plus a dash and 32 lowercase
        // hex digits.
        Assert.Matches("^PromptImages/pick-[0-9a-f]{32}\\.png$", path);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(PluginHost.AppData, path)));
        Assert.True(canceled.GetProperty("data").GetProperty("canceled").GetBoolean());
    }

    /// <summary>
    /// Every failure answers HTTP 200 with ok false and code prompt_image_cache_failed. The rows
    /// cover a missing or bad field, a delete path outside the cache folder, and a host that shares
    /// the storage domain suffix but is not on the allowed list.
    /// </summary>
    [Theory]
    [InlineData("{\"action\":\"write\"}", "Missing image data.")]
    [InlineData("{\"dataBase64\":\"not base64!\"}", "Invalid base64 image data.")]
    [InlineData("{\"action\":\"delete\"}", "Missing path.")]
    [InlineData("{\"action\":\"delete\",\"path\":\"incident-spool.json\"}", "Path not in cache folder.")]
    [InlineData("{\"url\":\"https://evilstorage.googleapis.com/a.png\"}", "Unsupported download host.")]
    public async Task Cache_requests_that_cannot_be_done_answer_ok_false(string body, string message)
    {
        var (status, answer) = await PluginHost.PostJsonAsync("/api/prompt-image/cache", body);

        Assert.Equal(200, status);
        Assert.Equal("prompt_image_cache_failed", answer.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(message, answer.GetProperty("error").GetProperty("message").GetString());
    }

    /// <summary>
    /// The first two rows show the flag is checked before the media type: a non-image in the cache
    /// folder gives 415 with the flag and 403 without it. Paths outside the cache folder, relative
    /// or absolute, give 404 even though outside.png exists.
    /// </summary>
    [Theory]
    [InlineData("PromptImages/note.txt", true, 415)]
    [InlineData("PromptImages/note.txt", false, 403)]
    [InlineData("outside.png", true, 404)]
    [InlineData("/etc/hosts", true, 404)]
    public async Task Prompt_image_serves_only_trusted_requests_for_cached_web_images(string path, bool trusted, int expected)
    {
        // Seeds a text file inside the cache folder and an image beside that folder.
        Directory.CreateDirectory(Path.Combine(PluginHost.AppData, "PromptImages"));
        File.WriteAllText(Path.Combine(PluginHost.AppData, "PromptImages", "note.txt"), "x");
        File.WriteAllBytes(Path.Combine(PluginHost.AppData, "outside.png"), Png);

        var (status, _, _) = await PluginHost.GetBytesAsync("/api/prompt-image?path=" + Uri.EscapeDataString(path), trusted);

        Assert.Equal(expected, status);
    }

    [Fact]
    public void Normalizer_fills_defaults_and_keeps_only_usable_images()
    {
        // A blank id becomes a new GUID. The 130-character title is cut to 117 characters plus
        // ..., 120 in all. The prompt's SavedAt overwrites the one in Data, and the prompt type is
        // trimmed and lowercased.
        var prompt = PromptPayloadNormalizer.NormalizePrompt(new SavedPromptPayload
        {
            Id = " ",
            Title = new string('t', 130),
            SavedAt = "2025-05-05",
            Data = new PromptDataPayload
            {
                PromptType = " LAYOUT ",
                SavedAt = "2020-01-01",
                Images = new List<PromptImagePayload>
                {
                    new() { Prompt = "no path" },
                    new() { LocalPath = " PromptImages\\a.png ", Width = 0, Height = 5 },
                },
            },
        });

        Assert.True(Guid.TryParse(prompt.Id, out _));
        Assert.Equal(new string('t', 117) + "...", prompt.Title);
        Assert.Equal("2025-05-05", prompt.Data!.SavedAt);
        Assert.Equal("layout", prompt.Data.PromptType);
        // The include flags default to the rendered preview only.
        Assert.Equal((false, true, false, false), (prompt.Data.IncludeMatPreview, prompt.Data.IncludeRenderedPreview, prompt.Data.IncludeDepthMap, prompt.Data.IncludeCameraInfo));
        var image = Assert.Single(prompt.Data.Images);
        // The image without LocalPath is dropped. The kept one has its path trimmed with
        // backslashes turned into slashes, and its file name and MIME type are derived from that
        // path. Width 0 becomes null and height 5 is kept.
        Assert.Equal(("PromptImages/a.png", "a.png", "image/png", null, 5.0), (image.LocalPath, image.FileName, image.MimeType, image.Width, image.Height));
        // No title and no text gives Untitled. With 50 characters of text, the title is 37
        // characters plus ..., 40 in all, and the unknown type x falls back to viewport.
        Assert.Equal("Untitled", PromptPayloadNormalizer.NormalizePrompt(new SavedPromptPayload())!.Title);
        var fromText = PromptPayloadNormalizer.NormalizePrompt(new SavedPromptPayload { Data = new PromptDataPayload { Text = new string('w', 50), PromptType = "x" } })!;
        Assert.Equal((new string('w', 37) + "...", "viewport"), (fromText.Title, fromText.Data!.PromptType));

        // Seconds are zero-padded to three digits so the savedAt order follows i. Of 105 prompts,
        // 100 are kept, newest first from p104 down to p5, so p0 to p4 are dropped.
        var many = Enumerable.Range(0, 105).Select(i => new SavedPromptPayload { Id = "p" + i, SavedAt = $"2025-01-01T00:00:{i:000}" });
        var kept = PromptPayloadNormalizer.NormalizePrompts(many);
        Assert.Equal(100, kept.Count);
        Assert.Equal(("p104", "p5"), (kept[0].Id, kept[^1].Id));
    }

    /// <summary>
    /// A blank action and an add without a prompt both fail and leave p1. Add is trimmed and
    /// matched ignoring case, and P1 replaces p1 because ids match ignoring case. Updating unknown
    /// p9 inserts it. Delete can take a trimmed, case-insensitive id from prompt.id. Deleting
    /// unknown p9 succeeds without change, and delete with no id fails.
    /// </summary>
    [Theory]
    [InlineData("{\"action\":\" \"}", "Missing action.", "p1")]
    [InlineData("{\"action\":\"add\"}", "Invalid prompt payload.", "p1")]
    [InlineData("{\"action\":\" Add \",\"prompt\":{\"id\":\"P1\",\"savedAt\":\"2025-01-01\"}}", null, "P1")]
    [InlineData("{\"action\":\"update\",\"prompt\":{\"id\":\"p9\",\"savedAt\":\"2025-01-03\"}}", null, "p9,p1")]
    [InlineData("{\"action\":\"delete\",\"prompt\":{\"id\":\" P1 \"}}", null, "")]
    [InlineData("{\"action\":\"delete\",\"id\":\"p9\"}", null, "p1")]
    [InlineData("{\"action\":\"delete\"}", "Prompt id is required.", "p1")]
    public void Mutations_upsert_by_id_ignoring_case_and_name_what_is_missing(string request, string? error, string ids)
    {
        // One stored prompt whose savedAt lies between the rows' dates, so ordering alone decides
        // p9,p1.
        var current = new List<SavedPromptPayload> { new() { Id = "p1", SavedAt = "2025-01-02" } };

        var result = PromptMutationApplier.Apply(current, JsonSerializer.Deserialize<PromptMutationRequest>(request)!);

        // Error is null exactly when Success is true.
        Assert.Equal((error == null, error), (result.Success, result.Error));
        Assert.Equal(ids, string.Join(",", result.Prompts.Select(p => p.Id)));
    }

    private static Rhino.PlugIns.PersistentSettings Settings => RhinoBananaPlugIn.Instance!.Settings;

    /// <summary>
    /// Turns a list answer into id:title strings in response order.
    /// </summary>
    private static string[] Listed(JsonElement data) =>
        data.GetProperty("prompts").EnumerateArray().Select(p => p.GetProperty("id").GetString() + ":" + p.GetProperty("title").GetString()).ToArray();

    private static async Task<JsonElement> Mutate(string route, string body)
    {
        var (_, answer) = await PluginHost.PostJsonAsync(route, body);
        // The raw answer becomes the assertion message, so a rejected mutation shows its error.
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetRawText());
        return answer;
    }

    /// <summary>Runs with a new active document and empty plug-in prompts, and puts both back afterwards.</summary>
    private static async Task<T> WithPromptStores<T>(Func<RhinoDoc, Task<T>> body)
    {
        using var active = new ActiveDoc(RhinoDoc.CreateHeadless(null));
        // Captures the plug-in's saved prompts and clears them so each route starts empty. The
        // finally block restores them even when an assertion inside body throws.
        var previousPrompts = Settings.GetString(PromptsKey, "");
        Settings.SetString(PromptsKey, "");
        try
        {
            return await body(active.Doc);
        }
        finally
        {
            Settings.SetString(PromptsKey, previousPrompts);
        }
    }
}
