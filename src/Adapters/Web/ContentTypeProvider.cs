/*
 * Maps a file extension to the Content-Type value sent with it, and tests whether a content type
 * is one of four raster image formats. Text-based types carry a UTF-8 charset; binary types do
 * not.
 */
namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Resolves common web file extensions to MIME types.
/// </summary>
internal static class ContentTypeProvider
{
    internal static string GetContentType(string extension)
    {
        // Lower-casing makes the match case-insensitive, so ".PNG" and ".png" both give
        // "image/png"; the extension must include its leading dot and must not be null.
        switch (extension.ToLowerInvariant())
        {
            case ".html":
            case ".htm":
                return "text/html; charset=utf-8";
            case ".js":
                return "application/javascript; charset=utf-8";
            case ".css":
                return "text/css; charset=utf-8";
            case ".json":
                return "application/json; charset=utf-8";
            case ".png":
                return "image/png";
            case ".jpg":
            case ".jpeg":
                return "image/jpeg";
            case ".webp":
                return "image/webp";
            case ".gif":
                return "image/gif";
            case ".svg":
                return "image/svg+xml";
            case ".glb":
                return "model/gltf-binary";
            case ".gltf":
                return "model/gltf+json";
            case ".map":
                return "application/json; charset=utf-8";
            case ".ico":
                return "image/x-icon";
            case ".txt":
                return "text/plain; charset=utf-8";
            case ".woff2":
                return "font/woff2";
            // Any unlisted extension, including one given without its leading dot, is served as
            // generic binary.
            default:
                return "application/octet-stream";
        }
    }

    internal static bool IsCommonWebImage(string contentType)
    {
        // Compares the whole string, so a value with parameters such as "image/png; charset=x"
        // does not match, and SVG and icon types are excluded.
        return string.Equals(contentType, "image/png", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contentType, "image/jpeg", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contentType, "image/gif", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contentType, "image/webp", System.StringComparison.OrdinalIgnoreCase);
    }
}
