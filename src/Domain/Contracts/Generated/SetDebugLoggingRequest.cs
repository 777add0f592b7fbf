/*
 * Turns debug logging on or off; a missing enabled key reads false.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SetDebugLoggingRequest
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}
