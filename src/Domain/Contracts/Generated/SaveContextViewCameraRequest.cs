/*
 * Names the context view, by viewId, whose camera should be saved.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SaveContextViewCameraRequest
{
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
}
