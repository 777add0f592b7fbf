/*
 * Serves two routes. GET /api/prompt-image returns an image file from disk, and POST
 * /api/prompt-image/browse opens a file picker and copies the chosen image into the prompt image
 * cache. GET accepts only an app-relative path to an existing file under the cache root or the
 * document output directory. That file must be a common web image no larger than the inbound byte
 * limit. Browse runs on the Rhino thread and applies the same type and size checks. It returns the
 * app-relative path of a uniquely named copy, which a later GET accepts because it lies under the
 * cache root.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Storage;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class PromptImageEndpoint : ApiEndpointBase
    {
        private const string LogContext = "prompt-image";

        protected override TrustedRequestPolicy TrustPolicy => TrustedRequestPolicy.Always;

        protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            if (string.Equals(request.Path, "/api/prompt-image", StringComparison.OrdinalIgnoreCase))
            {
                if (!request.IsGet)
                {
                    await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                    return;
                }

                await HandleImageStreamAsync(stream, request, token).ConfigureAwait(false);
                return;
            }

            if (string.Equals(request.Path, "/api/prompt-image/browse", StringComparison.OrdinalIgnoreCase))
            {
                if (!request.IsPost)
                {
                    await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                    return;
                }

                var jsonBytes = await BrowseImageJsonAsync(token).ConfigureAwait(false);
                await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", jsonBytes, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
                return;
            }

            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
        }

        private static async Task HandleImageStreamAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            // The file location comes from the path query parameter; a missing or blank value gets
            // 404.
            if (!QueryStringParser.TryGet(request.RawPath, "path", out var rawPath) || string.IsNullOrWhiteSpace(rawPath))
            {
                LogDebug($"GET rejected (missing path). rawPath='{request.RawPath}'");
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
                return;
            }

            // The value must resolve as an app-relative path. Absolute or otherwise rejected paths
            // get 404, and the resolver's error, if any, is logged.
            if (!AppDataPath.TryResolveAppRelativePath(rawPath, out var fullPath, out var error))
            {
                LogDebug($"GET rejected (invalid path). path='{rawPath}' err='{error ?? "invalid path"}'");
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
                return;
            }

            // Existence is checked before the allow-list, so the log tells a missing file apart
            // from a forbidden one, though both return 404.
            if (!File.Exists(fullPath))
            {
                LogDebug($"GET rejected (file missing). fullPath='{fullPath}'");
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
                return;
            }

            // The output directory may be null or blank; then only the cache root can admit a
            // file.
            var outputDir = await DocumentFileHelper.GetDocOutputDirAsync().ConfigureAwait(false);
            // This throws InvalidOperationException if the cache root cannot be resolved, and
            // nothing here catches it.
            var cacheRoot = GetPromptImageCacheRoot();
            if (!IsAllowedPromptImagePath(fullPath, outputDir, cacheRoot))
            {
                LogDebug($"GET rejected (path not allowed). fullPath='{fullPath}' cacheRoot='{cacheRoot}' outputDir='{outputDir ?? string.Empty}'");
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
                return;
            }

            // The content type comes only from the file extension, not from the file's bytes.
            var contentType = ContentTypeProvider.GetContentType(Path.GetExtension(fullPath));
            if (!ContentTypeProvider.IsCommonWebImage(contentType))
            {
                LogDebug($"GET rejected (unsupported content type). fullPath='{fullPath}' contentType='{contentType}'");
                await HttpResponseWriter.WriteResponseAsync(stream, 415, "Unsupported Media Type", string.Empty).ConfigureAwait(false);
                return;
            }

            var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            var info = new FileInfo(fullPath);
            // The inbound byte limit also caps the size of a served file; larger files get 413.
            if (info.Length > maxInboundBytes)
            {
                LogDebug($"GET rejected (file too large). fullPath='{fullPath}' bytes={info.Length} maxBytes={maxInboundBytes}");
                await HttpResponseWriter.WriteResponseAsync(stream, 413, "Payload Too Large", string.Empty).ConfigureAwait(false);
                return;
            }

            // The whole file is read into memory, bounded by the size check above.
            var bytes = await AsyncFile.ReadAllBytesAsync(fullPath, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", bytes, contentType).ConfigureAwait(false);
        }

        private static Task<byte[]> BrowseImageJsonAsync(CancellationToken token)
        {
            // The dialog is built and shown inside a delegate run through
            // RhinoThreadHelper.InvokeOnRhinoThreadAsync, and the JSON bytes come back through the
            // returned task.
            return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
            {
                using var dialog = new Eto.Forms.OpenFileDialog
                {
                    Title = "Select prompt image",
                    MultiSelect = false,
                    CheckFileExists = true
                };
                dialog.Filters.Add(new Eto.Forms.FileFilter("Image files", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp"));

                var result = dialog.ShowDialog(null);
                // Cancelling, or a blank file name, yields a data envelope with Canceled set to
                // true, not an error.
                if (result != Eto.Forms.DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.FileName))
                {
                    return JsonDataEnvelopeBytes(
                        new PromptImageBrowseResponse
                        {
                            Canceled = true
                        });
                }

                // The chosen file is turned into a full path before its type, size and cache name
                // are worked out.
                var selectedPath = Path.GetFullPath(dialog.FileName);
                var mimeType = ContentTypeProvider.GetContentType(Path.GetExtension(selectedPath));
                if (!ContentTypeProvider.IsCommonWebImage(mimeType))
                {
                    LogDebug($"BROWSE rejected (unsupported content type). source='{selectedPath}' contentType='{mimeType}'");
                    return JsonErrorEnvelopeBytes("unsupported_image_type", "Unsupported image type.");
                }

                // Reading FileInfo.Length can throw, for example when the file is gone. The
                // exception message is returned as image_metadata_error.
                try
                {
                    var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
                    var info = new FileInfo(selectedPath);
                    if (info.Length > maxInboundBytes)
                    {
                        LogDebug($"BROWSE rejected (file too large). source='{selectedPath}' bytes={info.Length} maxBytes={maxInboundBytes}");
                        return JsonErrorEnvelopeBytes("image_too_large", "Image too large.");
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"BROWSE rejected (file metadata error). source='{selectedPath}' err='{ex.Message}'");
                    return JsonErrorEnvelopeBytes("image_metadata_error", ex.Message);
                }

                string cachedPath;
                try
                {
                    // Any failure creating the folder, copying or converting the path is returned
                    // as cache_write_failed with the exception message.
                    cachedPath = CacheSelectedImage(selectedPath, mimeType);
                }
                catch (Exception ex)
                {
                    LogDebug($"BROWSE rejected (cache write failed). source='{selectedPath}' err='{ex.Message}'");
                    return JsonErrorEnvelopeBytes("cache_write_failed", ex.Message);
                }
                // FileName is the name of the original picked file, while Path points to the
                // cached copy.
                var fileName = Path.GetFileName(selectedPath);

                return JsonDataEnvelopeBytes(
                    new PromptImageBrowseResponse
                    {
                        Canceled = false,
                        Path = cachedPath,
                        FileName = fileName,
                        MimeType = mimeType
                    });
            });
        }

        /// <summary>
        /// The cache root is tried first. The output directory is used only when it is non-blank
        /// after trimming.
        /// </summary>
        private static bool IsAllowedPromptImagePath(string fullPath, string? outputDir, string cacheRoot)
        {
            if (PathGuard.IsWithinRoot(cacheRoot, fullPath))
            {
                return true;
            }

            var trimmedOutput = (outputDir ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(trimmedOutput) &&
                PathGuard.IsWithinRoot(trimmedOutput, fullPath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the source into the cache root as stem-guid.ext and returns the copy's
        /// app-relative path. For example, cat.png becomes cat- followed by 32 hex digits and .png.
        /// </summary>
        private static string CacheSelectedImage(string sourcePath, string mimeType)
        {
            var root = GetPromptImageCacheRoot();
            Directory.CreateDirectory(root);

            var safeStem = SanitizeFileNamePart(Path.GetFileNameWithoutExtension(sourcePath));
            if (string.IsNullOrWhiteSpace(safeStem))
            {
                safeStem = "image";
            }

            var ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(ext))
            {
                // A blank extension falls back to one derived from the MIME type.
                ext = ResolveExtension(mimeType);
            }

            // Adds a missing leading dot; the values from ResolveExtension already carry one.
            if (!ext.StartsWith(".", StringComparison.Ordinal))
            {
                ext = "." + ext;
            }

            var fileName = $"{safeStem}-{Guid.NewGuid():N}{ext}";
            var targetPath = Path.Combine(root, fileName);
            // The combined path is normalized and checked against the root, so the new file can
            // only be created inside the cache folder.
            targetPath = Path.GetFullPath(targetPath);
            if (!PathGuard.IsWithinRoot(root, targetPath))
            {
                throw new InvalidOperationException("Invalid cache path.");
            }

            // With overwrite set to false, an existing file with the same name makes File.Copy
            // throw rather than replace it.
            File.Copy(sourcePath, targetPath, overwrite: false);
            // The result is turned back into an app-relative path, the form the GET route
            // requires.
            if (!AppDataPath.TryToAppRelativePath(targetPath, out var appRelativePath, out var error))
            {
                throw new InvalidOperationException(error ?? "Invalid cache path.");
            }
            return appRelativePath;
        }

        /// <summary>
        /// Replaces each invalid file-name or control character with '-', then trims spaces and
        /// dashes from both ends. For example, " a/b- " becomes "a-b" on systems where '/' is
        /// invalid. An all-invalid value such as "///" ends up empty, and the caller then uses
        /// "image".
        /// </summary>
        private static string SanitizeFileNamePart(string? value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            var invalid = Path.GetInvalidFileNameChars();
            var builder = new System.Text.StringBuilder(trimmed.Length);
            foreach (var ch in trimmed)
            {
                if (Array.IndexOf(invalid, ch) >= 0 || char.IsControl(ch))
                {
                    builder.Append('-');
                    continue;
                }

                builder.Append(ch);
            }

            return builder.ToString().Trim().Trim('-');
        }

        /// <summary>
        /// Maps a few MIME types to dotted extensions; anything else, image/png included, gets
        /// ".png".
        /// </summary>
        private static string ResolveExtension(string? mimeType)
        {
            var normalized = (mimeType ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "image/jpeg" || normalized == "image/jpg")
            {
                return ".jpg";
            }

            if (normalized == "image/webp")
            {
                return ".webp";
            }

            if (normalized == "image/gif")
            {
                return ".gif";
            }

            if (normalized == "image/bmp")
            {
                return ".bmp";
            }

            return ".png";
        }

        /// <summary>
        /// Throws on failure. The GET handler lets that propagate, while inside browse it is caught
        /// as cache_write_failed.
        /// </summary>
        private static string GetPromptImageCacheRoot()
        {
            if (!AppDataPath.TryGetPromptImagesRoot(out var root, out var error))
            {
                throw new InvalidOperationException(error ?? "Unable to resolve prompt image cache folder.");
            }

            return root;
        }

        private static void LogDebug(string message)
        {
            DebugLogging.TryWriteApi(LogContext, message);
        }
    }
}
