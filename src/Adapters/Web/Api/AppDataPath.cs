/*
 * Locates the per-user RhinoBanana folder under the OS application data folder, along with its
 * Assets and PromptImages subfolders. It also converts between app-relative paths with forward
 * slashes and full paths. Every method follows the Try pattern: on failure it returns false, with
 * a message in error and the out path left null. Both conversions resolve the path fully and use
 * PathGuard to reject any result outside the app root.
 */
using System;
using System.IO;
using RhinoBanana.Adapters.Web.Api;

namespace RhinoBanana.Adapters.Web.Api
{
    internal static class AppDataPath
    {
        internal static bool TryGetAppRoot(out string appRoot, out string error)
        {
            appRoot = null;
            error = null;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // GetFolderPath returns an empty string when the folder is unavailable. That case is
            // reported as an error rather than building a relative root.
            if (string.IsNullOrWhiteSpace(appData))
            {
                error = "Unable to resolve application data folder.";
                return false;
            }

            appRoot = Path.Combine(appData, AppRootFolderName);
            return true;
        }

        internal static bool TryGetAssetsRoot(out string assetsRoot, out string error)
        {
            assetsRoot = null;
            error = null;
            string appRoot;
            // The error from TryGetAppRoot is passed through unchanged.
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            assetsRoot = Path.Combine(appRoot, AssetsFolderName);
            return true;
        }

        internal static bool TryGetPromptImagesRoot(out string promptImagesRoot, out string error)
        {
            promptImagesRoot = null;
            error = null;
            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            promptImagesRoot = Path.Combine(appRoot, PromptImagesFolderName);
            return true;
        }

        internal static bool TryResolveAppRelativePath(string input, out string fullPath, out string error)
        {
            fullPath = null;
            error = null;

            string normalizedInput = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedInput))
            {
                error = "Missing path.";
                return false;
            }

            // Rooted input such as "C:\x" or "\x" is refused outright; only paths relative to the
            // app root are accepted.
            if (Path.IsPathRooted(normalizedInput))
            {
                error = "Absolute paths are not allowed.";
                return false;
            }

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            string relative = normalizedInput.Replace('\\', '/').TrimStart('/');
            // Slashes of either kind become the platform separator, and GetFullPath collapses
            // "..". So "Assets/../../x" resolves to a sibling of the app root and is rejected by
            // the root check below.
            string combined = Path.GetFullPath(Path.Combine(appRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!PathGuard.IsWithinRoot(appRoot, combined))
            {
                error = "Path is outside app data root.";
                return false;
            }

            fullPath = combined;
            return true;
        }

        internal static bool TryToAppRelativePath(string fullPath, out string relativePath, out string error)
        {
            relativePath = null;
            error = null;

            string normalizedPath = (fullPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                error = "Missing path.";
                return false;
            }

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            // A relative input here is resolved against the process's current directory, not the
            // app root. The result uses forward slashes, so a file at RhinoBanana\Assets\a.png
            // under the data folder becomes "Assets/a.png".
            string resolvedPath = Path.GetFullPath(normalizedPath);
            if (!PathGuard.IsWithinRoot(appRoot, resolvedPath))
            {
                error = "Path is outside app data root.";
                return false;
            }

            string rel = PathGuard.GetRelativePath(appRoot, resolvedPath);
            relativePath = rel.Replace('\\', '/');
            return true;
        }

        /// <summary>
        /// These folder names fix where every stored app-relative path resolves.
        /// </summary>
        private const string AppRootFolderName = "RhinoBanana";
        private const string AssetsFolderName = "Assets";
        private const string PromptImagesFolderName = "PromptImages";
    }
}
