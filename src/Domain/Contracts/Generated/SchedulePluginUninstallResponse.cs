/*
 * Answer to an uninstall scheduling request: whether it was scheduled, whether the host must exit,
 * the target Rhino versions as integers, and a message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SchedulePluginUninstallResponse
{
    [JsonPropertyName("scheduled")]
    public bool Scheduled { get; set; }
    [JsonPropertyName("requiresExit")]
    public bool RequiresExit { get; set; }
    [JsonPropertyName("targetRhinoVersions")]
    public List<int> TargetRhinoVersions { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
}
