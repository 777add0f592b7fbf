/*
 * Wraps the list of saved prompts returned under the prompts key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptListResponse
{
    [JsonPropertyName("prompts")]
    public List<SavedPromptPayload> Prompts { get; set; }
}
