/*
 * One document layer in JSON: id, name, color and color name, whether it has a material, that
 * material's name or null, and its object count.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class LayerItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("color")]
    public string Color { get; set; }
    [JsonPropertyName("colorName")]
    public string ColorName { get; set; }
    [JsonPropertyName("hasMaterial")]
    public bool HasMaterial { get; set; }
    [JsonPropertyName("existingMaterialName")]
    public string? ExistingMaterialName { get; set; }
    [JsonPropertyName("objectCount")]
    public int ObjectCount { get; set; }
}
