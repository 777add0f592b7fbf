/*
 * Reads, sets and interactively picks the output folder stored as a string on the active Rhino
 * document. HandleAsync splits by path and method: GET on the output-dir route reports the stored
 * folder, POST on it stores a folder from the JSON body, and POST on the browse route opens a
 * folder dialog. Each of the three workers runs its body on Rhino's UI thread through
 * RhinoApp.InvokeOnUiThread and hands back UTF-8 JSON through a TaskCompletionSource, so the HTTP
 * code awaits a task instead of touching the document itself. Set and browse pass the folder
 * through NormalizeOutputDir before creating the directory and writing the document string.
 */
using RhinoBanana.Utils;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using RhinoBanana.Domain.Contracts.Generated;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Services;
using Eto.Forms;
using Rhino;


namespace RhinoBanana.Services.WebServer.Api;

/// <summary>
/// Manages the RhinoBanana document-scoped output folder preference.
/// </summary>
internal sealed class DocOutputDirEndpoint : IApiEndpoint
{
    /// <summary>
    /// Accepts both routes case-insensitively; HandleAsync repeats the same comparisons to decide
    /// which of the two it got.
    /// </summary>
    public bool Matches(HttpRequest request)
    {
        var routes = AppConstantsProvider.Current.WebServer.Api.Routes;
        return string.Equals(request.Path, routes.DocOutputDir, StringComparison.OrdinalIgnoreCase)
               || string.Equals(request.Path, routes.DocBrowseOutputDir, StringComparison.OrdinalIgnoreCase);
    }

    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        var routes = AppConstantsProvider.Current.WebServer.Api.Routes;

        // Set and browse report a missing document or a bad path as 200 with ok=false in the JSON;
        // WriteErrorAsync is reached only by exceptions, from body reading, parsing or a worker's
        // SetException.
        if (string.Equals(request.Path, routes.DocOutputDir, StringComparison.OrdinalIgnoreCase))
        {
            if (request.IsGet)
            {
                try
                {
                    var json = await GetDocOutputDirJsonAsync(token).ConfigureAwait(false);
                    await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json,
                        "application/json; charset=utf-8").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
                }

                return;
            }

