/*
 * Gives a view's lens length in millimetres, null if absent, and its projection name.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ViewCameraInfoResponse
{
    [JsonPropertyName("lensMm")]
    public double? LensMm { get; set; }
    [JsonPropertyName("projection")]
    public string Projection { get; set; }
}
