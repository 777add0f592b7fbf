namespace RhinoBanana.Domain.Contracts.Generated;

/// <summary>An item of <see cref="PendingIncidentEventsResponse.Events"/>; the pending endpoint answers its own objects, so nothing fills it.</summary>
internal sealed class PendingIncidentEvent
{
}
