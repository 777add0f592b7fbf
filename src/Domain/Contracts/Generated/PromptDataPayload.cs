/*
 * Serialises one prompt's content: its text and type, optional flags choosing which previews,
 * depth map and camera info go with it, a save timestamp string, attached images, and preset and
 * community-source references.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoBanana.Domain.Contracts.Generated;

internal sealed class PromptDataPayload
{
    [JsonPropertyName("text")]
    public string Text { get; set; }
    [JsonPropertyName("promptType")]
    public string PromptType { get; set; }
    /// <summary>
    /// The include flags are nullable, so absent keys stay null instead of false.
    /// </summary>
    [JsonPropertyName("includeMatPreview")]
    public bool? IncludeMatPreview { get; set; }
    [JsonPropertyName("includeRenderedPreview")]
    public bool? IncludeRenderedPreview { get; set; }
    [JsonPropertyName("includeDepthMap")]
    public bool? IncludeDepthMap { get; set; }
    [JsonPropertyName("includeCameraInfo")]
    public bool? IncludeCameraInfo { get; set; }
    [JsonPropertyName("savedAt")]
    public string? SavedAt { get; set; }
    [JsonPropertyName("images")]
    public List<PromptImagePayload> Images { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement, so any JSON shape passes through unparsed; null when the key is
    /// absent.
    /// </summary>
    [JsonPropertyName("predefinedPresetRef")]
    public JsonElement? PredefinedPresetRef { get; set; }
    [JsonPropertyName("predefinedPresetSnapshot")]
    public PromptDataPayloadPredefinedPresetSnapshotPayload PredefinedPresetSnapshot { get; set; }
    [JsonPropertyName("sourceCommunityPromptId")]
    public string? SourceCommunityPromptId { get; set; }
    [JsonPropertyName("sourceCommunityPromptDeleted")]
    public bool? SourceCommunityPromptDeleted { get; set; }
}
