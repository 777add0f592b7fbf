/*
 * One category of storage usage: a key, a display label and its size as a 64-bit byte count.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PluginStorageCategory
{
    [JsonPropertyName("key")]
    public string Key { get; set; }
    [JsonPropertyName("label")]
    public string Label { get; set; }
    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }
}
