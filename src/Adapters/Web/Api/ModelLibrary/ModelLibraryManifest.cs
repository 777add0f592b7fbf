/*
 * Defines the JSON shape of model-manifest.json and the rules an asset must meet to be used.
 * TryParse deserializes case-insensitively and then normalizes the whole tree. Strings are
 * trimmed, null lists replaced with empty ones, file paths switched to forward slashes, and bounds
 * cut to at most three finite numbers. TryResolveModelAsset and HasValidBounds then check a
 * normalized asset for an id match, a usable first file and three positive bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoBanana.Adapters.Web.Api.ModelLibrary;

internal sealed class ModelLibraryManifest
{
    [JsonPropertyName("library")]
    public string Library { get; set; } = string.Empty;

    [JsonPropertyName("pack_version")]
    public string PackVersion { get; set; } = string.Empty;

    [JsonPropertyName("assets")]
    public List<ModelLibraryManifestAsset> Assets { get; set; } = new();

    /// <summary>
    /// Returns false with a message in three cases: blank input, JSON that deserializes to null
    /// (the literal null), and any serializer exception, whose message is passed through.
    /// </summary>
    internal static bool TryParse(string? json, out ModelLibraryManifest? manifest, out string? error)
    {
        manifest = null;
        error = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            error = "Manifest is empty.";
            return false;
        }

        try
        {
            // Property names come from snake-case JsonPropertyName attributes. Case-insensitive
            // matching also accepts variants such as "Tri_Count".
            var parsed = JsonSerializer.Deserialize<ModelLibraryManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (parsed == null)
            {
                error = "Manifest is invalid.";
                return false;
            }

            // Every successful parse goes through Normalize, so later code can rely on non-null
            // lists and trimmed strings.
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
    /// The id is trimmed and compared ordinally, ignoring case, and with duplicate ids the first in
    /// list order wins. An asset that is found can still fail if its first file has no path or its
    /// bounds are invalid, and that specific error is returned.
    /// </summary>
    internal bool TryResolveModelAsset(string? assetId, out ModelLibraryManifestAsset? asset, out string? error)
    {
        asset = null;
        error = null;

        var normalizedId = (assetId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            error = "Asset id is required.";
            return false;
        }

        // item?.Id tolerates null entries that the JSON left in the list.
        asset = Assets.FirstOrDefault(item =>
            string.Equals(item?.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
        if (asset == null)
        {
            error = "Model asset not found.";
            return false;
        }

        var file = asset.Files.FirstOrDefault();
        if (file == null || string.IsNullOrWhiteSpace(file.Path))
        {
            error = "Model file is missing in manifest.";
            return false;
        }

        if (!asset.HasValidBounds())
        {
            error = "Model bounds are missing or invalid.";
            return false;
        }

        return true;
    }

    private void Normalize()
    {
        Library = (Library ?? string.Empty).Trim();
        PackVersion = (PackVersion ?? string.Empty).Trim();
        // An explicit "assets": null overwrites the initializer with null, so it is replaced with
        // an empty list here.
        Assets ??= new List<ModelLibraryManifestAsset>();
        foreach (var asset in Assets)
        {
            asset?.Normalize();
        }
    }
}

internal sealed class ModelLibraryManifestAsset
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

    [JsonPropertyName("files")]
    public List<ModelLibraryManifestFile> Files { get; set; } = new();

    [JsonPropertyName("tri_count")]
    public int TriCount { get; set; }

    [JsonPropertyName("bounds_m")]
    public List<double> BoundsM { get; set; } = new();

    [JsonPropertyName("units")]
    public string Units { get; set; } = string.Empty;

    [JsonPropertyName("format")]
    public string Format { get; set; } = string.Empty;

    /// <summary>
    /// Explicit JSON nulls become empty strings and negative triangle counts become 0. Null tag
    /// entries become empty strings but stay in the list.
    /// </summary>
    internal void Normalize()
    {
        Id = (Id ?? string.Empty).Trim();
        Name = (Name ?? string.Empty).Trim();
        Category = (Category ?? string.Empty).Trim();
        Prompt = (Prompt ?? string.Empty).Trim();
        Units = (Units ?? string.Empty).Trim();
        Format = (Format ?? string.Empty).Trim();
        if (TriCount < 0)
        {
            TriCount = 0;
        }
        Tags ??= new List<string>();
        for (var i = 0; i < Tags.Count; i++)
        {
            Tags[i] = (Tags[i] ?? string.Empty).Trim();
        }

        Files ??= new List<ModelLibraryManifestFile>();
        foreach (var file in Files)
        {
            file?.Normalize();
        }

        // Bounds are cut to the first three values, and NaN or infinite entries become 0, which
        // HasValidBounds then rejects. For example, [1.2, NaN, 0.5, 9] becomes [1.2, 0, 0.5],
        // which fails because 0 is not positive. [2, 1] stays two values and fails the count
        // check.
        BoundsM ??= new List<double>();
        if (BoundsM.Count > 3)
        {
            BoundsM = BoundsM.Take(3).ToList();
        }

        for (var i = 0; i < BoundsM.Count; i++)
        {
            if (double.IsNaN(BoundsM[i]) || double.IsInfinity(BoundsM[i]))
            {
                BoundsM[i] = 0;
            }
        }
    }

    /// <summary>
    /// Requires exactly three finite, strictly positive values. The NaN and infinity checks also
    /// cover instances that never went through Normalize.
    /// </summary>
    internal bool HasValidBounds()
    {
        if (BoundsM == null || BoundsM.Count != 3)
        {
            return false;
        }

        for (var i = 0; i < BoundsM.Count; i++)
        {
            var value = BoundsM[i];
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            {
                return false;
            }
        }

        return true;
    }
}

internal sealed class ModelLibraryManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    internal void Normalize()
    {
        // Paths are stored in one form with forward slashes, and callers map them back to the
        // platform separator.
        Path = (Path ?? string.Empty).Trim().Replace('\\', '/');
    }
}
