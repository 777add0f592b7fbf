/*
 * Handles a POST asking Rhino to open an image file from the document's output folder. The Path
 * field of the body, or File when Path is absent, is checked by NormalizeOpenPath against the
 * output folder. That folder is read on the UI thread, and the checked path is then passed to
 * Browser.Open on the UI thread. Validation failures and exceptions from opening come back as 200
 * responses with success=false and a message. Exceptions raised elsewhere, such as while reading
 * or parsing the body, go through WriteErrorAsync.
 */
using System.Text.Json;
using RhinoBanana.Domain.Contracts.Generated;
using Rhino;
using RhinoBanana.Utils;

namespace RhinoBanana.Services.WebServer.Api;

internal sealed class OpenFileEndpoint : IApiEndpoint
{
    public bool Matches(HttpRequest request)
        => string.Equals(request.Path, AppConstantsProvider.Current.WebServer.Api.Routes.OpenFile, StringComparison.OrdinalIgnoreCase);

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
            int maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            byte[] body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
            var payload = JsonSerializer.Deserialize<FileCommandRequest>(body);
            // Path takes precedence over File when both are present.
            string? requestedPath = payload?.Path ?? payload?.File;
            byte[] json = await OpenFileJsonAsync(requestedPath, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
        }
    }

    private static async Task<byte[]> OpenFileJsonAsync(string? path, CancellationToken token)
    {
        string outputDir = await GetDocOutputDirAsync().ConfigureAwait(false);
        // The output folder is fetched first so that NormalizeOpenPath runs off the UI thread;
        // only the open call itself is marshalled.
        string normalized = NormalizeOpenPath(path, outputDir, out string error);
        if (!string.IsNullOrEmpty(error))
        {
            string errorJson = JsonSerializer.Serialize(new
            {
                success = false,
                error
            });
            return System.Text.Encoding.UTF8.GetBytes(errorJson);
        }

        var tcs = new TaskCompletionSource<bool>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                Browser.Open(normalized);
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        // An exception from Browser.Open is rethrown by the await and turned into success=false
        // carrying its message.
        try
        {
            await tcs.Task.ConfigureAwait(false);
            string successJson = JsonSerializer.Serialize(new
            {
                success = true
            });
            return System.Text.Encoding.UTF8.GetBytes(successJson);
        }
        catch (Exception ex)
        {
            string errorJson = JsonSerializer.Serialize(new
            {
                success = false,
                error = ex.Message
            });
            return System.Text.Encoding.UTF8.GetBytes(errorJson);
        }
    }

    private static string NormalizeOpenPath(string? path, string outputDir, out string error)
    {
        // On success error stays null, and on any failure the returned path is null; the caller
        // tests error, not the return value.
        error = null!;
        string input = (path ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Missing file path.";
            return null!;
        }

        string root = (outputDir ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(root))
        {
            error = "Please select an output folder first.";
            return null!;
        }

        // Data URIs and web URLs are rejected before any path handling.
        if (input.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            error = "Only local files can be opened.";
            return null!;
        }

        if (input.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(input);
                input = uri.LocalPath;
            }
            catch
            {
                error = "Invalid file URL.";
                return null!;
            }
        }

        string fullPath;
        try
        {
            // Resolving to a full path collapses ".." segments before the root check.
            fullPath = Path.GetFullPath(input);
        }
        catch
        {
            error = "Invalid file path.";
            return null!;
        }

        // Checks run in the order containment, existence, then image type, so each failure gets
        // its own message.
        if (!PathGuard.IsWithinRoot(root, fullPath))
        {
            error = "Only files inside the output folder can be opened.";
            return null!;
        }

        if (!File.Exists(fullPath))
        {
            error = "File does not exist.";
            return null!;
        }

        string ext = Path.GetExtension(fullPath);
        string mime = ContentTypeProvider.GetContentType(ext);
        if (!ContentTypeProvider.IsCommonWebImage(mime))
        {
            error = "Unsupported file type.";
            return null!;
        }

        return fullPath;
    }

    /// <summary>
    /// Reads the output folder inside the UI thread callback. An absent document gives an empty
    /// string, which NormalizeOpenPath reports as no output folder selected.
    /// </summary>
    private static Task<string> GetDocOutputDirAsync()
    {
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
