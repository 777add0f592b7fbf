/*
 * Reports uninstall support, install kind, target versions as integers and a message; a missing
 * supported key deserialises as false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PluginUninstallInfoResponse
{
    [JsonPropertyName("supported")]
    public bool Supported { get; set; }
    [JsonPropertyName("installKind")]
    public string InstallKind { get; set; }
    [JsonPropertyName("targetRhinoVersions")]
    public List<int> TargetRhinoVersions { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
}
