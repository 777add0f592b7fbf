/*
 * Serves an image file from the document output directory in answer to a GET request whose query
 * string carries a path parameter. Guards run in a fixed order: method, path presence, output
 * directory, path normalization, containment and existence, then content type. Each failed guard
 * writes an empty-bodied status response and returns. A file that passes every check is read whole
 * into memory and sent with status 200.
 */
using RhinoBanana.Adapters.Storage;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class FileStreamEndpoint : ApiEndpointBase
{
    protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        if (!QueryStringParser.TryGet(request.RawPath, "path", out string? filePath) || string.IsNullOrWhiteSpace(filePath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        var outputDir = await DocumentFileHelper.GetDocOutputDirAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(outputDir))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 403, "Forbidden", "").ConfigureAwait(false);
            return;
        }

        string fullPath;
        try
        {
            // GetFullPath throws on malformed paths, and any such exception becomes a 404 instead
            // of escaping the handler.
            fullPath = Path.GetFullPath(filePath);
        }
        catch
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        // Containment is tested on the normalized path, so .. segments are already resolved when
        // PathGuard compares it with the output root.
        if (!PathGuard.IsWithinRoot(outputDir, fullPath) || !File.Exists(fullPath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        var contentType = ContentTypeProvider.GetContentType(Path.GetExtension(fullPath));

        if (!ContentTypeProvider.IsCommonWebImage(contentType))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 415, "Unsupported Media Type", "").ConfigureAwait(false);
            return;
        }

        var payload = await AsyncFile.ReadAllBytesAsync(fullPath, token).ConfigureAwait(false);
        await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", payload, contentType).ConfigureAwait(false);
    }
}
