using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Utils;

namespace RhinoBanana.Services.WebServer.Api
{
    /// <summary>
    /// Saves images (URL/data URL/local paths/base64) into the current document's output directory with naming: "RB {title} yyyy-MM-dd HH.mm.ss.{ext}".
    /// Processes files sequentially and collects warnings for missing/unsupported files.
    /// </summary>
    internal sealed class SaveFilesEndpoint : IApiEndpoint
    {
        /// <summary>
        /// Used when the supplied title is empty, or when nothing is left after sanitizing.
        /// </summary>
        private const string PromptTitleFallback = "Prompt";
        /// <summary>
        /// One client instance serves every download this class makes, across all requests.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// The route comparison ignores case; the HTTP method is not checked here but in
        /// HandleAsync.
        /// </summary>
        public bool Matches(HttpRequest request)
        {
            var route = AppConstantsProvider.Current.WebServer.Api.Routes.SaveFiles;
            return string.Equals(request.Path, route, StringComparison.OrdinalIgnoreCase);
        }

        public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            // Only POST is served, and other methods are answered before the body is read.
            if (!request.IsPost)
            {
                await HttpResponseWriter
                    .WriteResponseAsync(stream, Constants.Http.StatusMethodNotAllowed, "Method Not Allowed", Constants.Messages.MethodNotAllowed)
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                // The body is read up to the configured inbound byte limit, and the same limit
                // later caps each decoded or downloaded image.
                int maxInbound = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
                byte[] data = await HttpRequestBodyReader
                    .ReadAsync(stream, request.Headers, maxInbound, token)
                    .ConfigureAwait(false);

                // A body of JSON null, or one without a "files" array, leaves the files null,
                // which produces the empty ok reply.
                var req = JsonSerializer.Deserialize<SaveFilesRequest>(data);
                // The caller's Authorization header, if any, is passed along unchanged and is used
                // only for HTTP downloads from hosts accepted by IsEligibleHost.
                _ = request.Headers.TryGetValue("Authorization", out string? authHeader);

                byte[] json = await SaveFilesJsonAsync(req?.Files, req?.PromptTitle, authHeader, token).ConfigureAwait(false);

                await HttpResponseWriter
                    .WriteResponseAsync(stream, Constants.Http.StatusOk, "OK", json, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Exceptions that escape the save step, such as a JsonException from a malformed
                // body, are turned into an error response here.
                await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reply shapes: no files gives ok with an empty list; no output folder gives ok false with
        /// an error; nothing saved gives ok false with the first warning as the error; some saved
        /// gives ok with the paths, plus warnings when any source failed.
        /// </summary>
        private static async Task<byte[]> SaveFilesJsonAsync(
            string[]? files,
            string? promptTitle,
            string? authHeader,
            CancellationToken token)
        {
            // With nothing to save, the output folder is not looked up, so this reply succeeds
            // even when no folder is set.
            if (files == null || files.Length == 0)
            {
                var okEmpty = new { ok = true, saved = Array.Empty<string>() };
                return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(okEmpty));
            }

            string outputDir = string.Empty;
            var uiTcs = new TaskCompletionSource<string>();

            // The folder path is stored in the active document's strings and is read inside a
            // UI-thread callback; the TaskCompletionSource hands back either the value or the
            // exception.
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    string docKey = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.OutputDir;
                    outputDir = doc?.Strings.GetValue(docKey) ?? string.Empty;
                    uiTcs.SetResult(outputDir);
                }
                catch (Exception ex)
                {
                    uiTcs.SetException(ex);
                }
            });

            // Awaiting rethrows any exception raised in the callback, and that exception reaches
            // HandleAsync's error handler.
            outputDir = await uiTcs.Task.ConfigureAwait(false);

