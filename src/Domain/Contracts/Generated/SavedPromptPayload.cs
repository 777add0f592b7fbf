/*
 * A saved prompt: id, title, the savedAt time kept as a string, and the nested prompt data, all
 * nullable.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SavedPromptPayload
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    [JsonPropertyName("savedAt")]
    public string? SavedAt { get; set; }
    [JsonPropertyName("data")]
    public PromptDataPayload? Data { get; set; }
}
