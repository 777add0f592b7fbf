/*
 * Builds paths under the current user's application data folder for an updater working folder and
 * for an installed package. It can also list a package's subfolders and read a kept-version value
 * from the package manifest. TryGetUpdaterRoot yields the folder that the request, result and log
 * path helpers join file names to. TryGetPackageRoot yields the folder that GetVersionDirectories
 * and TryReadManifestKeepVersion read. The class holds no state. The listing and manifest reads
 * catch every exception and return an empty array or null instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RhinoBanana.Services.Updater
{
    internal static class UpdaterPathResolver
    {
        /// <summary>
        /// Returns true whenever the application data folder resolves. The updater folder is only
        /// combined here; it is neither checked for existence nor created.
        /// </summary>
        internal static bool TryGetUpdaterRoot(string appRootFolderName, string updaterFolderName, out string updaterRoot, out string error)
        {
            updaterRoot = null;
            error = null;

            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                error = "Unable to resolve application data folder.";
                return false;
            }

            updaterRoot = Path.Combine(appData, appRootFolderName, updaterFolderName);
            return true;
        }

        /// <summary>
        /// Path.Combine returns the file name alone when it is a rooted path, so the three helpers
        /// only stay inside updaterRoot for relative names.
        /// </summary>
        internal static string GetRequestPath(string updaterRoot, string requestFileName)
        {
            return Path.Combine(updaterRoot, requestFileName);
        }

        internal static string GetResultPath(string updaterRoot, string resultFileName)
        {
            return Path.Combine(updaterRoot, resultFileName);
        }

        internal static string GetLogPath(string updaterRoot, string logFileName)
        {
            return Path.Combine(updaterRoot, logFileName);
        }

        internal static bool TryGetPackageRoot(int rhinoMajorVersion, string packageName, out string packageRoot)
        {
            packageRoot = null;
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                return false;
            }

            packageRoot = GetPackageRootPath(appData, rhinoMajorVersion, packageName);
            // A null packageRoot only means the application data folder could not be resolved;
            // packageRoot is still filled in when the folder is missing, so callers can report the
            // expected location.
            return Directory.Exists(packageRoot);
        }

        /// <summary>
        /// The version segment is the major version followed by ".0", so 8 gives a "packages"
        /// subfolder named "8.0" with packageName beneath it.
        /// </summary>
        internal static string GetPackageRootPath(string appData, int rhinoMajorVersion, string packageName)
        {
            return Path.Combine(
                appData,
                "McNeel",
                "Rhinoceros",
                "packages",
                string.Format("{0}.0", rhinoMajorVersion),
                packageName);
        }

        /// <summary>
        /// Returns full paths of subfolders whose names do not start with "."; a missing or
        /// unreadable packageRoot yields an empty array, the same result as a folder with no
        /// subfolders.
        /// </summary>
        internal static string[] GetVersionDirectories(string packageRoot)
        {
            try
            {
                var dirs = Directory.GetDirectories(packageRoot);
                return dirs.Where(path =>
                {
                    string name = Path.GetFileName(path);
                    return !string.IsNullOrWhiteSpace(name) &&
                        !name.StartsWith(".", StringComparison.Ordinal);
                }).ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns the first non-blank line, trimmed: lines "", "  1.2.3 " give "1.2.3". Null comes
        /// back when the manifest is missing, has only blank lines, or cannot be read.
        /// </summary>
        internal static string TryReadManifestKeepVersion(string packageRoot)
        {
            try
            {
                string manifest = Path.Combine(packageRoot, "manifest.txt");
                if (!File.Exists(manifest))
                {
                    return null;
                }

                foreach (string line in File.ReadLines(manifest, Encoding.UTF8))
                {
                    string value = (line ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
