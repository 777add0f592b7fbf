/*
 * Pairs a saved-prompt list with an optional single saved prompt, which is null when the prompt
 * key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptMutationResponse
{
    [JsonPropertyName("prompts")]
    public List<SavedPromptPayload> Prompts { get; set; }
    [JsonPropertyName("prompt")]
    public SavedPromptPayload? Prompt { get; set; }
}
