/*
 * Model library listing: the installed version, nullable library and manifest version strings, the
 * asset entries, and a nullable error string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ModelLibraryListResponse
{
    [JsonPropertyName("installedVersion")]
    public string InstalledVersion { get; set; }
    [JsonPropertyName("library")]
    public string? Library { get; set; }
    [JsonPropertyName("manifestVersion")]
    public string? ManifestVersion { get; set; }
    [JsonPropertyName("assets")]
    public List<ModelLibraryAsset> Assets { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
