/*
 * Maps prompt data to and from JSON, tying each property to a fixed camel-case key through
 * System.Text.Json attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RhinoBanana.Domain.Contracts.Generated;


namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class PromptDataPayload
    {
        [JsonPropertyName("text")] public string Text { get; set; }
        /// <summary>
        /// These flags are nullable, so a payload that omits a flag stays null rather than reading
        /// as false.
        /// </summary>
        [JsonPropertyName("includeMatPreview")] public bool? IncludeMatPreview { get; set; }
        [JsonPropertyName("includeRenderedPreview")] public bool? IncludeRenderedPreview { get; set; }
        [JsonPropertyName("includeDepthMap")] public bool? IncludeDepthMap { get; set; }
        [JsonPropertyName("includeCameraInfo")] public bool? IncludeCameraInfo { get; set; }
        [JsonPropertyName("savedAt")] public string SavedAt { get; set; }
        /// <summary>
        /// Stays null when the JSON has no images key.
        /// </summary>
        [JsonPropertyName("images")] public System.Collections.Generic.List<PromptImagePayload> Images { get; set; }
    }
}
