/*
 * Result of browsing for a prompt image: a canceled flag, and the chosen path, file name and MIME
 * type, each nullable.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptImageBrowseResponse
{
    [JsonPropertyName("canceled")]
    public bool Canceled { get; set; }
    [JsonPropertyName("path")]
    public string? Path { get; set; }
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
    [JsonPropertyName("mimeType")]
    public string? MimeType { get; set; }
}
