/*
 * An image file in JSON: its path, with integer pixel width and height.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ImageFileItem
{
    [JsonPropertyName("path")]
    public string Path { get; set; }
    [JsonPropertyName("width")]
    public int Width { get; set; }
    [JsonPropertyName("height")]
    public int Height { get; set; }
}
