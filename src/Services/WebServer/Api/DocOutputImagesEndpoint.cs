/*
 * Serves one page of the image files found directly in the active document's output folder, newest
 * first, together with their pixel sizes. HandleAsync turns the offset and limit query values into
 * a clamped page; GetOutputImagesJsonAsync gets the stored folder from the UI thread, lists and
 * sorts every image file, then reads dimensions only for the files on the requested page.
 */
using RhinoBanana.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Services;
using Rhino;
using SixLabors.ImageSharp;

namespace RhinoBanana.Services.WebServer.Api;

/// <summary>
/// Lists image files in the per-document RhinoBanana output folder (newest first).
/// </summary>
internal sealed class DocOutputImagesEndpoint : IApiEndpoint
{
    private const int DefaultPageSize = 24;
    private const int MaxPageSize = 48;

    public bool Matches(HttpRequest request)
    {
        var routes = AppConstantsProvider.Current.WebServer.Api.Routes;
        return string.Equals(request.Path, routes.DocOutputImages, StringComparison.OrdinalIgnoreCase);
    }

    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                .ConfigureAwait(false);

            return;
        }

        try
        {
            // A missing or non-numeric offset is 0 and a negative one becomes 0; limit defaults to
            // 24 when missing, zero or negative and is capped at 48, so limit=100 gives 48 and
            // limit=-3 gives 24.
            var offset = Math.Max(0, QueryStringParser.GetIntOrDefault(request.RawPath, "offset", 0));

            var limit = QueryStringParser.GetIntOrDefault(request.RawPath, "limit", DefaultPageSize);
            if (limit <= 0)
                limit = DefaultPageSize;

            limit = Math.Min(limit, MaxPageSize);

            var json = await GetOutputImagesJsonAsync(offset, limit, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
        }
    }

    private static async Task<byte[]> GetOutputImagesJsonAsync(int offset, int limit, CancellationToken token)
    {
        var outputDir = await GetDocOutputDirAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(outputDir))
        {
            var missing = JsonSerializer.Serialize(new
            {
                ok = false,
                error = "Please select output folder for the model.",
                outputDir = string.Empty,
                items = Array.Empty<string>(),
            });

            return Encoding.UTF8.GetBytes(missing);
        }

        try
        {
            // Recreates the stored folder if it was removed; a failure is ignored, and the listing
            // below then comes back empty.
            Directory.CreateDirectory(outputDir);
        }
        catch
        {
            // Directory may not be accessible/writable.
        }

        var filesByNewest = new List<(string path, DateTime writeUtc)>();
        try
        {
            // Only the top level of the folder is listed, and a file is kept only if its extension
            // maps to a common web image type.
            foreach (var path in Directory.EnumerateFiles(outputDir))
            {
                token.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(path))
                    continue;

                var ext = Path.GetExtension(path);
                var contentType = ContentTypeProvider.GetContentType(ext);
                if (!ContentTypeProvider.IsCommonWebImage(contentType))
                    continue;

                DateTime writeUtc;
                try
                {
                    writeUtc = File.GetLastWriteTimeUtc(path);
                }
                catch
                {
                    // An unreadable timestamp becomes DateTime.MinValue, which sorts such files
                    // after all others.
                    writeUtc = DateTime.MinValue;
                }

                filesByNewest.Add((path, writeUtc));
            }
        }
        catch
        {
            // Listing is best-effort; an error yields an empty list.
            filesByNewest.Clear();
        }

        // Newest write time first; equal times fall back to a case-insensitive path order so
        // paging stays stable between requests.
        filesByNewest.Sort((a, b) =>
        {
            var cmp = b.writeUtc.CompareTo(a.writeUtc);
            if (cmp != 0)
                return cmp;

            return string.Compare(a.path, b.path, StringComparison.OrdinalIgnoreCase);
        });

        // total counts every image file, not just this page. Offset is clamped to total, so with
        // 30 files, offset 24 and limit 24 the loop returns items 24 to 29, six entries, and an
        // offset of 40 returns none.
        var total = filesByNewest.Count;
        if (offset < 0)
            offset = 0;

        if (offset > total)
            offset = total;

        var items = new List<object>();
        for (var i = offset; i < total && items.Count < limit; i++)
        {
            token.ThrowIfCancellationRequested();
            var (w, h) = TryReadImageDimensions(filesByNewest[i].path);
            items.Add(new
            {
                path = filesByNewest[i].path,
                width = w,
                height = h,
            });
        }

        var json = JsonSerializer.Serialize(new
        {
            ok = true,
            outputDir,
            total,
            offset,
            limit,
            items,
        });

        return Encoding.UTF8.GetBytes(json);
    }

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

    /// <summary>
    /// Header-only read through ImageSharp; any failure or null result reports 0 by 0 instead of
    /// failing the page.
    /// </summary>
    private static (int w, int h) TryReadImageDimensions(string path)
    {
        try
        {
            var imageInfo = Image.Identify(path);
            if (imageInfo == null) return (0, 0);
            return (imageInfo.Width, imageInfo.Height);
        }
        catch
        {
            return (0, 0);
        }
    }
}