            // No active document, or no stored folder, gives an empty string and this error reply.
            if (string.IsNullOrWhiteSpace(outputDir))
            {
                var err = new { ok = false, error = "Please select output folder for the model." };
                return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(err));
            }

            // Creates the folder if it is missing and does nothing if it already exists.
            _ = Directory.CreateDirectory(outputDir);

            string sanitizedTitle = SanitizePromptTitle(promptTitle);
            // One timestamp for the whole batch: three PNG sources share one base name and are
            // told apart as the plain name, then " (2)" and " (3)".
            var timestamp = DateTime.Now;
            var saved = new List<string>(files.Length);
            var warnings = new List<string>();

            foreach (var src in files)
            {
                // Blank entries are skipped without a warning; if every entry is blank, the reply
                // is the generic "No files could be saved." error.
                if (string.IsNullOrWhiteSpace(src))
                {
                    continue;
                }

                try
                {
                    string? path = await SaveOneFileAsync(
                        src,
                        outputDir,
                        sanitizedTitle,
                        timestamp,
                        authHeader,
                        token).ConfigureAwait(false);

                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        saved.Add(path);
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept, in source order, and the loop goes on
                    // with the next source.
                    string warning = ex.Message;
                    warnings.Add(warning);
                    Rhino.RhinoApp.WriteLine("RhinoBanana: failed saving file: " + warning);
                }
            }

            // When nothing was saved, the first warning becomes the error text, and the full
            // warning list is still returned.
            if (saved.Count == 0)
            {
                string reason = warnings.Count > 0 ? warnings[0] : "No files could be saved.";
                var err = new { ok = false, error = reason, saved = Array.Empty<string>(), warnings = warnings.ToArray() };
                return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(err));
            }

            if (warnings.Count > 0)
            {
                var okWithWarnings = new
                {
                    ok = true,
                    saved = saved.ToArray(),
                    warnings = warnings.ToArray()
                };
                return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(okWithWarnings));
            }

            var ok = new { ok = true, saved = saved.ToArray() };
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ok));
        }

        /// <summary>
        /// Saves one source string into <paramref name="outputDir"/> and returns the final saved file path.
        /// Supports URL, file_path, raw local file path, data URL, and base64-only image payload.
        /// </summary>
        private static async Task<string> SaveOneFileAsync(
            string src,
            string outputDir,
            string promptTitle,
            DateTime timestamp,
            string? authHeader,
            CancellationToken token)
        {
            // If src doesn't look like a URL, try to interpret it as a local path.
            if (!Regex.IsMatch(src, @"^\s*(data:|https?://|file://)", RegexOptions.IgnoreCase))
            {
                // The trimmed text is tested as a path and then as base64; a relative path is
                // resolved against the process's current directory.
                string path = src.Trim();

                // Case 1: raw local file path that exists - copy it to output dir.
                if (File.Exists(path))
                {
                    string fullSrc = Path.GetFullPath(path);
                    if (!IsLocalImageFile(fullSrc))
                    {
                        throw new InvalidOperationException("Only local image files can be saved.");
                    }

                    // A file already inside the output folder is reported by its full path and is
                    // not copied. The separator appended to the prefix keeps a sibling folder
                    // whose name merely begins with the output folder's name from counting as
                    // inside.
                    string fullOut = Path.GetFullPath(outputDir);
                    if (fullSrc.StartsWith(fullOut + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(fullSrc, fullOut, StringComparison.OrdinalIgnoreCase))
                    {
                        // Already inside output dir - return as-is.
                        return fullSrc;
                    }

                    // The source's own extension is kept, and an image with no extension is named
                    // .png by BuildOutputFilePath.
                    string ext = Path.GetExtension(fullSrc);
                    string destPath = BuildOutputFilePath(outputDir, ext, promptTitle, timestamp);
                    File.Copy(fullSrc, destPath, overwrite: true);
                    return destPath;
                }

                // Case 2: raw base64 image (no data: URL prefix). Decode and save.
                if (TryDecodeBase64Image(path, out var bytes, out var decodedExt))
                {
                    string savedPath = BuildOutputFilePath(outputDir, decodedExt, promptTitle, timestamp);
                    await Utils.AsyncFile.WriteAllBytesAsync(savedPath, bytes, token).ConfigureAwait(false);
                    return savedPath;
                }

                // Reached when the text is neither an existing file nor a decodable base64 image;
                // the message quotes at most 160 characters of it.
                throw new FileNotFoundException("Unrecognized file reference (not a URL/data URL/base64 image, and not an existing path): " + Truncate(path, 160));
            }

            // Default extension, which the data URL and HTTP branches overwrite.
            string extension = ".png";

            byte[] fileBytes;

            if (src.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                (fileBytes, extension) = DecodeDataUrl(src);
            }
            else if (src.TrimStart().StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // Prefer direct copy for file:// to avoid loading into memory.
                var fileUri = new Uri(src.Trim());
                // LocalPath turns the file URI into an OS path with escapes decoded. As with plain
                // paths, the file must exist and pass IsLocalImageFile, and the copy returns
                // before the size limit below.
                string localPath = fileUri.LocalPath;

                if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                {
                    throw new FileNotFoundException("File URL does not exist: " + Truncate(src.Trim(), 200));
                }

                if (!IsLocalImageFile(localPath))
                {
                    throw new InvalidOperationException("Only local image files can be saved.");
                }

                string ext = Path.GetExtension(localPath);
                string destPath = BuildOutputFilePath(outputDir, ext, promptTitle, timestamp);
                File.Copy(localPath, destPath, overwrite: true);
                return destPath;
            }
            else
            {

                // Any remaining source starts with http or https; the response is disposed when
                // this method returns.
                var uri = new Uri(src.Trim());

                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                using var resp = await SendWithOptionalAuthAsync(req, authHeader, token).ConfigureAwait(false);

                // A 401 or 403 that survives the auth retries is reported as unauthorized, and any
                // other non-success status throws from EnsureSuccessStatusCode.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new InvalidOperationException($"Unauthorized downloading {uri}");
                }

                _ = resp.EnsureSuccessStatusCode();

                string? mediaType = resp.Content.Headers.ContentType?.MediaType;
                // A listed Content-Type decides the extension, otherwise the URL path does: a
                // response typed application/octet-stream for a path ending "/a.webp" is saved as
                // .webp. With neither, the name ends in .png.
                extension = MimeToExtension(mediaType ?? string.Empty) ?? Path.GetExtension(uri.AbsolutePath);
                if (string.IsNullOrWhiteSpace(extension))
                {
                    extension = ".png";
                }

                fileBytes = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            }

            // The limit applies only to decoded data URLs and downloads, because local copies have
            // already returned.
            int max = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            if (fileBytes.Length > max)
            {
                throw new InvalidOperationException($"Image too large ({fileBytes.Length} bytes).");
            }

            string outputPath = BuildOutputFilePath(outputDir, extension, promptTitle, timestamp);
            await AsyncFile.WriteAllBytesAsync(outputPath, fileBytes, token).ConfigureAwait(false);
            return outputPath;
        }

        /// <summary>
        /// Sends an HTTP GET request, adding Firebase auth header if eligible.
        /// First attempts without auth; on 401/403 retries with auth added.
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithOptionalAuthAsync(HttpRequestMessage req, string? authHeader, CancellationToken token)
        {
            // Auth is considered only for an https URL whose host IsEligibleHost accepts, and only
            // when the header is non-blank.
            bool useAuth = !string.IsNullOrWhiteSpace(authHeader) &&
                           req.RequestUri != null &&
                           string.Equals(req.RequestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                           IsEligibleHost(req.RequestUri.Host);

            // The first attempt always goes without credentials. ResponseHeadersRead completes
            // once the headers arrive, so the caller reads the body later.
            var firstResp = await Http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);

            // A request that is not eligible for auth, or any status other than 401/403, ends here
            // with the first response.
            if (!useAuth || (firstResp.StatusCode != HttpStatusCode.Unauthorized && firstResp.StatusCode != HttpStatusCode.Forbidden))
            {
                return firstResp;
            }

            firstResp.Dispose();

            // A new message is built because an HttpRequestMessage cannot be sent twice, and the
            // header is added without validation so its value passes through verbatim.
            using var retryReq = new HttpRequestMessage(req.Method, req.RequestUri);
            retryReq.Headers.TryAddWithoutValidation("Authorization", authHeader);

            var retryResp = await Http
                .SendAsync(retryReq, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);

            if (retryResp.StatusCode != HttpStatusCode.Unauthorized && retryResp.StatusCode != HttpStatusCode.Forbidden)
            {
                return retryResp;
            }

            // Fallback: convert "Bearer <token>" to "Firebase <token>" style
            string ah = authHeader ?? string.Empty;
            // A third attempt is made only for a Bearer header: "Bearer abc" is resent as
            // "Firebase abc". Any other scheme returns the second 401/403 response as it is.
            if (!string.IsNullOrWhiteSpace(ah) &&
                ah.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                retryResp.Dispose();

                using var firebaseReq = new HttpRequestMessage(req.Method, req.RequestUri);
                string rawToken = ah.Substring("Bearer ".Length);
                firebaseReq.Headers.TryAddWithoutValidation("Authorization", "Firebase " + rawToken);

                return await Http
                    .SendAsync(firebaseReq, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
            }

            return retryResp;
        }

        /// <summary>
        /// Builds full output path with unique filename (handles name collisions by appending "(2)", "(3)", etc.).
        /// </summary>
        private static string BuildOutputFilePath(string outputDir, string extension, string promptTitle, DateTime timestamp)
        {
            // Ensure extension begins with "."
            string ext = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
            // Normalizes the extension: "jpg" becomes ".jpg" and a blank value becomes ".png".
            if (!ext.StartsWith(".", StringComparison.Ordinal))
            {
                ext = "." + ext;
            }

            // The name is "RB ", the sanitized title, the date as yyyy-MM-dd and the time with
            // dots between the parts, which keeps colons out of the name since Windows file names
            // cannot contain them.
            string baseName = $"RB {promptTitle} {timestamp:yyyy-MM-dd} {timestamp:HH.mm.ss}";
            string fileName = baseName + ext;
            string destPath = Path.Combine(outputDir, fileName);

            if (!File.Exists(destPath))
            {
                return destPath;
            }

            // Handle name collision: append suffix.
            int counter = 2;
            // Counts up from 2 until a free name is found, giving " (2)" and then " (3)" before
            // the extension; only files already on disk are checked.
            while (File.Exists(destPath))
            {
                string suffix = $" ({counter})";
                fileName = baseName + suffix + ext;
                destPath = Path.Combine(outputDir, fileName);
                counter++;
            }

            return destPath;
        }

        /// <summary>
        /// Sanitizes a prompt/session title so it is safe to use inside file names.
        /// Also enforces a stable fallback value.
        /// </summary>
        private static string SanitizePromptTitle(string? value)
        {
            // Null, empty or all-whitespace input goes straight to the fallback.
            string raw = (value ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return PromptTitleFallback;
            }

            // The invalid set comes from the current OS, so on Windows characters such as ':' and
            // '?' are replaced, while other systems may keep them.
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(raw.Length);

            foreach (char ch in raw)
            {
                // Each control or invalid character becomes one '-' rather than being dropped.
                if (char.IsControl(ch) || Array.IndexOf(invalidChars, ch) >= 0)
                {
                    _ = sb.Append('-');
                    continue;
                }

                _ = sb.Append(ch);
            }

            // Example: "a/b  c." becomes "a-b  c.", then "a-b c.", and trimming trailing dots and
            // spaces gives "a-b c".
            string cleaned = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            cleaned = cleaned.TrimEnd('.', ' ');

            // A title made only of dots and spaces ends up empty and falls back to "Prompt".
            return cleaned.Length == 0 ? PromptTitleFallback : cleaned;
        }

        /// <summary>
        /// Decodes a data URL with optional base64 encoding.
        /// </summary>
        private static (byte[] bytes, string ext) DecodeDataUrl(string dataUrl)
        {
            string s = dataUrl.Trim();
            int comma = s.IndexOf(',');
            // Text without a comma throws, and SaveFilesJsonAsync records the message as a
            // warning.
            if (comma < 0)
            {
                throw new FormatException("Invalid data URL.");
            }

            // The header is everything between "data:" and the first comma:
            // "data:image/jpeg;base64,..." gives "image/jpeg;base64", so the payload is
            // base64-decoded and saved as .jpg.
            string header = s.Substring("data:".Length, comma - "data:".Length);
            string payload = s.Substring(comma + 1);
            bool isBase64 = header.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) >= 0;
            string mime = header.Split(';')[0].Trim();
            string ext = MimeToExtension(mime) ?? ".png";

            // A payload that is not base64 is percent-decoded and stored as its UTF-8 bytes, and
            // an unknown or missing media type is saved as .png.
            byte[] bytes = isBase64
                ? Convert.FromBase64String(payload)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));

            return (bytes, ext);
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, and unlisted types return null so each
        /// caller picks its own fallback.
        /// </summary>
        private static string? MimeToExtension(string mime)
        {
            string m = (mime ?? string.Empty).Trim().ToLowerInvariant();
            return m switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "image/jpg" => ".jpg",
                "image/webp" => ".webp",
                "image/gif" => ".gif",
                "image/svg+xml" => ".svg",
                _ => null
            };
        }

        /// <summary>
        /// Attempts to decode a base64 string into image bytes.
        /// Requires valid base64, length >= 128 characters, and detectable image format.
        /// </summary>
        private static bool TryDecodeBase64Image(string s, out byte[] bytes, out string extension)
        {
            // The out values are set before any early return, so a false result leaves an empty
            // array and ".png".
            bytes = Array.Empty<byte>();
            extension = ".png";

            string trimmed = (s ?? string.Empty).Trim();
            // Text shorter than 128 characters is never treated as base64.
            if (trimmed.Length < 128)
            {
                return false;
            }

            // Quick heuristic: base64 chars only (A-Z a-z 0-9 + / = newlines allowed)
            if (!Regex.IsMatch(trimmed, @"^[A-Za-z0-9+/=\r\n]+$"))
            {
                return false;
            }

            try
            {
                // Invalid base64, such as a bad length or bad padding, returns false instead of
                // throwing.
                bytes = Convert.FromBase64String(trimmed);
            }
            catch
            {
                return false;
            }

            // Decoding alone is not enough: the bytes must begin with a signature
            // DetectImageExtension recognizes, so text made only of letters and digits is not
            // saved as an image.
            string? ext = DetectImageExtension(bytes);
            if (ext == null)
            {
                return false;
            }

            extension = ext;
            return true;
        }

        /// <summary>
        /// Detects image format from magic bytes (PNG, JPG, WEBP, GIF).
        /// </summary>
        private static string? DetectImageExtension(byte[] bytes)
        {
            // PNG
            if (bytes.Length >= 8 &&
                bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
                bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
            {
                return ".png";
            }

            // JPG
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return ".jpg";
            }

            // WEBP: "RIFF" .... "WEBP"
            if (bytes.Length >= 12 &&
                bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F' &&
                bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
            {
                return ".webp";
            }

            // GIF: "GIF8"
            if (bytes.Length >= 6 &&
                bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8' && // GIF87a/89a
                (bytes[4] == '9' || bytes[4] == '7') && bytes[5] == 'a')
            {
                return ".gif";
            }

            // Reached for any other content, including arrays shorter than every signature; each
            // check above tests the length first, so it never reads past the end.
            return null;
        }

        /// <summary>
        /// Checks if a file is a local image file (by extension or magic bytes).
        /// </summary>
        private static bool IsLocalImageFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Check extension via ContentTypeProvider.
            try
            {
                // If ContentTypeProvider maps the extension to a type it counts as a common web
                // image, the file is accepted without being opened. An exception here only moves
                // on to sniffing.
                string ext = Path.GetExtension(path);
                string ct = ContentTypeProvider.GetContentType(ext);
                if (ContentTypeProvider.IsCommonWebImage(ct))
                {
                    return true;
                }
            }
            catch
            {
                // Unknown extension; fall back to signature sniffing below.
            }

            // Fallback: sniff a small prefix for common image signatures.
            try
            {
                // Otherwise at most the first 12 bytes are read, which covers the longest
                // signature DetectImageExtension checks.
                byte[] head = new byte[12];
                using (var fs = File.OpenRead(path))
                {
                    int read = fs.Read(head, 0, head.Length);
                    if (read <= 0)
                    {
                        return false;
                    }

                    if (read < head.Length)
                    {
                        // Shrinking the buffer to the bytes actually read keeps a short file's
                        // zero padding out of the signature tests.
                        Array.Resize(ref head, read);
                    }

                    return DetectImageExtension(head) != null;
                }
            }
            catch
            {
                // A file that cannot be opened or read counts as not an image.
                return false;
            }
        }

        /// <summary>
        /// Truncates a string to the specified maximum length for error messages.
        /// </summary>
        private static string Truncate(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s) || maxLen <= 0)
            {
                return string.Empty;
            }

            // The result can be one character longer than maxLen because of the appended ellipsis:
            // a 200-character string cut at 160 gives 161 characters.
            return s.Length <= maxLen ? s : s.Substring(0, maxLen) + "…";
        }

        /// <summary>
        /// Determines if a host is eligible for Firebase auth header injection.
        /// Supports: firebasestorage.googleapis.com, *.googleapis.com, *.cloudfunctions.net,
        /// *.firebaseio.com, *.firebaseapp.com and *.firebasestorage.app.
        /// </summary>
        internal static bool IsEligibleHost(string host)
        {
            // The host is trimmed, stripped of a trailing dot and lower-cased before matching, so
            // "Storage.GoogleAPIs.com." is checked as "storage.googleapis.com". The suffixes
            // include their leading dot, so "xgoogleapis.com" does not match.
            string h = (host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            return h == "firebasestorage.googleapis.com" ||
                   h.EndsWith(".googleapis.com", StringComparison.Ordinal) ||
                   h.EndsWith(".cloudfunctions.net", StringComparison.Ordinal) ||
                   h.EndsWith(".firebaseio.com", StringComparison.Ordinal) ||
                   h.EndsWith(".firebaseapp.com", StringComparison.Ordinal) ||
                   h.EndsWith(".firebasestorage.app", StringComparison.Ordinal);
        }

        /// <summary>
        /// Bound to the JSON names "files" and "promptTitle"; with default serializer options,
        /// these names must match case exactly.
        /// </summary>
        private sealed class SaveFilesRequest
        {
            [JsonPropertyName("files")]
            public string[]? Files { get; set; }

            [JsonPropertyName("promptTitle")]
            public string? PromptTitle { get; set; }
        }
    }
}
