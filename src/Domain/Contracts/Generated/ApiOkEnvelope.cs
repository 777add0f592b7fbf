/*
 * JSON shape for a successful reply, wrapping any payload under "data" with "ok" defaulting to
 * true.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ApiOkEnvelope<T>
{
    [JsonPropertyName("data")]
    public T Data { get; set; }

    [JsonPropertyName("ok")]
    public bool Ok { get; set; } = true;
}
