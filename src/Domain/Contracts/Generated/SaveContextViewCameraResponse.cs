/*
 * Returns the view id, its camera signature and the resulting context view record after saving
 * that view's camera.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SaveContextViewCameraResponse
{
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
    [JsonPropertyName("cameraSignature")]
    public ContextViewCameraSignature CameraSignature { get; set; }
    [JsonPropertyName("item")]
    public ContextViewRecord Item { get; set; }
}
