/*
 * Asks for a plugin update to be scheduled, naming its trigger string.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SchedulePluginUpdateRequest
{
    [JsonPropertyName("trigger")]
    public string Trigger { get; set; }
}
