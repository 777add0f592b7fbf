/*
 * Sends an alignment for the context view named by viewId, with no image path.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpdateContextViewMatchRequest
{
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
    [JsonPropertyName("alignment")]
    public ContextViewAlignment Alignment { get; set; }
}
