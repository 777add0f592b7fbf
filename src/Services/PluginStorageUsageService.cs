/*
 * Measures how many bytes the plug-in's application-data folder uses, split into four fixed
 * categories by each file's path relative to that folder. ScanCurrent resolves the folder, Scan
 * checks it against the application-data root and walks it recursively through ScanDirectory, and
 * Classify picks the category for each file counted. Entries that cannot be read, that resolve
 * outside the folder or that are reparse points are left out and set the Approximate flag instead
 * of failing the scan; only cancellation propagates. The attribute lookup is passed in as a
 * delegate, so callers can substitute something for File.GetAttributes.
 */
using System.Runtime.InteropServices;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Services;

internal sealed class PluginStorageUsageService : IPluginStorageUsageService
{
    /// <summary>
    /// These keys serve both as the byte-count dictionary keys and as the Key of each returned
    /// category.
    /// </summary>
    private const string TexturesKey = "textures2d";
    private const string AssetsKey = "assets3d";
    private const string PromptImagesKey = "promptImages";
    private const string OtherKey = "other";

    public PluginStorageUsageResponse ScanCurrent(CancellationToken token)
    {
        // The data root is read separately so Scan can re-check the resolved application root
        // against it.
        var applicationDataRoot = RhinoBananaDataPaths.GetApplicationDataRoot();
        if (!RhinoBananaDataPaths.TryGetApplicationRoot(out var applicationRoot))
        {
            throw new InvalidOperationException(
                "RhinoBanana application data root could not be resolved safely.");
        }

        return Scan(applicationRoot, applicationDataRoot, token);
    }

    internal static PluginStorageUsageResponse Scan(
        string applicationRoot,
        string applicationDataRoot,
        CancellationToken token) =>
        Scan(applicationRoot, applicationDataRoot, token, File.GetAttributes);

