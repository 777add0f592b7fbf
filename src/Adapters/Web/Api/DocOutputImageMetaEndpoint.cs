/*
 * Returns width and height for a batch of image paths posted as a DocOutputImageMetaRequest. The
 * current output folder is fetched on the Rhino thread. Each path is resolved to a full path, kept
 * only if it lies in that folder, exists and maps to a common web image type, and is then probed
 * with ImageSharp's Image.Identify. The item list, or an output_dir_required error, is serialized
 * to envelope bytes and sent with HTTP status 200, so clients read the envelope to tell success
 * from failure.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

/// <summary>Endpoint for batch image metadata (dimensions) for output-folder images.</summary>
internal sealed class DocOutputImageMetaEndpoint : ApiEndpointBase
{
  /// <summary>
  /// Caps the number of items returned, not the number of inputs examined; skipped entries do not
  /// count toward it.
  /// </summary>
  private const int MaxPaths = 50;

  protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
  {
    if (!request.IsPost)
    {
      await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
      return;
    }

    var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
    var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
    DocOutputImageMetaRequest payload = ApiEndpointBase.DeserializeJsonBody<DocOutputImageMetaRequest>(bodyBytes);
    var json = await BuildMetadataJsonAsync(payload?.Paths, token).ConfigureAwait(false);
    await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8").ConfigureAwait(false);
  }

  private static async Task<byte[]> BuildMetadataJsonAsync(IReadOnlyList<string> paths, CancellationToken token)
  {
    // A missing or empty list returns an empty item list without reading the output folder or
    // touching the disk.
    if (paths == null || paths.Count == 0)
    {
      return JsonDataEnvelopeBytes(new DocOutputImageMetaResponse { Items = new List<ImageFileItem>() });
    }

    var outputDir = await DocumentFileHelper.GetDocOutputDirAsync().ConfigureAwait(false);
    if (string.IsNullOrWhiteSpace(outputDir))
    {
      return JsonErrorEnvelopeBytes("output_dir_required", "Please select output folder for the model.");
    }

    string outputDirFull = null;
    try
    {
      // A trailing separator is added so the prefix test below cannot match a sibling folder: with
      // C:\out\ as the folder, C:\output\a.png is rejected.
      outputDirFull = Path.GetFullPath(outputDir);
      if (!outputDirFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
      {
        outputDirFull += Path.DirectorySeparatorChar;
      }
    }
    catch
    {
      outputDirFull = null;
    }

    var items = new List<ImageFileItem>();
    var count = 0;
    for (var i = 0; i < paths.Count && count < MaxPaths; i++)
    {
      token.ThrowIfCancellationRequested();
      var raw = paths[i];
      if (string.IsNullOrWhiteSpace(raw))
      {
        continue;
      }

      string full;
      try
      {
        // Relative paths resolve against the process's current directory; paths that cannot be
        // resolved are skipped without an error.
        full = Path.GetFullPath(raw);
      }
      catch
      {
        continue;
      }

      // Case-insensitive prefix match against the normalized folder path that ends with a
      // separator.
      if (!string.IsNullOrEmpty(outputDirFull) && !full.StartsWith(outputDirFull, StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      if (!File.Exists(full))
      {
        continue;
      }

      var contentType = ContentTypeProvider.GetContentType(Path.GetExtension(full));
      if (!ContentTypeProvider.IsCommonWebImage(contentType))
      {
        continue;
      }

      var width = 0;
      var height = 0;
      try
      {
        IImageInfo info = SixLabors.ImageSharp.Image.Identify(full);
        if (info != null)
        {
          width = info.Width;
          height = info.Height;
        }
      }
      catch
      {
        // Skip bad files; still return path with 0/0
      }

      // Items do not line up with the input list: skipped entries leave no slot, and Path holds
      // the normalized full path rather than the string that was sent.
      items.Add(new ImageFileItem { Path = full, Width = width, Height = height });
      count++;
    }

    return JsonDataEnvelopeBytes(new DocOutputImageMetaResponse { Items = items });
  }
}
