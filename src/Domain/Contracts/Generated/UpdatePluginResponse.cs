/*
 * Reports whether an update was scheduled and whether exit is required, with a message; both flags
 * may be null.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class UpdatePluginResponse
{
    [JsonPropertyName("scheduled")]
    public bool? Scheduled { get; set; }
    [JsonPropertyName("requiresExit")]
    public bool? RequiresExit { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
}
