/*
 * Request to the prompt-image cache: an action name plus optional id, path, url, MIME type and
 * file name. Image data comes either as plain base64 or as a data URL. Every member is nullable.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptImageCacheRequest
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("path")]
    public string? Path { get; set; }
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("mimeType")]
    public string? MimeType { get; set; }
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }
    [JsonPropertyName("dataBase64")]
    public string? DataBase64 { get; set; }
    [JsonPropertyName("dataUrl")]
    public string? DataUrl { get; set; }
}