    internal static PluginStorageUsageResponse Scan(
        string applicationRoot,
        string applicationDataRoot,
        CancellationToken token,
        Func<string, FileAttributes> getAttributes)
    {
        // An invalid root throws instead of returning zeros, and from here on only the verified
        // path returned by validation is walked.
        if (!RhinoBananaDataPaths.TryValidateApplicationRoot(
                applicationRoot,
                applicationDataRoot,
                out var verifiedRoot))
        {
            throw new InvalidOperationException(
                "Refusing to scan an unsafe RhinoBanana application data root.");
        }

        // All four keys are seeded with zero so the lookups below cannot miss, even when nothing
        // is scanned.
        var byteCounts = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            [TexturesKey] = 0,
            [AssetsKey] = 0,
            [PromptImagesKey] = 0,
            [OtherKey] = 0
        };
        var approximate = false;
        // A missing folder is not an error: the result is all zeros with Approximate still false.
        if (Directory.Exists(verifiedRoot))
        {
            try
            {
                // A root that is itself a reparse point is not followed; the counts stay zero and
                // the result is marked approximate.
                if (IsReparsePoint(verifiedRoot, getAttributes))
                {
                    approximate = true;
                }
                else
                {
                    ScanDirectory(
                        verifiedRoot,
                        verifiedRoot,
                        byteCounts,
                        token,
                        getAttributes,
                        ref approximate);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not swallowed by the general catch below.
                throw;
            }
            // Best-effort enumeration: any file-system condition that slips past the per-item
            // guards (transient IO, permissions, races) ends this scan as an approximation
            // rather than an error.
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                approximate = true;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        var categories = new[]
        {
            new PluginStorageCategory
            {
                Key = TexturesKey,
                Label = "2D textures",
                Bytes = byteCounts[TexturesKey]
            },
            new PluginStorageCategory
            {
                Key = AssetsKey,
                Label = "3D assets",
                Bytes = byteCounts[AssetsKey]
            },
            new PluginStorageCategory
            {
                Key = PromptImagesKey,
                Label = "Prompt and reference images",
                Bytes = byteCounts[PromptImagesKey]
            },
            new PluginStorageCategory
            {
                Key = OtherKey,
                Label = "Other plugin data",
                Bytes = byteCounts[OtherKey]
            }
        };

        return new PluginStorageUsageResponse
        {
            CalculatedAtUtc = DateTime.UtcNow.ToString("O"),
            TotalBytes = categories.Sum(static category => category.Bytes),
            Approximate = approximate,
            Categories = [.. categories]
        };
    }

    private static void ScanDirectory(
        string root,
        string currentDirectory,
        IDictionary<string, long> byteCounts,
        CancellationToken token,
        Func<string, FileAttributes> getAttributes,
        ref bool approximate)
    {
        // Checked before reading the directory so a cancelled scan stops before the next
        // enumeration.
        token.ThrowIfCancellationRequested();
        string[] entries;
        try
        {
            entries = Directory.GetFileSystemEntries(currentDirectory);
        }
        // Any enumeration failure marks this directory (and thus the scan) approximate.
#pragma warning disable CA1031 // Do not catch general exception types
        catch
        {
            approximate = true;
            return;
        }
#pragma warning restore CA1031 // Do not catch general exception types

        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Entries that resolve outside the root or are reparse points are skipped without
                // being followed, which keeps the recursion inside the verified tree.
                if (!IsStrictDescendant(root, entry) || IsReparsePoint(entry, getAttributes))
                {
                    approximate = true;
                    continue;
                }

                var attributes = getAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    ScanDirectory(
                        root,
                        entry,
                        byteCounts,
                        token,
                        getAttributes,
                        ref approximate);
                    continue;
                }

                // Example: root C:\Data\RhinoBanana and entry
                // C:\Data\RhinoBanana\Assets\models\a.glb give Assets\models\a.glb, which becomes
                // Assets/models/a.glb and is classified as 3D assets.
                var relativePath = entry.Substring(root.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var normalized = NormalizeRelativePath(relativePath);
                var category = Classify(normalized);
                // checked makes an overflowing total throw OverflowException, which the per-entry
                // catch turns into an approximate result rather than a wrapped negative count.
                byteCounts[category] = checked(byteCounts[category] + new FileInfo(entry).Length);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            // Per-entry failures (ACLs, races, reparse probing) are tolerated as
            // approximations rather than aborting the scan.
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                approximate = true;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }
    }

    /// <summary>
    /// Matches case-insensitively on '/'-separated paths; the rules are tried in order, so the
    /// first that fits wins and anything unmatched falls into other.
    /// </summary>
    private static string Classify(string relativePath)
    {
        if (relativePath.Equals(
                "Assets/texture-manifest.json",
                StringComparison.OrdinalIgnoreCase) ||
            relativePath.StartsWith(
                "Assets/libraries/textures/",
                StringComparison.OrdinalIgnoreCase))
        {
            return TexturesKey;
        }

        if (relativePath.Equals(
                "Assets/model-manifest.json",
                StringComparison.OrdinalIgnoreCase) ||
            relativePath.StartsWith(
                "Assets/models/",
                StringComparison.OrdinalIgnoreCase) ||
            relativePath.StartsWith(
                "Assets/ModelAssetTextures/",
                StringComparison.OrdinalIgnoreCase))
        {
            return AssetsKey;
        }

        return relativePath.StartsWith(
            "PromptImages/",
            StringComparison.OrdinalIgnoreCase)
            ? PromptImagesKey
            : OtherKey;
    }

    private static bool IsReparsePoint(
        string path,
        Func<string, FileAttributes> getAttributes) =>
        (getAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static bool IsStrictDescendant(string root, string candidate)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var normalizedCandidate = Path.GetFullPath(candidate);
        var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return normalizedCandidate.StartsWith(
            normalizedRoot + Path.DirectorySeparatorChar,
            comparison);
    }

    /// <summary>
    /// Turns both separator characters into '/' so Classify can use one set of patterns on every
    /// platform.
    /// </summary>
    private static string NormalizeRelativePath(string path) =>
        path.Replace(Path.DirectorySeparatorChar, '/')
            .Replace(Path.AltDirectorySeparatorChar, '/');
}
