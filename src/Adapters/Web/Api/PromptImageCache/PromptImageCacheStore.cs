/*
 * Stores prompt images as files under the prompt-images folder of the app data and deletes them
 * again. SaveBytesAsync builds a file name from the sanitized request id, an optional file name
 * and a MIME-derived extension. It confirms the full path lies inside the cache root, writes the
 * bytes, and returns the app-relative path with the file name. Delete resolves an app-relative
 * path and removes the file only if it lies inside that same root.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Storage;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api.PromptImageCache;

internal sealed class PromptImageCacheStore
{
    /// <summary>
    /// Naming example: Id "a b/1", FileName "my photo.jpeg" and mimeType "image/png" give id "ab1",
    /// extension ".png" and file name "my photo-ab1.png". With no FileName the result is "ab1.png".
    /// </summary>
    internal async Task<PromptImageCacheActionResult> SaveBytesAsync(
        PromptImageCacheRequest request,
        byte[] bytes,
        string mimeType,
        CancellationToken token)
    {
        if (!TryGetCacheRoot(out var root, out var rootError))
        {
            return PromptImageCacheActionResult.Fail(rootError!);
        }

        Directory.CreateDirectory(root);

        var id = NormalizeId(request.Id);
        var wantsNamedFile = !string.IsNullOrWhiteSpace(request.FileName);
        var extension = ResolveExtension(mimeType, request.FileName);
        string fileName;
        string fullPath;
        if (wantsNamedFile)
        {
            var baseName = SanitizeBaseName(Path.GetFileNameWithoutExtension(request.FileName ?? string.Empty));
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "image";
            }

            fileName = $"{baseName}-{id}{extension}";
            fullPath = Path.Combine(root, fileName);
        }
        else
        {
            fileName = $"{id}{extension}";
            fullPath = Path.Combine(root, fileName);
        }

        // The path is made absolute before the containment check, so the compared path has no
        // relative segments.
        fullPath = Path.GetFullPath(fullPath);
        if (!PathGuard.IsWithinRoot(root, fullPath))
        {
            return PromptImageCacheActionResult.Fail("Invalid cache file path.");
        }

        await AsyncFile.WriteAllBytesAsync(fullPath, bytes, token).ConfigureAwait(false);
        // The file is already written at this point, so a failure here returns Fail while the file
        // stays on disk.
        if (!AppDataPath.TryToAppRelativePath(fullPath, out var relativePath, out var relativeError))
        {
            return PromptImageCacheActionResult.Fail(relativeError ?? "Unable to normalize cache path.");
        }

        return PromptImageCacheActionResult.Ok(relativePath!, fileName);
    }

    /// <summary>
    /// A file that does not exist still returns Ok, so deleting the same path twice is not an
    /// error.
    /// </summary>
    internal PromptImageCacheActionResult Delete(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return PromptImageCacheActionResult.Fail("Missing path.");
        }

        if (!TryGetCacheRoot(out var root, out var rootError))
        {
            return PromptImageCacheActionResult.Fail(rootError!);
        }

        if (!AppDataPath.TryResolveAppRelativePath(path, out var fullPath, out var pathError))
        {
            return PromptImageCacheActionResult.Fail(pathError ?? "Invalid path.");
        }

        // Only files under the prompt-images root may be deleted, even if the path resolves to
        // somewhere else in app data.
        if (!PathGuard.IsWithinRoot(root, fullPath))
        {
            return PromptImageCacheActionResult.Fail("Path not in cache folder.");
        }

        try
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            return PromptImageCacheActionResult.Ok(null, null);
        }
        catch (Exception ex)
        {
            return PromptImageCacheActionResult.Fail(ex.Message);
        }
    }

    private static bool TryGetCacheRoot(out string? root, out string? error)
    {
        return AppDataPath.TryGetPromptImagesRoot(out root, out error);
    }

    /// <summary>
    /// A known image MIME type wins over the file name. Otherwise the name's extension is returned
    /// as written, case included (for example ".JPEG"), and ".png" is the final fallback.
    /// </summary>
    private static string ResolveExtension(string? mimeType, string? fileName)
    {
        var normalizedMime = (mimeType ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizedMime == "image/png")
        {
            return ".png";
        }

        if (normalizedMime == "image/jpeg" || normalizedMime == "image/jpg")
        {
            return ".jpg";
        }

        if (normalizedMime == "image/webp")
        {
            return ".webp";
        }

        if (normalizedMime == "image/gif")
        {
            return ".gif";
        }

        if (normalizedMime == "image/bmp")
        {
            return ".bmp";
        }

        var fromName = Path.GetExtension(fileName ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(fromName))
        {
            return fromName;
        }

        return ".png";
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_' and truncates to 80 characters; char.IsLetterOrDigit
    /// also admits non-ASCII letters. An empty or fully stripped id becomes a fresh 32-character
    /// GUID, so every save gets a usable id. For example, "../x y" becomes "xy".
    /// </summary>
    private static string NormalizeId(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return Guid.NewGuid().ToString("N");
        }

        var sb = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
            {
                sb.Append(ch);
            }
        }

        var normalized = sb.ToString().Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return Guid.NewGuid().ToString("N");
        }

        if (normalized.Length > 80)
        {
            return normalized.Substring(0, 80);
        }

        return normalized;
    }

    /// <summary>
    /// Each invalid file-name character becomes '-'. Whitespace is trimmed, then leading and
    /// trailing dashes are removed. The result can be empty, and SaveBytesAsync replaces an empty
    /// result with "image".
    /// </summary>
    private static string SanitizeBaseName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var invalid = Path.GetInvalidFileNameChars();
        var value = input.Trim();
        foreach (var ch in invalid)
        {
            value = value.Replace(ch, '-');
        }

        return value.Trim().Trim('-');
    }
}
