/*
 * Lists images in the current output folder one page at a time, newest first, without reading any
 * image data. The GET handler clamps offset and limit from the query string.
 * GetOutputImagesJsonAsync then fetches the folder on the Rhino thread, creates it if needed, and
 * collects files whose extension maps to a common web image type, along with their last-write
 * times. It sorts the files and slices out the page. Total counts every matching file so the
 * client can page further, and each request rescans the directory.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;

/// <summary>Endpoint for listing output-folder images with bounded pagination. Dimensions are not loaded here.</summary>
internal sealed class DocOutputImagesEndpoint : ApiEndpointBase
{
  private const int DefaultPageSize = 24;
  /// <summary>
  /// Upper bound for limit: larger requests are cut to 48, and zero or negative values fall back to
  /// 24.
  /// </summary>
  private const int MaxPageSize = 48;

  protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
  {
    if (!request.IsGet)
    {
      await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
      return;
    }

    // Negative offsets become 0; for example, offset=-5&limit=100 gives offset 0 and limit 48.
    var offset = Math.Max(0, QueryStringParser.GetIntOrDefault(request.RawPath, "offset", 0));
    var limit = QueryStringParser.GetIntOrDefault(request.RawPath, "limit", DefaultPageSize);
    if (limit <= 0)
    {
      limit = DefaultPageSize;
    }

    limit = Math.Min(limit, MaxPageSize);

    var json = await GetOutputImagesJsonAsync(offset, limit, token).ConfigureAwait(false);
    await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8").ConfigureAwait(false);
  }

  private static async Task<byte[]> GetOutputImagesJsonAsync(int offset, int limit, CancellationToken token)
  {
    var outputDir = await DocumentFileHelper.GetDocOutputDirAsync().ConfigureAwait(false);
    if (string.IsNullOrWhiteSpace(outputDir))
    {
      return JsonErrorEnvelopeBytes("output_dir_required", "Please select output folder for the model.");
    }

    try
    {
      // Creating the folder lets a chosen folder that does not exist yet list as empty instead of
      // failing.
      Directory.CreateDirectory(outputDir);
    }
    catch
    {
      // Directory may not be creatable; enumeration below then yields an empty list.
    }

    var pathsWithTimes = new List<(string Path, DateTime LastWriteUtc)>();
    try
    {
      foreach (var path in Directory.EnumerateFiles(outputDir))
      {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(path))
        {
          continue;
        }

        var ext = Path.GetExtension(path);
        var contentType = ContentTypeProvider.GetContentType(ext);
        if (!ContentTypeProvider.IsCommonWebImage(contentType))
        {
          continue;
        }

        DateTime lastWrite;
        try
        {
          lastWrite = File.GetLastWriteTimeUtc(path);
        }
        catch
        {
          // A file whose time cannot be read sorts last, because MinValue is the oldest possible
          // time.
          lastWrite = DateTime.MinValue;
        }

        pathsWithTimes.Add((path, lastWrite));
      }
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // Any enumeration failure returns an empty page rather than a partial list; a cancelled
      // request stops instead.
      pathsWithTimes.Clear();
    }

    // Newest first, with ties broken by case-insensitive path so that equal times keep the same
    // order from one request to the next.
    pathsWithTimes.Sort((a, b) =>
    {
      var cmp = b.LastWriteUtc.CompareTo(a.LastWriteUtc);
      return cmp != 0 ? cmp : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
    });

    var total = pathsWithTimes.Count;
    offset = Math.Max(0, offset);
    // An offset past the end is clamped to total and yields an empty page: with total 10 and
    // offset 30, the reply shows offset 10 and no files.
    if (offset > total)
    {
      offset = total;
    }

    // No dimensions here; width and height are reported as 0.
    var files = new List<ImageFileItem>();
    for (var i = offset; i < total && files.Count < limit; i++)
    {
      token.ThrowIfCancellationRequested();
      files.Add(new ImageFileItem { Path = pathsWithTimes[i].Path, Width = 0, Height = 0 });
    }

    // OutputDir is the folder string as read, not the normalized full path.
    return JsonDataEnvelopeBytes(new DocOutputImagesResponse
    {
      OutputDir = outputDir,
      Total = total,
      Offset = offset,
      Limit = limit,
      Files = files
    });
  }
}
