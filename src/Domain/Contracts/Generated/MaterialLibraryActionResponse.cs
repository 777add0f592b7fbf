/*
 * Holds the JSON reply to a material-library action: version and path details, counts of assets,
 * assigned layers and touched objects, the resulting material, and an error string. Every member
 * is nullable, so keys missing from the reply read as null, not zero or false.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class MaterialLibraryActionResponse
{
    [JsonPropertyName("installedVersion")]
    public string? InstalledVersion { get; set; }
    [JsonPropertyName("manifestVersion")]
    public string? ManifestVersion { get; set; }
    [JsonPropertyName("remoteVersion")]
    public string? RemoteVersion { get; set; }
    [JsonPropertyName("remotePath")]
    public string? RemotePath { get; set; }
    [JsonPropertyName("assetCount")]
    public int? AssetCount { get; set; }
    [JsonPropertyName("materialName")]
    public string? MaterialName { get; set; }
    [JsonPropertyName("materialId")]
    public string? MaterialId { get; set; }
    /// <summary>
    /// A null value means the reply carried no alreadyExists key, which is not the same as an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("alreadyExists")]
    public bool? AlreadyExists { get; set; }
    [JsonPropertyName("texturePath")]
    public string? TexturePath { get; set; }
    [JsonPropertyName("assignedLayerCount")]
    public int? AssignedLayerCount { get; set; }
    [JsonPropertyName("updatedObjectMaterialCount")]
    public int? UpdatedObjectMaterialCount { get; set; }
    [JsonPropertyName("mappedObjectCount")]
    public int? MappedObjectCount { get; set; }
    [JsonPropertyName("skippedObjectCount")]
    public int? SkippedObjectCount { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
