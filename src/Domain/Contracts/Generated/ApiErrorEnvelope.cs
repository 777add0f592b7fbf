/*
 * JSON shape for a failed reply: an "ok" flag, false unless set, and an "error" object.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ApiErrorEnvelope
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public ApiError Error { get; set; }
}
