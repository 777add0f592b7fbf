/*
 * Sends one context view record to be inserted or updated.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpsertContextViewRequest
{
    [JsonPropertyName("item")]
    public ContextViewRecord Item { get; set; }
}
