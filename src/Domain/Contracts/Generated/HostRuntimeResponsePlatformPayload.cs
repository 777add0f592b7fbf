/*
 * Platform part of a runtime response: name, version and description, each a JSON string.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class HostRuntimeResponsePlatformPayload
{
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("version")]
    public string Version { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
}
