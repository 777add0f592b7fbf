/*
 * Returns a list of file strings and a separate list of warning strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SaveFilesResponse
{
    [JsonPropertyName("files")]
    public List<string> Files { get; set; }
    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; }
}
