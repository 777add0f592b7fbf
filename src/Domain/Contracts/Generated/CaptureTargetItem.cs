/*
 * One capture target in JSON: id, label, kind and thumbnail URL strings, nullable numeric width
 * and height, and a nested capabilities object.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class CaptureTargetItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("label")]
    public string Label { get; set; }
    [JsonPropertyName("kind")]
    public string Kind { get; set; }
    [JsonPropertyName("thumbnailUrl")]
    public string ThumbnailUrl { get; set; }
    [JsonPropertyName("width")]
    public double? Width { get; set; }
    [JsonPropertyName("height")]
    public double? Height { get; set; }
    [JsonPropertyName("capabilities")]
    public CaptureTargetCapabilities Capabilities { get; set; }
}
