/*
 * Host part of a runtime response: kind, display name, version and API version as strings, plus a
 * nested object of host capabilities.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class HostRuntimeResponseHostPayload
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; }
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
    [JsonPropertyName("version")]
    public string Version { get; set; }
    [JsonPropertyName("apiVersion")]
    public string ApiVersion { get; set; }
    [JsonPropertyName("capabilities")]
    public HostRuntimeCapabilities Capabilities { get; set; }
}
