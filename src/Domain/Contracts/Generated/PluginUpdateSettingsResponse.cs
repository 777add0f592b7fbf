/*
 * Returns whether automatic plugin updates are on; a missing key reads false.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PluginUpdateSettingsResponse
{
    [JsonPropertyName("automaticUpdatesEnabled")]
    public bool AutomaticUpdatesEnabled { get; set; }
}
