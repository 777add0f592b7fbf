/*
 * Returns the view id, whether matching is still on, and the alignment the reply reports for that
 * view.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpdateContextViewMatchResponse
{
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
    [JsonPropertyName("matching")]
    public bool Matching { get; set; }
    [JsonPropertyName("alignment")]
    public ContextViewAlignment Alignment { get; set; }
}
