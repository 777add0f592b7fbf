/*
 * Models the texture library's JSON manifest and parses it into a normalized form with trimmed
 * strings and non-null lists. TryParse runs Normalize on the manifest and on each asset.
 * TryResolveTextureAsset then looks up one asset by id and checks that it has a usable file entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary;

internal sealed class MaterialLibraryManifest
{
    [JsonPropertyName("library")]
    public string Library { get; set; } = string.Empty;

    [JsonPropertyName("pack_version")]
    public string PackVersion { get; set; } = string.Empty;

    [JsonPropertyName("assets")]
    public List<MaterialLibraryManifestAsset> Assets { get; set; } = new();

    /// <summary>
    /// Whitespace-only input is rejected before deserialization. A JSON null literal deserializes
    /// to null and is reported as invalid, and serializer exceptions become the error text.
    /// </summary>
    internal static bool TryParse(
        string json,
        out MaterialLibraryManifest manifest,
        out string? error)
    {
        manifest = null!;
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "Manifest is empty.";
            return false;
        }

        try
        {
            // Case-insensitive matching lets keys with different casing bind as well, in addition
            // to the names in JsonPropertyName.
            var parsed = JsonSerializer.Deserialize<MaterialLibraryManifest>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            if (parsed is null)
            {
                error = "Manifest is invalid.";
                return false;
            }

            parsed.Normalize();
            manifest = parsed;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Matches the trimmed id against asset ids ignoring case, and the first match wins; null asset
    /// entries are skipped by the null-conditional comparison. It succeeds only if that asset's
    /// first file has a non-blank path.
    /// </summary>
    internal bool TryResolveTextureAsset(
        string? textureId,
        out MaterialLibraryManifestAsset asset,
        out string? error)
    {
        asset = null!;
        error = null;
        var normalizedId = (textureId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            error = "Texture id is required.";
            return false;
        }

        asset = Assets.FirstOrDefault(item =>
            string.Equals(item?.Id, normalizedId, StringComparison.OrdinalIgnoreCase))!;
        if (asset is null)
        {
            error = "Texture not found.";
            return false;
        }

        var file = asset.Files.FirstOrDefault();
        if (file is null || string.IsNullOrWhiteSpace(file.Path))
        {
            error = "Texture file is missing in manifest.";
            return false;
        }

        return true;
    }

    private void Normalize()
    {
        // Null strings and a null list from missing or null JSON values become empty ones; null
        // items inside Assets stay in the list and are skipped.
        Library = (Library ?? string.Empty).Trim();
        PackVersion = (PackVersion ?? string.Empty).Trim();
        Assets ??= new List<MaterialLibraryManifestAsset>();
        foreach (var asset in Assets)
        {
            asset?.Normalize();
        }
    }
}
