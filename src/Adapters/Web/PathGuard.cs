/*
 * Decides whether a path resolves inside a root directory by normalizing both with GetFullPath and
 * then inspecting the path relative to the root. Blank input, or a path that GetFullPath rejects,
 * counts as outside.
 */
namespace RhinoBanana.Adapters.Web;

internal static class PathGuard
{
    internal static bool IsWithinRoot(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string rootFull;
        string pathFull;

        try
        {
            rootFull = System.IO.Path.GetFullPath(root);
            pathFull = System.IO.Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }

        var relative = GetRelativePath(rootFull, pathFull);
        // A leading ".." means the path climbs out of the root: root C:\web with path C:\web\..\x
        // gives "..\x". A child whose name itself starts with "..", such as "..data", is also
        // rejected.
        if (relative.StartsWith("..", System.StringComparison.Ordinal))
        {
            return false;
        }

        // For a path on another drive, GetRelativePath returns that absolute path, which is
        // rooted.
        if (System.IO.Path.IsPathRooted(relative))
        {
            return false;
        }

        return true;
    }

    internal static string GetRelativePath(string rootFull, string pathFull)
    {
        return System.IO.Path.GetRelativePath(rootFull, pathFull);
    }
}
