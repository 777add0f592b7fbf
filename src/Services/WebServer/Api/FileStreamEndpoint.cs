/*
 * Serves an image file from the active document's output folder in answer to a GET, taking the
 * file location from the "path" query parameter. HandleAsync rejects requests in this order:
 * non-GET (405), missing path (404), no output folder stored in the document (403), a path that
 * cannot be resolved, lies outside the root or does not exist (404), and a non-image content type
 * (415). Only after all of these checks are the bytes read and sent with their content type. The
 * output folder is read on the Rhino UI thread through GetDocOutputDirAsync while the request
 * awaits it.
 */
using Rhino;
using RhinoBanana.Utils;

namespace RhinoBanana.Services.WebServer.Api;

internal sealed class FileStreamEndpoint : IApiEndpoint
{
    public bool Matches(HttpRequest request)
    {
        // This is a prefix match on the raw path, so a request that carries a query string after
        // the route, such as route plus "?path=...", still matches.
        string route = AppConstantsProvider.Current.WebServer.Api.Routes.File;
        return request.RawPath.StartsWith(route, StringComparison.OrdinalIgnoreCase);
    }

    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                .ConfigureAwait(false);
            return;
        }

        if (!QueryStringParser.TryGet(request.RawPath, "path", out string filePath) || string.IsNullOrWhiteSpace(filePath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "")
                .ConfigureAwait(false);
            return;
        }

        string docOutputDir = await GetDocOutputDirAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(docOutputDir))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 403, "Forbidden", "")
                .ConfigureAwait(false);
            return;
        }

        string fullPath;
        try
        {
            // GetFullPath collapses relative segments such as ".." before the root check, so the
            // comparison sees the real target. Any exception from malformed input becomes a 404.
            fullPath = Path.GetFullPath(filePath);
        }
        catch
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "")
                .ConfigureAwait(false);
            return;
        }

        // Only allow streaming from within the output root.
        if (!PathGuard.IsWithinRoot(docOutputDir, fullPath) || !File.Exists(fullPath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "")
                .ConfigureAwait(false);
            return;
        }

        string ext = Path.GetExtension(fullPath);
        string contentType = ContentTypeProvider.GetContentType(ext);
        // Only common web image types are served; any other file is refused even when it is inside
        // the output root.
        if (!ContentTypeProvider.IsCommonWebImage(contentType))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 415, "Unsupported Media Type", "")
                .ConfigureAwait(false);
            return;
        }

        try
        {
            // The whole file is buffered before the response is written, so a read failure becomes
            // an error response rather than a partial 200.
            byte[] fileBytes = await AsyncFile.ReadAllBytesAsync(fullPath, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", fileBytes, contentType).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
        }
    }

    private static Task<string> GetDocOutputDirAsync()
    {
        // The document string is read inside the UI thread callback, and the TaskCompletionSource
        // carries the result or the exception back to the awaiting request. A missing active
        // document yields an empty string, which HandleAsync answers with 403.
        var tcs = new TaskCompletionSource<string>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                string key = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.OutputDir;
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
