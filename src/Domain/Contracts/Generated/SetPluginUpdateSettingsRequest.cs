/*
 * Switches automatic plugin updates on or off; a missing key reads false.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SetPluginUpdateSettingsRequest
{
    [JsonPropertyName("automaticUpdatesEnabled")]
    public bool AutomaticUpdatesEnabled { get; set; }
}
