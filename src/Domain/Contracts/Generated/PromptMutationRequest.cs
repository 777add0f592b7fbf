/*
 * Change to saved prompts: an action string, an optional saved-prompt payload and an optional id.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptMutationRequest
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    [JsonPropertyName("prompt")]
    public SavedPromptPayload? Prompt { get; set; }
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