            if (request.IsPost)
            {
                try
                {
                    var maxRequestBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
                    // The body is read with the MaxInboundBytes cap. Malformed JSON makes
                    // Deserialize throw into the catch below, while a literal null body yields a
                    // null OutputDir and so clears the setting.
                    var bytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxRequestBytes, token).ConfigureAwait(false);
                    var body = JsonSerializer.Deserialize<SetDocOutputDirRequest>(bytes);
                    var json = await SetDocOutputDirJsonAsync(body?.OutputDir, token).ConfigureAwait(false);
                    await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json,
                        "application/json; charset=utf-8").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
                }

                return;
            }

            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        // Browsing accepts only POST; any other method gets 405 without opening a dialog.
        if (string.Equals(request.Path, routes.DocBrowseOutputDir, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsPost)
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            else
            {
                try
                {
                    var json = await BrowseDocOutputDirJsonAsync(token).ConfigureAwait(false);

                    await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json,
                        "application/json; charset=utf-8").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
                }
            }

            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
    }

    /// <summary>
    /// Returns outputDir and oldOutputDir. With no active document both are empty, and a failure
    /// reading the document string is swallowed and treated as no folder.
    /// </summary>
    private static Task<byte[]> GetDocOutputDirJsonAsync(CancellationToken token)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var storedDir = string.Empty;
                if (doc != null)
                    try
                    {
                        var key = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.OutputDir;
                        storedDir = doc.Strings.GetValue(key) ?? string.Empty;
                    }
                    catch
                    {
                        storedDir = string.Empty;
                    }

                // Keep the API deterministic: if the stored directory no longer exists
                // (perhaps user moved the file), clear it and return the old value.
                var oldDir = string.Empty;
                // Only the local values change here; the document string keeps the missing path,
                // so the next GET reports it again. Example: a stored D:\renders that was deleted
                // on disk yields outputDir empty and oldOutputDir D:\renders. An exception from
                // the existence check is handled the same way as a missing folder.
                if (!string.IsNullOrWhiteSpace(storedDir))
                    try
                    {
                        if (!Directory.Exists(storedDir))
                        {
                            oldDir = storedDir;
                            storedDir = string.Empty;
                        }
                    }
                    catch
                    {
                        oldDir = storedDir;
                        storedDir = string.Empty;
                    }

                var json = JsonSerializer.Serialize(new
                {
                    outputDir = storedDir,
                    oldOutputDir = oldDir,
                });
                tcs.SetResult(Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Stores a new output folder on the active document and answers ok with outputDir, or ok=false
    /// with error. A null, empty or whitespace outputDir is not an error: it normalizes to empty
    /// and clears the stored value.
    /// </summary>
    private static Task<byte[]> SetDocOutputDirJsonAsync(string outputDir, CancellationToken token)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    var json = JsonSerializer.Serialize(new { ok = false, error = "No active Rhino document." });
                    tcs.SetResult(Encoding.UTF8.GetBytes(json));
                    return;
                }

                // NormalizeOutputDir returns empty both for a cleared value and for a bad path, so
                // the error string, not the result, tells the two apart.
                var normalized = NormalizeOutputDir(outputDir, out var error);
                if (!string.IsNullOrEmpty(error))
                {
                    var json = JsonSerializer.Serialize(new { ok = false, error });
                    tcs.SetResult(Encoding.UTF8.GetBytes(json));
                    return;
                }

                try
                {
                    var key = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.OutputDir;
                    if (string.IsNullOrWhiteSpace(normalized))
                    {
                        doc.Strings.SetString(key, string.Empty);
                    }
                    else
                    {
                        // The folder is created before it is stored, so a path that cannot be
                        // created is reported as ok=false with the exception message and the
                        // previous value stays in place.
                        Directory.CreateDirectory(normalized);
                        doc.Strings.SetString(key, normalized);
                    }
                }
                catch (Exception ex)
                {
                    var json = JsonSerializer.Serialize(new { ok = false, error = ex.Message });
                    tcs.SetResult(Encoding.UTF8.GetBytes(json));
                    return;
                }

                var ok = JsonSerializer.Serialize(new { ok = true, outputDir = normalized ?? string.Empty });
                tcs.SetResult(Encoding.UTF8.GetBytes(ok));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Opens a modal Eto SelectFolderDialog, starting in the stored folder when it still exists,
    /// and stores the chosen folder. Cancelling, or a dialog that returns no directory, answers
    /// ok=true with canceled=true and the unchanged stored value, which may name a folder that is
    /// gone.
    /// </summary>
    private static Task<byte[]> BrowseDocOutputDirJsonAsync(CancellationToken token)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    var json = JsonSerializer.Serialize(new { ok = false, error = "No active Rhino document." });
                    tcs.SetResult(Encoding.UTF8.GetBytes(json));
                    return;
                }

                var dlg = new SelectFolderDialog {Title = "Select RhinoBanana output folder"};

                var currentKey = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.OutputDir;
                var current = doc.Strings.GetValue(currentKey) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
                    dlg.Directory = current;

                // ShowDialog holds this UI-thread callback until the user closes the dialog, so
                // the HTTP request stays pending for that whole time.
                var result = dlg.ShowDialog(null);
                var canceled = result != DialogResult.Ok;
                if (canceled || string.IsNullOrWhiteSpace(dlg.Directory))
                {
                    var cancelJson = JsonSerializer.Serialize(new
                    {
                        ok = true,
                        canceled = true,
                        outputDir = current,
                    });
                    tcs.SetResult(Encoding.UTF8.GetBytes(cancelJson));
                    return;
                }

                var normalized = NormalizeOutputDir(dlg.Directory, out var error);
                if (!string.IsNullOrEmpty(error))
                {
                    var json = JsonSerializer.Serialize(new { ok = false, error });
                    tcs.SetResult(Encoding.UTF8.GetBytes(json));
                    return;
                }

                // Unlike SetDocOutputDirJsonAsync, a failure here to create or store the folder is
                // not turned into ok=false; it goes to SetException and is written by
                // WriteErrorAsync.
                Directory.CreateDirectory(normalized);
                doc.Strings.SetString(currentKey, normalized);

                var payload = JsonSerializer.Serialize(new
                {
                    ok = true,
                    outputDir = normalized,
                });
                tcs.SetResult(Encoding.UTF8.GetBytes(payload));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Turns user input into an absolute path or empty. Whitespace is trimmed first, and empty
    /// input returns empty with error left null. A relative path resolves against the process's
    /// current directory, so "out" becomes a folder named out under it. When GetFullPath rejects
    /// the string, its message goes into error and the result is empty.
    /// </summary>
    private static string NormalizeOutputDir(string input, out string error)
    {
        error = null;
        var trimmed = (input ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            return string.Empty;

        try
        {
            var full = Path.GetFullPath(trimmed);
            // A trailing separator is removed, so "C:\out\" is stored as "C:\out"; a drive root
            // like "C:\" is kept.
            return Path.TrimEndingDirectorySeparator(full);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return string.Empty;
        }
    }
}
