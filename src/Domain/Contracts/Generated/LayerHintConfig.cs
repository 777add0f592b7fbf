/*
 * Optional layer-hint settings: a nullable include flag and a mode string.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class LayerHintConfig
{
    [JsonPropertyName("include")]
    public bool? Include { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }
}
