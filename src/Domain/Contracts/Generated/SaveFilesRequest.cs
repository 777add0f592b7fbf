/*
 * Asks to save a list of file strings under a prompt title, tagged with a request id string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class SaveFilesRequest
{
    [JsonPropertyName("files")]
    public List<string> Files { get; set; }
    [JsonPropertyName("promptTitle")]
    public string PromptTitle { get; set; }
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; }
}
