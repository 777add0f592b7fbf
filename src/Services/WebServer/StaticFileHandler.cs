/*
 * Serves files from a fixed root folder for GET requests, refusing any request path that resolves
 * outside that folder.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.IO;
using Rhino;
using RhinoBanana.Utils;


namespace RhinoBanana.Services.WebServer;

internal sealed class StaticFileHandler
{
    private readonly string _root;

    internal StaticFileHandler(string root)
    {
        // The root is resolved once here so every request compares against the same absolute
        // folder.
        _root = Path.GetFullPath(root);
    }

    internal async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                .ConfigureAwait(false);

            return;
        }

        var path = request.RawPath.Split('?')[0];

        if (path == "/")
            path = "/index.html";

        // Backslashes become slashes and the leading slash is trimmed, since Path.Combine would
        // otherwise discard _root for a rooted second part. GetFullPath then collapses ..
        // segments, so /../secret.txt resolves above the root and gets 403.
        path = path.Replace('\\', '/');
        var combined = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
        if (!PathGuard.IsWithinRoot(_root, combined))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 403, "Forbidden", "")
                .ConfigureAwait(false);

            return;
        }

        if (!File.Exists(combined))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "")
                .ConfigureAwait(false);

            return;
        }

        try
        {
            var bytes = await AsyncFile.ReadAllBytesAsync(combined, token).ConfigureAwait(false);
            var contentType = ContentTypeProvider.GetContentType(Path.GetExtension(combined));

            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", bytes, contentType)
                .ConfigureAwait(false);
        }
        catch
        {
            // Any failure while reading or sending the file, cancellation included, is answered
            // with a bare 500.
            await HttpResponseWriter.WriteResponseAsync(stream, 500, "Internal Server Error", "")
                .ConfigureAwait(false);
        }
    }
}
