/*
 * Reads the installed model manifest from the assets root and turns its entries into display
 * records whose files are confirmed on disk. TryLoadManifest returns a parsed, normalized manifest
 * or an error message. TryBuildModelAssets takes that manifest and keeps only assets that have an
 * id, valid bounds, and an existing file inside the root, silently skipping the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RhinoBanana.Adapters.Web.Api.ModelLibrary;

internal static class ModelLibraryCatalog
{
    private const string ManifestFileName = "model-manifest.json";

    internal static bool TryLoadManifest(out ModelLibraryManifest? manifest, out string? error)
    {
        manifest = null;
        error = null;

        // error is assigned directly by this call, so a root failure passes its message through
        // unchanged.
        if (!AppDataPath.TryGetAssetsRoot(out var assetsRoot, out error))
        {
            return false;
        }

        var manifestPath = Path.Combine(assetsRoot!, ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            error = "3D asset library is not installed.";
            return false;
        }

        // I/O failures such as a locked file or denied access become the error message instead of
        // throwing. TryParse reports its own parse errors through the same out parameter.
        try
        {
            var json = File.ReadAllText(manifestPath, Encoding.UTF8);
            if (!ModelLibraryManifest.TryParse(json, out manifest, out error))
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Expects a manifest from TryParse, whose Normalize step guarantees non-null Tags, Files and
    /// BoundsM lists on each asset. Returns true even when no asset survives the filters, so an
    /// empty list is a valid result.
    /// </summary>
    internal static bool TryBuildModelAssets(
        ModelLibraryManifest manifest,
        out List<ModelAsset> assets,
        out string? error)
    {
        assets = new List<ModelAsset>();
        error = null;

        if (!AppDataPath.TryGetAssetsRoot(out var modelsRoot, out error))
        {
            return false;
        }

        if (!Directory.Exists(modelsRoot!))
        {
            error = "3D asset library root does not exist.";
            return false;
        }

        // The root is resolved once, so every asset path is combined with and compared against the
        // same absolute root.
        var root = Path.GetFullPath(modelsRoot!);
        foreach (var item in manifest.Assets)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id) || !item.HasValidBounds())
            {
                continue;
            }
            // TryResolveModelAsset requires Files[0] to have a path, but this takes the first
            // entry with a non-blank path. An asset whose first entry is blank can therefore still
            // be listed here.
            var file = item.Files.FirstOrDefault(entry => !string.IsNullOrWhiteSpace(entry.Path));
            if (file == null)
            {
                continue;
            }

            var full = Path.GetFullPath(Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!PathGuard.IsWithinRoot(root, full) || !File.Exists(full))
            {
                continue;
            }

            // ModelPath is stored app-relative and ModelFullPath absolute. An asset whose path
            // cannot be made app-relative is skipped.
            if (!AppDataPath.TryToAppRelativePath(full, out var relativePath, out var relativeError))
            {
                continue;
            }

            // Name falls back to Id when blank. Tags are trimmed again and blank ones dropped,
            // because Normalize keeps null tags as empty strings. BoundsM is copied into a new
            // array.
            assets.Add(new ModelAsset
            {
                Id = item.Id,
                Name = string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name,
                Category = item.Category,
                Prompt = item.Prompt,
                Tags = item.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).ToArray(),
                TriCount = item.TriCount,
                BoundsM = item.BoundsM.ToArray(),
                Units = item.Units,
                Format = item.Format,
                ModelPath = relativePath!,
                ModelFullPath = full
            });
        }

        return true;
    }

    internal sealed class ModelAsset
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string Prompt { get; init; } = string.Empty;
        public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
        public int TriCount { get; init; }
        public IReadOnlyList<double> BoundsM { get; init; } = Array.Empty<double>();
        public string Units { get; init; } = string.Empty;
        public string Format { get; init; } = string.Empty;
        public string ModelPath { get; init; } = string.Empty;
        public string ModelFullPath { get; init; } = string.Empty;
    }
}
