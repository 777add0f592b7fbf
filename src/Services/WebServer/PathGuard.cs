/*
 * Decides whether a path resolves to a location inside a root folder, using the relative path
 * between the two.
 */
using System;
using System.IO;


namespace RhinoBanana.Services.WebServer;

internal static class PathGuard
{
    internal static bool IsWithinRoot(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
            return false;

        string rootFull;
        string pathFull;
        try
        {
            rootFull = Path.GetFullPath(root);
            pathFull = Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }

        var rel = GetRelativePath(rootFull, pathFull);
        // A relative path beginning with .. leaves the root, and one that is still rooted points
        // at another drive; the root itself gives . and passes.
        if (rel.StartsWith("..", StringComparison.Ordinal))
            return false;

        if (Path.IsPathRooted(rel))
            return false;
        return true;
    }

    private static string GetRelativePath(string rootFull, string pathFull)
    {
        return Path.GetRelativePath(rootFull, pathFull);
    }
}
