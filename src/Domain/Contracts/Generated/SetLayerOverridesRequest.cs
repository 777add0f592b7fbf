/*
 * Sends two string-keyed maps: override strings and LayerHintConfig hints, each keyed the same way
 * by string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SetLayerOverridesRequest
{
    [JsonPropertyName("overrides")]
    public Dictionary<string, string> Overrides { get; set; }
    [JsonPropertyName("layerHints")]
    public Dictionary<string, LayerHintConfig> LayerHints { get; set; }
}
