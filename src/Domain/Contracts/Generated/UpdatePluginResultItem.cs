/*
 * Outcome of one plug-in update: a success flag, a message, and nullable error and installed
 * version strings.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpdatePluginResultItem
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
    [JsonPropertyName("installedVersion")]
    public string? InstalledVersion { get; set; }
}
