/*
 * Layer list answer: the layer items, a hasMissingMaterials flag, and the background color given
 * as both a color string and a color name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class LayersResponse
{
    [JsonPropertyName("layers")]
    public List<LayerItem> Layers { get; set; }
    [JsonPropertyName("hasMissingMaterials")]
    public bool HasMissingMaterials { get; set; }
    [JsonPropertyName("backgroundColor")]
    public string BackgroundColor { get; set; }
    [JsonPropertyName("backgroundColorName")]
    public string BackgroundColorName { get; set; }
}
