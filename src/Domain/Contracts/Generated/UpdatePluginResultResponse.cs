/*
 * Holds a hasResult flag and a nullable result item; a missing hasResult key reads false.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpdatePluginResultResponse
{
    [JsonPropertyName("hasResult")]
    public bool HasResult { get; set; }
    [JsonPropertyName("result")]
    public UpdatePluginResultItem? Result { get; set; }
}
