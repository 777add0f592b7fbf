/*
 * Reports whether a debug log entry was written; missing reads false.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class WriteDebugLogResponse
{
    [JsonPropertyName("written")]
    public bool Written { get; set; }
}
