/*
 * Describes the result of probing one host: whether it succeeded, whether access permissions
 * blocked it, and any HTTP status code, socket error code or error text.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class NetworkConnectivityCheck
{
    [JsonPropertyName("host")]
    public string? Host { get; set; }
    [JsonPropertyName("ok")]
    public bool? Ok { get; set; }
    [JsonPropertyName("blockedByAccessPermissions")]
    public bool? BlockedByAccessPermissions { get; set; }
    [JsonPropertyName("statusCode")]
    public int? StatusCode { get; set; }
    [JsonPropertyName("socketErrorCode")]
    public string? SocketErrorCode { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
