/*
 * One material library entry in JSON: id, name, category, an optional tag list, description and
 * size strings, and the paths of its preview and texture. Tags is the only member marked nullable.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class MaterialLibraryAsset
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("category")]
    public string Category { get; set; }
    [JsonPropertyName("tags")]
    public List<string>? Tags { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("size")]
    public string Size { get; set; }
    [JsonPropertyName("previewPath")]
    public string PreviewPath { get; set; }
    [JsonPropertyName("texturePath")]
    public string TexturePath { get; set; }
}
