/*
 * Resolves paths for the model library against a RhinoBanana folder in the user's roaming
 * application data, whose Assets subfolder serves as the models root. TryGetAppRoot is the base of
 * every other method and its failure is passed straight through. TryResolveAppRelativePath turns a
 * relative request path into a full path, and TryToAppRelativePath does the reverse with forward
 * slashes. Both reject a full path that PathGuard.IsWithinRoot refuses for the app root, reporting
 * through the error out parameter instead of throwing.
 */
using System;
using System.IO;

namespace RhinoBanana.Adapters.Web.Api.ModelLibrary
{
    internal static class ModelLibraryPath
    {
        private const string AppRootFolderName = "RhinoBanana";
        private const string ModelsFolderName = "Assets";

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

            appRoot = Path.Combine(appData, AppRootFolderName);
            return true;
        }

        internal static bool TryGetModelsRoot(out string modelsRoot, out string error)
        {
            modelsRoot = null;
            error = null;

            string appRoot;
            if (!TryGetAppRoot(out appRoot, out error))
            {
                return false;
            }

            // The models root is the app root plus "Assets"; the folder is only named here, not
            // created.
            modelsRoot = Path.Combine(appRoot, ModelsFolderName);
            return true;
        }

        internal static bool TryResolveAppRelativePath(string input, out string fullPath, out string error)
        {
            fullPath = null;
            error = null;

            string relative = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(relative))
            {
                error = "Missing path.";
                return false;
            }

            // Rooted input is refused before any joining, since Path.Combine would otherwise
            // discard the app root in favour of it.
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

            // Mixed separators are unified first so that stripping leading slashes works for both
            // kinds, e.g. "//a\b" becomes "a/b".
            string normalizedRelative = relative.Replace('\\', '/').TrimStart('/');
            // Normalising with GetFullPath lets the containment check see the real target after
            // any "." or ".." parts.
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

            // Relative input is anchored to the current working directory here, which may lie
            // outside the app root.
            string fullInput = Path.GetFullPath(input);
            if (!PathGuard.IsWithinRoot(appRoot, fullInput))
            {
                error = "Path is outside app data root.";
                return false;
            }

            // Backslashes from the relative form are rewritten to forward slashes.
            string rel = PathGuard.GetRelativePath(appRoot, fullInput);
            relativePath = rel.Replace('\\', '/');
            return true;
        }
    }
}
