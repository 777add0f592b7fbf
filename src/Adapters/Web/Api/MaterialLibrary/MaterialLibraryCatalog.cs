/*
 * Reads the installed texture library's manifest from the assets root and turns its entries into
 * asset records whose texture files have been checked on disk. TryLoadManifest locates and parses
 * the manifest. TryBuildTextureAssets takes a parsed manifest and filters out entries it cannot
 * serve.
 */
using System.Text;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary;

internal static class MaterialLibraryCatalog
{
    private const string ManifestFileName = "texture-manifest.json";

    /// <summary>
    /// Fails with a not-installed message when the manifest file is absent; read and parse errors
    /// are returned as text rather than thrown.
    /// </summary>
    internal static bool TryLoadManifest(out MaterialLibraryManifest manifest, out string? error)
    {
        manifest = null!;
        error = null;
        if (!AppDataPath.TryGetAssetsRoot(out var assetsRoot, out error))
        {
            return false;
        }

        var manifestPath = Path.Combine(assetsRoot, ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            error = "Texture library is not installed.";
            return false;
        }

        try
        {
            var json = File.ReadAllText(manifestPath, Encoding.UTF8);
            if (!MaterialLibraryManifest.TryParse(json, out manifest, out error))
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
    /// Display-ready form of one manifest entry. PreviewPath and TexturePath hold the same
    /// app-relative path, and TextureFullPath holds the absolute one.
    /// </summary>
    internal sealed class TextureAsset
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Size { get; init; } = string.Empty;
        public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
        public string PreviewPath { get; init; } = string.Empty;
        public string TexturePath { get; init; } = string.Empty;
        public string TextureFullPath { get; init; } = string.Empty;
    }

    /// <summary>
    /// Skips an entry without reporting it when its id is blank, no file has a path, the path
    /// resolves outside the assets root, the file is missing, or no app-relative path can be made.
    /// The method fails only when the assets root is unavailable.
    /// </summary>
    internal static bool TryBuildTextureAssets(
        MaterialLibraryManifest manifest,
        out List<TextureAsset> assets,
        out string? error)
    {
        assets = new List<TextureAsset>();
        error = null;
        if (!AppDataPath.TryGetAssetsRoot(out var assetsRoot, out error))
        {
            return false;
        }

        if (!Directory.Exists(assetsRoot))
        {
            error = "Texture library root does not exist.";
            return false;
        }

        var fullAssetsRoot = Path.GetFullPath(assetsRoot);
        foreach (var item in manifest.Assets)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Id))
            {
                continue;
            }

            // Takes the first file entry with a non-blank path, passing over any blank entries
            // before it.
            var file = item.Files.FirstOrDefault(it => !string.IsNullOrWhiteSpace(it.Path));
            if (file is null)
            {
                continue;
            }

            var relativePath = file.Path.Replace('/', Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(fullAssetsRoot, relativePath));
            if (!PathGuard.IsWithinRoot(fullAssetsRoot, fullPath))
            {
                continue;
            }

            if (!File.Exists(fullPath))
            {
                continue;
            }

            if (!AppDataPath.TryToAppRelativePath(fullPath, out var appRelativePath, out _))
            {
                continue;
            }

            // Name falls back to the id, the manifest's prompt becomes Description, and blank tags
            // left by normalization are dropped.
            assets.Add(new TextureAsset
            {
                Id = item.Id,
                Name = string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name,
                Category = item.Category,
                Description = item.Prompt,
                Size = item.Size,
                Tags = item.Tags
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .Select(tag => tag.Trim())
                    .ToArray(),
                PreviewPath = appRelativePath,
                TexturePath = appRelativePath,
                TextureFullPath = fullPath
            });
        }

        return true;
    }
}
