/*
 * Converts between absolute paths and forward-slash paths relative to a RhinoBanana folder under
 * the user's roaming application data, and gives the Assets folder beneath it. Every other method
 * starts with TryGetAppRoot, so an unresolvable application data folder fails all of them with one
 * shared message. The two conversion methods both reduce input to a full path and reject it when
 * PathGuard.IsWithinRoot does not accept it for the app root. Rejected input returns false with an
 * error message rather than throwing.
 */
using System;
using System.IO;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary
{
    internal static class MaterialLibraryPath
    {
        private const string AppRootFolderName = "RhinoBanana";
        private const string MaterialsFolderName = "Assets";

        internal static bool TryGetAppRoot(out string appRoot, out string error)
        {
            appRoot = null;
            error = null;

            // GetFolderPath gives an empty string when the folder can't be resolved, and the check
            // below turns that into a failure.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                error = "Unable to resolve application data folder.";
                return false;
            }

            appRoot = Path.Combine(appData, AppRootFolderName);
            return true;
        }

        internal static bool TryGetMaterialsRoot(out string materialsRoot, out string error)
        {
            materialsRoot = null;
            error = null;

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            materialsRoot = Path.Combine(appRoot, MaterialsFolderName);
            return true;
        }

        internal static bool TryResolveAppRelativePath(string input, out string fullPath, out string error)
        {
            fullPath = null;
            error = null;

            // Null becomes empty and surrounding spaces are dropped, so null, "" and "   " all end
            // as "Missing path."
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

            // Backslashes become slashes and leading slashes are stripped, so "Assets\x.png"
            // becomes "Assets/x.png" before the platform separator is put back for joining.
            string normalizedRelative = relative.Replace('\\', '/').TrimStart('/');
            // GetFullPath collapses ".." segments, so "Assets/../../x" resolves to the application
            // data folder itself plus "x" and is then refused by the root check.
            string combinedFull = Path.GetFullPath(
                Path.Combine(appRoot, normalizedRelative.Replace('/', Path.DirectorySeparatorChar))
            );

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

            // A relative input here is resolved against the process's current directory, not the
            // app root.
            string fullInput = Path.GetFullPath(input);
            if (!PathGuard.IsWithinRoot(appRoot, fullInput))
            {
                error = "Path is outside app data root.";
                return false;
            }

            string rel = PathGuard.GetRelativePath(appRoot, fullInput);
            // The result uses forward slashes, the same form TryResolveAppRelativePath accepts
            // back.
            relativePath = rel.Replace('\\', '/');
            return true;
        }
    }
}
