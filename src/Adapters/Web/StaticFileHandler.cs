/*
 * Serves files from a fixed root for GET requests only. It strips the query, maps "/" to
 * "/index.html" and turns backslashes into slashes, then resolves the path against the root. Paths
 * outside the root get 403, missing files 404 and read failures 500. Otherwise the whole file is
 * read into memory and sent with a content type chosen by extension.
 */
using System.IO;
using RhinoBanana.Adapters.Storage;

namespace RhinoBanana.Adapters.Web;

internal sealed class StaticFileHandler
{
    private readonly string _root;

    internal StaticFileHandler(string root)
    {
        _root = System.IO.Path.GetFullPath(root);
    }

    internal async Task HandleAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        var rawPath = request.RawPath.Split('?')[0];
        if (rawPath == "/") rawPath = "/index.html";

        rawPath = rawPath.Replace('\\', '/');

        // Trimming the leading slash keeps Path.Combine from treating the request path as rooted
        // and dropping _root.
        var combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(_root, rawPath.TrimStart('/')));
        // A request such as "/../secret.txt" resolves above the root and is refused.
        if (!PathGuard.IsWithinRoot(_root, combined))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 403, "Forbidden", "").ConfigureAwait(false);
            return;
        }

        if (!System.IO.File.Exists(combined))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        try
        {
            var bytes = await AsyncFile.ReadAllBytesAsync(combined, token).ConfigureAwait(false);
            var contentType = ContentTypeProvider.GetContentType(System.IO.Path.GetExtension(combined));
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", bytes, contentType).ConfigureAwait(false);
        }
        catch
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 500, "Internal Server Error", "").ConfigureAwait(false);
        }
    }
}
