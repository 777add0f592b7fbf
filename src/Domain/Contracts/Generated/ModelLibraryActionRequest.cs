/*
 * Carries one model-library request as JSON: an action string, an asset id, a storage bucket and
 * an ID token, all optional.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ModelLibraryActionRequest
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    [JsonPropertyName("assetId")]
    public string? AssetId { get; set; }
    [JsonPropertyName("storageBucket")]
    public string? StorageBucket { get; set; }
    [JsonPropertyName("idToken")]
    public string? IdToken { get; set; }
}
