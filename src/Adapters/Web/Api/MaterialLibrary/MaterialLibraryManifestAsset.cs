/*
 * Holds one manifest entry as deserialized from JSON. Normalize, called after parsing, trims its
 * strings and replaces null lists with empty ones.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary;

internal sealed class MaterialLibraryManifestAsset
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = string.Empty;

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    [JsonPropertyName("size")]
    public string Size { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<MaterialLibraryManifestFile> Files { get; set; } = new();

    internal void Normalize()
    {
        Id = (Id ?? string.Empty).Trim();
        Name = (Name ?? string.Empty).Trim();
        Category = (Category ?? string.Empty).Trim();
        Prompt = (Prompt ?? string.Empty).Trim();
        Size = (Size ?? string.Empty).Trim();
        Tags ??= new List<string>();
        // Null tags become empty strings rather than being removed, which keeps tag count and
        // order; TryBuildTextureAssets drops blank tags later.
        for (var i = 0; i < Tags.Count; i++)
        {
            Tags[i] = (Tags[i] ?? string.Empty).Trim();
        }

        Files ??= new List<MaterialLibraryManifestFile>();
        foreach (var file in Files)
        {
            // Null file entries are left in place and skipped.
            file?.Normalize();
        }
    }
}
