/*
 * Carries one material-library request as JSON: an action string plus optional texture, material
 * and layer targets, a mapping flag, a storage bucket name and an ID token.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class MaterialLibraryActionRequest
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    [JsonPropertyName("textureId")]
    public string? TextureId { get; set; }
    [JsonPropertyName("materialId")]
    public string? MaterialId { get; set; }
    [JsonPropertyName("layerIds")]
    public List<string>? LayerIds { get; set; }
    /// <summary>
    /// Nullable, so an absent applyMapping key stays null rather than false.
    /// </summary>
    [JsonPropertyName("applyMapping")]
    public bool? ApplyMapping { get; set; }
    [JsonPropertyName("storageBucket")]
    public string? StorageBucket { get; set; }
    [JsonPropertyName("idToken")]
    public string? IdToken { get; set; }
}
