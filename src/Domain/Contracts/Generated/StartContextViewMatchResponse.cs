/*
 * Returns a view id and a flag saying whether matching is on.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class StartContextViewMatchResponse
{
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
    [JsonPropertyName("matching")]
    public bool Matching { get; set; }
}
