/*
 * Starts matching for one context view, with an optional context image path and an alignment.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class StartContextViewMatchRequest
{
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
    [JsonPropertyName("contextImagePath")]
    public string? ContextImagePath { get; set; }
    [JsonPropertyName("alignment")]
    public ContextViewAlignment Alignment { get; set; }
}
