using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PendingIncidentEvent
{
    [JsonPropertyName("incidentId")]
    public string? IncidentId { get; set; }
    [JsonPropertyName("correlationId")]
    public string? CorrelationId { get; set; }
    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }
    [JsonPropertyName("source")]
    public string? Source { get; set; }
    [JsonPropertyName("feature")]
    public string? Feature { get; set; }
    [JsonPropertyName("operationId")]
    public string? OperationId { get; set; }
    [JsonPropertyName("requestId")]
    public string? RequestId { get; set; }
    [JsonPropertyName("severity")]
    public string? Severity { get; set; }
    [JsonPropertyName("errorClass")]
    public string? ErrorClass { get; set; }
    [JsonPropertyName("message")]
    public string? Message { get; set; }
    [JsonPropertyName("stack")]
    public string? Stack { get; set; }
    [JsonPropertyName("clientTimestamp")]
    public string? ClientTimestamp { get; set; }
    [JsonPropertyName("pluginVersion")]
    public string? PluginVersion { get; set; }
    [JsonPropertyName("hostVersion")]
    public string? HostVersion { get; set; }
    [JsonPropertyName("platform")]
    public string? Platform { get; set; }
    [JsonPropertyName("metadata")]
    public JsonElement? Metadata { get; set; }
    [JsonPropertyName("user")]
    public object? User { get; set; }
}
