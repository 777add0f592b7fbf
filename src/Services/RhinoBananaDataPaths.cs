/*
 * Builds and checks the per-user application folder. It takes the roaming application-data
 * directory, appends a fixed folder name, and accepts the result only if, after normalization, it
 * is a direct child of that directory with exactly that name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RhinoBanana.Services;

internal static class RhinoBananaDataPaths
{
    /// <summary>
    /// Last path segment that every accepted root must carry; it is matched ignoring case only on
    /// Windows.
    /// </summary>
    internal const string ApplicationFolderName = "RhinoBanana";
    internal const string PackageName = "RhinoBanana";

    /// <summary>Rhino package ID for this plug-in.</summary>
    internal const string PluginId = "f3c2cbb7-26a6-4b6c-9a1f-013a16c21921";

    internal static string GetApplicationDataRoot() =>
        Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

    /// <summary>Absolute <c>…/RhinoBanana</c> under the OS roaming app-data folder.</summary>
    internal static bool TryGetApplicationRoot(out string applicationRoot)
    {
        var applicationDataRoot = GetApplicationDataRoot();
        return TryValidateApplicationRoot(
            Path.Combine(applicationDataRoot, ApplicationFolderName),
            applicationDataRoot,
            out applicationRoot);
    }

    /// <summary>
    /// Both paths are made absolute and stripped of trailing separators before they are compared,
    /// so "…/Roaming/RhinoBanana/" passes while "…/Roaming/RhinoBanana/.." resolves to "…/Roaming"
    /// and fails the name check.
    /// </summary>
    internal static bool TryValidateApplicationRoot(
        string? candidateRoot,
        string? applicationDataRoot,
        out string normalizedRoot)
    {
        normalizedRoot = string.Empty;
        if (string.IsNullOrWhiteSpace(candidateRoot)
            || string.IsNullOrWhiteSpace(applicationDataRoot))
        {
            return false;
        }

        try
        {
            var expectedParent = TrimEndingSeparators(Path.GetFullPath(applicationDataRoot));
            var candidate = TrimEndingSeparators(Path.GetFullPath(candidateRoot));
            var candidateParent = Path.GetDirectoryName(candidate);
            var candidateName = Path.GetFileName(candidate);
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!string.Equals(candidateName, ApplicationFolderName, comparison)
                || !string.Equals(
                    TrimEndingSeparators(candidateParent ?? string.Empty),
                    expectedParent,
                    comparison))
            {
                return false;
            }

            normalizedRoot = candidate;
            return true;
        }
        catch
        {
            // Path normalization throws on malformed input; that counts as rejection and leaves
            // normalizedRoot empty.
            return false;
        }
    }

    /// <summary>
    /// Without trimming, a trailing separator would make Path.GetFileName return an empty name and
    /// break the parent comparison.
    /// </summary>
    private static string TrimEndingSeparators(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
