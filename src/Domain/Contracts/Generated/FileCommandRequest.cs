/*
 * Request body naming a file through an optional path field or file field.
 */
namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class FileCommandRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string? Path { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("file")]
    public string? File { get; set; }
}
