/*
 * Locates the prompt image cache: a PromptImages folder inside a RhinoBanana folder in the user's
 * roaming application data. TryGetAppRoot supplies the base directory, and every other method
 * fails early with its error when it cannot. Request paths go in through TryResolveAppRelativePath
 * as relative paths and come back out through TryToAppRelativePath as forward-slash relative
 * paths. Both first turn the path into a full one and then check it against the app root with
 * PathGuard.IsWithinRoot, so the checked root is the whole app folder, not just the cache folder.
 */
using System;
using System.IO;

namespace RhinoBanana.Adapters.Web.Api.PromptImageCache
{
    internal static class PromptImagePath
    {
        private const string AppRootFolderName = "RhinoBanana";
        private const string CacheFolderName = "PromptImages";

        internal static bool TryGetAppRoot(out string appRoot, out string error)
        {
            appRoot = null;
            error = null;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                error = "Unable to resolve application data folder.";
                return false;
            }

            // The app root is only composed as a string; nothing here checks whether it exists.
            appRoot = Path.Combine(appData, AppRootFolderName);
            return true;
        }

        internal static bool TryGetCacheRoot(out string cacheRoot, out string error)
        {
            cacheRoot = null;
            error = null;

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            // Callers get the cache folder as a full path beneath the app root.
            cacheRoot = Path.Combine(appRoot, CacheFolderName);
            return true;
        }

        internal static bool TryResolveAppRelativePath(string input, out string fullPath, out string error)
        {
            fullPath = null;
            error = null;

            // Trimming first means whitespace-only input is reported as missing rather than
            // resolved to the app root.
            string relative = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(relative))
            {
                error = "Missing path.";
                return false;
            }

            if (Path.IsPathRooted(relative))
            {
                error = "Absolute paths are not allowed.";
                return false;
            }

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            // For example, "PromptImages\a.png" becomes "PromptImages/a.png" and then, on Windows,
            // "PromptImages\a.png" again for Path.Combine.
            string normalizedRelative = relative.Replace('\\', '/').TrimStart('/');
            string combinedFull = Path.GetFullPath(
                Path.Combine(appRoot, normalizedRelative.Replace('/', Path.DirectorySeparatorChar))
            );

            // The containment test runs on the fully normalised path, so ".." segments that climb
            // above the app root are rejected here.
            if (!PathGuard.IsWithinRoot(appRoot, combinedFull))
            {
                error = "Path is outside app data root.";
                return false;
            }

            fullPath = combinedFull;
            return true;
        }

        internal static bool TryToAppRelativePath(string fullPath, out string relativePath, out string error)
        {
            relativePath = null;
            error = null;

            string input = (fullPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                error = "Missing path.";
                return false;
            }

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            // GetFullPath resolves relative or dotted input before containment is judged.
            string fullInput = Path.GetFullPath(input);
            if (!PathGuard.IsWithinRoot(appRoot, fullInput))
            {
                error = "Path is outside app data root.";
                return false;
            }

            string rel = PathGuard.GetRelativePath(appRoot, fullInput);
            // Output always uses forward slashes whatever the platform separator.
            relativePath = rel.Replace('\\', '/');
            return true;
        }
    }
}
