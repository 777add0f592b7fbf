/*
 * Returns the context view record from an insert-or-update call.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpsertContextViewResponse
{
    [JsonPropertyName("item")]
    public ContextViewRecord Item { get; set; }
}
