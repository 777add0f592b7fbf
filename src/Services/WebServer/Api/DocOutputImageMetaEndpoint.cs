/*
 * Answers a POST listing image paths with the pixel width and height of each one that lies in the
 * active document's output folder. HandleAsync reads and parses the JSON body,
 * BuildMetadataJsonAsync fetches the stored folder from the UI thread, filters the paths and reads
 * image headers with ImageSharp, and the result is written back as JSON.
 */
using RhinoBanana.Utils;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Services;
using Rhino;
using SixLabors.ImageSharp;


namespace RhinoBanana.Services.WebServer.Api;

/// <summary>
/// Returns intrinsic pixel dimensions for the output image list (same paths as DocOutputImagesEndpoint),
/// using ImageSharp header parse (no full decode).
/// </summary>
internal sealed class DocOutputImageMetaEndpoint : IApiEndpoint
{
    /// <summary>
    /// Caps how many items are returned, not how many paths are examined: skipped paths do not
    /// count toward it.
    /// </summary>
    private const int MaxPaths = 50;

    private sealed class MetaRequest
    {
        [JsonPropertyName("paths")] public string[] Paths { get; set; }
    }

    public bool Matches(HttpRequest request)
    {
        var routes = AppConstantsProvider.Current.WebServer.Api.Routes;
        return string.Equals(request.Path, routes.DocOutputImageMeta, StringComparison.OrdinalIgnoreCase);
    }

    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsPost)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                .ConfigureAwait(false);

            return;
        }

        try
        {
            var maxRequestBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            var bytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxRequestBytes, token).ConfigureAwait(false);

            // A body without paths, or a literal null, becomes an empty list and an ok response.
            var body = JsonSerializer.Deserialize<MetaRequest>(bytes);
            var json = await BuildMetadataJsonAsync(body?.Paths, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
        }
    }

    private static async Task<byte[]> BuildMetadataJsonAsync(string[] paths, CancellationToken token)
    {
        // An absent or empty list answers ok with no items before the output folder is even looked
        // up.
        if (paths == null || paths.Length == 0)
        {
            var emptyItems = JsonSerializer.Serialize(new {ok = true, items = Array.Empty<object>()});
            return Encoding.UTF8.GetBytes(emptyItems);
        }

        var outDir = await GetDocOutputDirAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(outDir))
        {
            var err = JsonSerializer.Serialize(new { ok = false, error = "Please select output folder for the model." });
            return Encoding.UTF8.GetBytes(err);
        }

        // The prefix gets a trailing separator so that a folder C:\out does not admit
        // C:\output\a.png through a plain string prefix match.
        string prefix = null;
        try
        {
            prefix = Path.GetFullPath(outDir);
            if (!prefix.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                prefix += Path.DirectorySeparatorChar;
        }
        catch
        {
            prefix = null;
        }

        var items = new System.Collections.Generic.List<object>();
        var count = 0;
        // A path is dropped silently when it is blank, cannot be resolved, falls outside the
        // prefix, does not exist, or lacks a common web image extension, so the response can be
        // shorter than the request and carries resolved full paths rather than the strings sent.
        for (var i = 0; i < paths.Length && count < MaxPaths; i++)
        {
            token.ThrowIfCancellationRequested();
            var raw = paths[i];
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            string full;
            try
            {
                full = Path.GetFullPath(raw);
            }
            catch
            {
                continue;
            }

            if (!string.IsNullOrEmpty(prefix) && !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!File.Exists(full))
                continue;

            var ext = Path.GetExtension(full);
            var contentType = ContentTypeProvider.GetContentType(ext);
            if (!ContentTypeProvider.IsCommonWebImage(contentType))
                continue;

            // Image.Identify reads only the header; a file it cannot parse still appears, with
            // width and height 0.
            var w = 0;
            var h = 0;
            try
            {
                var imageInfo = Image.Identify(full);
                if (imageInfo != null)
                {
                    w = imageInfo.Width;
                    h = imageInfo.Height;
                }
            }
            catch
            {
                // Unreadable file; dimensions stay zero.
            }

            items.Add(new {path = full, width = w, height = h});
            count++;
        }

        var okJson = JsonSerializer.Serialize(new {ok = true, items});
        return Encoding.UTF8.GetBytes(okJson);
    }

    /// <summary>
    /// Reads the raw stored folder on the UI thread; it returns empty with no active document and
    /// does not check that the folder exists.
    /// </summary>
    private static Task<string> GetDocOutputDirAsync()
    {
        var tcs = new TaskCompletionSource<string>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var key = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.OutputDir;
                tcs.SetResult(doc?.Strings.GetValue(key) ?? string.Empty);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }
}
