/*
 * Request setting a document's output folder, with an optional scope string.
 */
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SetDocOutputDirRequest
{
    [JsonPropertyName("outputDir")] public string OutputDir { get; set; }
    [JsonPropertyName("scope")] public string? Scope { get; set; }
}
