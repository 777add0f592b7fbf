/*
 * Summarises a connectivity probe: an overall blocked flag, the hosts checked, the allowlist
 * hosts, and a list of NetworkConnectivityCheck results.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class NetworkConnectivityResponse
{
    [JsonPropertyName("blocked")]
    public bool? Blocked { get; set; }
    [JsonPropertyName("checkedHosts")]
    public List<string>? CheckedHosts { get; set; }
    [JsonPropertyName("allowlistHosts")]
    public List<string>? AllowlistHosts { get; set; }
    [JsonPropertyName("checks")]
    public List<NetworkConnectivityCheck>? Checks { get; set; }
}
