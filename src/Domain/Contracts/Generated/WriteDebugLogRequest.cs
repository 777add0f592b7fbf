/*
 * Debug log entry: optional message and context text, plus metadata kept as raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class WriteDebugLogRequest
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }
    [JsonPropertyName("context")]
    public string? Context { get; set; }
    [JsonPropertyName("metadata")]
    public JsonElement? Metadata { get; set; }
}
