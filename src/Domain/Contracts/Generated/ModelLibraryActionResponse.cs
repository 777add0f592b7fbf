/*
 * Holds the JSON reply to a model-library action: installed, manifest and remote versions, a
 * remote path, asset and inserted counts, a message and an error.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ModelLibraryActionResponse
{
    [JsonPropertyName("installedVersion")]
    public string? InstalledVersion { get; set; }
    [JsonPropertyName("manifestVersion")]
    public string? ManifestVersion { get; set; }
    [JsonPropertyName("remoteVersion")]
    public string? RemoteVersion { get; set; }
    [JsonPropertyName("remotePath")]
    public string? RemotePath { get; set; }
    /// <summary>
    /// Nullable int, so a reply without assetCount yields null rather than 0.
    /// </summary>
    [JsonPropertyName("assetCount")]
    public int? AssetCount { get; set; }
    [JsonPropertyName("insertedCount")]
    public int? InsertedCount { get; set; }
    [JsonPropertyName("message")]
    public string? Message { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
