/*
 * Storage usage answer: when it was calculated as a UTC string, the total bytes, whether the
 * figure is approximate, and the per-category list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PluginStorageUsageResponse
{
    [JsonPropertyName("calculatedAtUtc")]
    public string CalculatedAtUtc { get; set; }
    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }
    [JsonPropertyName("approximate")]
    public bool Approximate { get; set; }
    [JsonPropertyName("categories")]
    public List<PluginStorageCategory> Categories { get; set; }
}
