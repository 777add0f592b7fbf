/*
 * Maps a file extension to the Content-Type header value to send, and checks whether a content
 * type is one of four common raster image formats.
 */
using System;

namespace RhinoBanana.Services.WebServer;

internal static class ContentTypeProvider
{
    internal static string GetContentType(string extension)
    {
        // Matching ignores case, so '.PNG' gives 'image/png'. The leading dot is part of the key.
        // Text types carry charset=utf-8 and binary types do not. Unknown extensions get
        // 'application/octet-stream'.
        switch (extension.ToLowerInvariant())
        {
            case ".html": return "text/html; charset=utf-8";
            case ".htm": return "text/html; charset=utf-8";
            case ".js": return "application/javascript; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".json": return "application/json; charset=utf-8";
            case ".png": return "image/png";
            case ".jpg": return "image/jpeg";
            case ".jpeg": return "image/jpeg";
            case ".webp": return "image/webp";
            case ".gif": return "image/gif";
            case ".svg": return "image/svg+xml";
            case ".map": return "application/json; charset=utf-8";
            case ".ico": return "image/x-icon";
            case ".txt": return "text/plain; charset=utf-8";
            case ".woff2": return "font/woff2";
            default: return "application/octet-stream";
        }
    }

    /// <summary>
    /// Compares whole strings ignoring case, so a value with parameters such as 'image/png; q=1'
    /// does not match. SVG and icon types are not counted.
    /// </summary>
    internal static bool IsCommonWebImage(string contentType)
    {
        return string.Equals(contentType, "image/png", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contentType, "image/gif", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contentType, "image/webp", StringComparison.OrdinalIgnoreCase);
    }
}
