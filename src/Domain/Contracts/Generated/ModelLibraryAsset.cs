/*
 * One model library entry in JSON: id, name, category, prompt and description, an optional tag
 * list, an integer triCount, an optional list of doubles named boundsM, the units and format
 * strings, and the model file's path. Tags and boundsM are the only nullable members.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class ModelLibraryAsset
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("category")]
    public string Category { get; set; }
    [JsonPropertyName("prompt")]
    public string Prompt { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("tags")]
    public List<string>? Tags { get; set; }
    [JsonPropertyName("triCount")]
    public int TriCount { get; set; }
    [JsonPropertyName("boundsM")]
    public List<double>? BoundsM { get; set; }
    [JsonPropertyName("units")]
    public string Units { get; set; }
    [JsonPropertyName("format")]
    public string Format { get; set; }
    [JsonPropertyName("modelPath")]
    public string ModelPath { get; set; }
}
