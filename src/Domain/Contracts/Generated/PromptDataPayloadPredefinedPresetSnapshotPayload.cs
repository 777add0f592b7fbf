/*
 * JSON data holder for a preset: a title and four prompt texts, each mapped to its camelCase
 * property name, with every value null until set or deserialized.
 */
using System.Text.Json.Serialization;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptDataPayloadPredefinedPresetSnapshotPayload
{
    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("systemPrompt")]
    public string SystemPrompt { get; set; }

    [JsonPropertyName("colorByLayerPrompt")]
    public string ColorByLayerPrompt { get; set; }

    [JsonPropertyName("renderPreviewPrompt")]
    public string RenderPreviewPrompt { get; set; }

    [JsonPropertyName("depthMapPrompt")]
    public string DepthMapPrompt { get; set; }
}
