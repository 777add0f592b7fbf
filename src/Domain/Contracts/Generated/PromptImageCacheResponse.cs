using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptImageCacheResponse
{
    [JsonPropertyName("path")]
    public string? Path { get; set; }
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
}
