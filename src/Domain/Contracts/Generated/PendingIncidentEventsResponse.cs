/*
 * Lists pending incident events with a separate pendingCount; neither field is derived from the
 * other here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PendingIncidentEventsResponse
{
    [JsonPropertyName("events")]
    public List<PendingIncidentEvent> Events { get; set; }
    [JsonPropertyName("pendingCount")]
    public int PendingCount { get; set; }
}
