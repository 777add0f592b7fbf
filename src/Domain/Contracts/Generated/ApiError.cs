/*
 * Error body of the web API: a code string, a readable message and optional raw JSON details.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ApiError
{
    [JsonPropertyName("code")]
    public string Code { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
    [JsonPropertyName("details")]
    public JsonElement? Details { get; set; }
}
