/*
 * A prompt image in JSON: id, prompt text, MIME type, a local path and a cloud path, a file name,
 * and numeric width and height. Every member may be null, so partial objects deserialize.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptImagePayload
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("prompt")]
    public string? Prompt { get; set; }
    [JsonPropertyName("mimeType")]
    public string? MimeType { get; set; }
    [JsonPropertyName("localPath")]
    public string? LocalPath { get; set; }
    [JsonPropertyName("cloudPath")]
    public string? CloudPath { get; set; }
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
    [JsonPropertyName("width")]
    public double? Width { get; set; }
    [JsonPropertyName("height")]
    public double? Height { get; set; }
}
