/*
 * Classifies how the running plug-in assembly was installed by comparing its full path with
 * per-version package folders under the given application-data root. Inspect first collects each
 * supported major version whose package folder exists, is named RhinoBanana and is not a reparse
 * point. It then reports Yak if the assembly sits strictly inside one of those folders. It reports
 * Development if its directory or one of the parents above it, up to twelve levels in all, holds
 * both manifest.yml and the project file, and Unknown otherwise. Only the Yak result carries the
 * discovered target versions. Path comparisons ignore case on Windows and are ordinal elsewhere.
 */
using System.Runtime.InteropServices;

namespace RhinoBanana.Services;

internal static class PluginInstallLocator
{
    /// <summary>
    /// Probed in this order (9, then 8, then 7), and DiscoverTargets keeps that order in its result
    /// list.
    /// </summary>
    internal static readonly int[] SupportedRhinoMajorVersions = [9, 8, 7];

    internal static PluginInstallInspection Inspect(
        string assemblyPath,
        string applicationDataRoot)
    {
        // Targets are gathered even when the assembly path cannot be normalized, but only a Yak
        // result carries them.
        var targets = DiscoverTargets(applicationDataRoot);
        var normalizedAssembly = TryNormalize(assemblyPath);
        if (normalizedAssembly is not null)
        {
            foreach (var major in SupportedRhinoMajorVersions)
            {
                var packageRoot = GetPackageRoot(applicationDataRoot, major);
                // A package folder that is missing or a reparse point is skipped, so an assembly
                // reached only through such a folder is not reported as Yak.
                if (IsSafePackageRoot(packageRoot) &&
                    IsStrictDescendant(packageRoot, normalizedAssembly))
                {
                    return new PluginInstallInspection
                    {
                        InstallKind = PluginInstallKind.Yak,
                        TargetRhinoVersions = targets
                    };
                }
            }

            if (IsDevelopmentAssembly(normalizedAssembly))
            {
                return new PluginInstallInspection { InstallKind = PluginInstallKind.Development };
            }
        }

        return new PluginInstallInspection { InstallKind = PluginInstallKind.Unknown };
    }

    internal static string GetPackageRoot(string applicationDataRoot, int major)
    {
        var segments = new[]
        {
            Path.GetFullPath(applicationDataRoot),
            "McNeel",
            "Rhinoceros",
            "packages",
            $"{major}.0",
            "RhinoBanana"
        };
        return Path.Combine(segments);
    }

    private static List<int> DiscoverTargets(string applicationDataRoot)
    {
        var targets = new List<int>();
        foreach (var major in SupportedRhinoMajorVersions)
        {
            if (IsSafePackageRoot(GetPackageRoot(applicationDataRoot, major)))
            {
                targets.Add(major);
            }
        }
        return targets;
    }

    private static bool IsSafePackageRoot(string packageRoot)
    {
        // Any exception from the existence, name or attribute probes counts as not a package root.
        try
        {
            if (!Directory.Exists(packageRoot) ||
                !string.Equals(Path.GetFileName(packageRoot), "RhinoBanana", PathComparison))
            {
                return false;
            }
            var attributes = File.GetAttributes(packageRoot);
            return (attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsDevelopmentAssembly(string assemblyPath)
    {
        // When the path has no directory part, the assembly path itself is used as the starting
        // directory.
        var current = new DirectoryInfo(Path.GetDirectoryName(assemblyPath) ?? assemblyPath);
        // Walks up from the assembly's directory through at most twelve levels (depth 0 to 11),
        // stopping early at the file-system root, where Parent is null.
        for (var depth = 0; current is not null && depth < 12; current = current.Parent, depth++)
        {
            var manifest = Path.Combine(current.FullName, "manifest.yml");
            var project = Path.Combine(current.FullName, "src", "RhinoBanana", "RhinoBanana.csproj");
            if (File.Exists(manifest) && File.Exists(project))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsStrictDescendant(string root, string candidate)
    {
        // Appending one separator to the trimmed root means the root itself and siblings that
        // share its prefix, such as RhinoBanana2, do not match; only paths below it do.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return Path.GetFullPath(candidate).StartsWith(
            normalizedRoot + Path.DirectorySeparatorChar,
            PathComparison);
    }

    private static string? TryNormalize(string path)
    {
        try
        {
            // Blank input and paths that GetFullPath rejects both yield null, which sends Inspect
            // straight to Unknown.
            return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }

    private static StringComparison PathComparison =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
}
