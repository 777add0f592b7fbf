/*
 * Describes a local HTTP API as data, together with the JSON body shapes it exchanges.
 * ApiOperationContracts.All is a fixed table. Each entry pairs an operation name with an HTTP
 * verb, a route, a body kind of "json" or "binary", request and response type names given as
 * strings, a parameter list and a tag list. The sealed classes below are property bags. Their
 * JsonPropertyName attributes fix the camelCase wire names that System.Text.Json reads and writes.
 * The table reaches these classes only through matching type-name strings, so renaming a class
 * without renaming its string would separate the two.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace RhinoBanana.Domain.Contracts.Generated
{
    /// <summary>
    /// Holds the operation table as one static list with no methods, so callers read entries
    /// straight from All. The string array at the end of each entry is a tag list. Every POST, PUT
    /// and DELETE entry carries "TrustedLocalRequest". Among the GET entries, only getPromptImage
    /// carries it.
    /// </summary>
    internal static class ApiOperationContracts
    {
        /// <summary>
        /// The array is built once when the class is initialized and is exposed through
        /// IReadOnlyList, which offers no way to add or remove entries. Entries are kept in ordinal
        /// order of route. A route alone does not pick one entry: /api/view-context appears three
        /// times, as GET, PUT and DELETE, so a lookup needs the verb and the route together. Each
        /// parameter has a name, a location of "query" or "header", and a flag. That flag is true
        /// only for the "path" query on the four file and image reads.
        /// </summary>
        internal static IReadOnlyList<ApiOperationContract> All { get; } = new ApiOperationContract[]
        {
            new ApiOperationContract("writeDebugLog", "POST", "/api/debug/log", "json", "WriteDebugLogRequest", "WriteDebugLogResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getDebugLogging", "GET", "/api/debug/logging", "json", null, "DebugLoggingResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("setDebugLogging", "POST", "/api/debug/logging", "json", "SetDebugLoggingRequest", "DebugLoggingResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("browseDocOutputDir", "POST", "/api/doc/browse-output-dir", "json", "BrowseDocOutputDirRequest", "BrowseDocOutputDirResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getDocLayerOverrides", "GET", "/api/doc/layer-overrides", "json", null, "LayerOverridesResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("setDocLayerOverrides", "POST", "/api/doc/layer-overrides", "json", "SetLayerOverridesRequest", "LayerOverridesResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getDocOutputDir", "GET", "/api/doc/output-dir", "json", null, "DocOutputDirResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("setDocOutputDir", "POST", "/api/doc/output-dir", "json", "SetDocOutputDirRequest", "DocOutputDirResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getDocOutputImageMeta", "POST", "/api/doc/output-image-meta", "json", "DocOutputImageMetaRequest", "DocOutputImageMetaResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getDocOutputImages", "GET", "/api/doc/output-images", "json", null, "DocOutputImagesResponse", new[] { new ApiParameterContract("limit", "query", false), new ApiParameterContract("offset", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getDocPrompts", "GET", "/api/doc/prompts", "json", null, "PromptListResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("mutateDocPrompts", "POST", "/api/doc/prompts", "json", "PromptMutationRequest", "PromptMutationResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getFile", "GET", "/api/file", "binary", null, null, new[] { new ApiParameterContract("path", "query", true) }, Array.Empty<string>()),
            new ApiOperationContract("acknowledgeIncidentEvents", "POST", "/api/incidents/ack", "json", "AcknowledgeIncidentEventsRequest", "AcknowledgeIncidentEventsResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getPendingIncidentEvents", "GET", "/api/incidents/pending", "json", null, "PendingIncidentEventsResponse", new[] { new ApiParameterContract("summary", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getLayers", "GET", "/api/layers", "json", null, "LayersResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("getMaterialLibrary", "GET", "/api/material-library", "json", null, "MaterialLibraryListResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("mutateMaterialLibrary", "POST", "/api/material-library", "json", "MaterialLibraryActionRequest", "MaterialLibraryActionResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getMaterialLibraryFile", "GET", "/api/material-library/file", "binary", null, null, new[] { new ApiParameterContract("path", "query", true) }, Array.Empty<string>()),
            new ApiOperationContract("getModelLibrary", "GET", "/api/model-library", "json", null, "ModelLibraryListResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("mutateModelLibrary", "POST", "/api/model-library", "json", "ModelLibraryActionRequest", "ModelLibraryActionResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getModelLibraryFile", "GET", "/api/model-library/file", "binary", null, null, new[] { new ApiParameterContract("path", "query", true) }, Array.Empty<string>()),
            new ApiOperationContract("checkNetworkConnectivity", "GET", "/api/network-connectivity", "json", null, "NetworkConnectivityResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("openFile", "POST", "/api/open-file", "json", "FileCommandRequest", "FileCommandResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getPluginPrompts", "GET", "/api/plugin/prompts", "json", null, "PromptListResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("mutatePluginPrompts", "POST", "/api/plugin/prompts", "json", "PromptMutationRequest", "PromptMutationResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getPluginStorageUsage", "GET", "/api/plugin/storage-usage", "json", null, "PluginStorageUsageResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("getPluginUninstallInfo", "GET", "/api/plugin/uninstall", "json", null, "PluginUninstallInfoResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("schedulePluginUninstall", "POST", "/api/plugin/uninstall", "json", null, "SchedulePluginUninstallResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("schedulePluginUpdate", "POST", "/api/plugin/update", "json", "SchedulePluginUpdateRequest", "UpdatePluginResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getPluginUpdateResult", "GET", "/api/plugin/update-result", "json", null, "UpdatePluginResultResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("getPluginUpdateSettings", "GET", "/api/plugin/update-settings", "json", null, "PluginUpdateSettingsResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("setPluginUpdateSettings", "POST", "/api/plugin/update-settings", "json", "SetPluginUpdateSettingsRequest", "PluginUpdateSettingsResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getPromptImage", "GET", "/api/prompt-image", "binary", null, null, new[] { new ApiParameterContract("path", "query", true) }, new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("browsePromptImage", "POST", "/api/prompt-image/browse", "json", null, "PromptImageBrowseResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("mutatePromptImageCache", "POST", "/api/prompt-image/cache", "json", "PromptImageCacheRequest", "PromptImageCacheResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("revealFile", "POST", "/api/reveal-file", "json", "FileCommandRequest", "FileCommandResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("saveFiles", "POST", "/api/save-files", "json", "SaveFilesRequest", "SaveFilesResponse", new[] { new ApiParameterContract("Authorization", "header", false) }, new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getSystemInfo", "GET", "/api/system-info", "json", null, "HostRuntimeResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("listContextViews", "GET", "/api/view-context", "json", null, "ContextViewsResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>()),
            new ApiOperationContract("upsertContextView", "PUT", "/api/view-context", "json", "UpsertContextViewRequest", "UpsertContextViewResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("deleteContextView", "DELETE", "/api/view-context", "json", "DeleteContextViewRequest", "DeleteContextViewResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("saveContextViewCamera", "POST", "/api/view-context/camera/save", "json", "SaveContextViewCameraRequest", "SaveContextViewCameraResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("cancelContextViewMatch", "POST", "/api/view-context/match/cancel", "json", "CancelContextViewMatchRequest", "CancelContextViewMatchResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("startContextViewMatch", "POST", "/api/view-context/match/start", "json", "StartContextViewMatchRequest", "StartContextViewMatchResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("updateContextViewMatch", "POST", "/api/view-context/match/update", "json", "UpdateContextViewMatchRequest", "UpdateContextViewMatchResponse", Array.Empty<ApiParameterContract>(), new[] { "TrustedLocalRequest" }),
            new ApiOperationContract("getCameraInfo", "GET", "/api/view/camera-info", "json", null, "ViewCameraInfoResponse", new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getDepthPreview", "GET", "/api/view/depth-preview", "binary", null, null, new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("aspectRatio", "query", false), new ApiParameterContract("maxEdge", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getLayoutPreview", "GET", "/api/view/layout-preview", "binary", null, null, new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("aspectRatio", "query", false), new ApiParameterContract("maxEdge", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getRenderPreview", "GET", "/api/view/render-preview", "binary", null, null, new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("aspectRatio", "query", false), new ApiParameterContract("maxEdge", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getViewScreenshot", "GET", "/api/view/screenshot", "binary", null, null, new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("maxEdge", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getShadedPreview", "GET", "/api/view/shaded-preview", "binary", null, null, new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("aspectRatio", "query", false), new ApiParameterContract("maxEdge", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getViewThumb", "GET", "/api/view/thumb", "binary", null, null, new[] { new ApiParameterContract("_ts", "query", false), new ApiParameterContract("targetId", "query", false) }, Array.Empty<string>()),
            new ApiOperationContract("getViews", "GET", "/api/views", "json", null, "CaptureTargetsResponse", Array.Empty<ApiParameterContract>(), Array.Empty<string>())
        };
    }

    /// <summary>
    /// Request body for acknowledgeIncidentEvents. Both lists are nullable, so a body that omits a
    /// field deserializes with that list null rather than empty.
    /// </summary>
    internal sealed class AcknowledgeIncidentEventsRequest
    {
        [JsonPropertyName("incidentIds")]
        public List<string>? IncidentIds { get; set; }

        /// <summary>
        /// Counted back separately in AcknowledgeIncidentEventsResponse.QuarantinedCount.
        /// </summary>
        [JsonPropertyName("quarantinedIncidentIds")]
        public List<string>? QuarantinedIncidentIds { get; set; }
    }

    internal sealed class AcknowledgeIncidentEventsResponse
    {
        /// <summary>
        /// A plain int: if the field is missing on read, it becomes 0, so an absent count and zero
        /// acknowledged look the same.
        /// </summary>
        [JsonPropertyName("acknowledgedCount")]
        public int AcknowledgedCount { get; set; }

        /// <summary>
        /// Nullable, unlike AcknowledgedCount, so a reply without this field reads as null and
        /// stays distinct from a reported 0.
        /// </summary>
        [JsonPropertyName("quarantinedCount")]
        public int? QuarantinedCount { get; set; }
    }

    /// <summary>
    /// Body for browseDocOutputDir. Scope is free text here, and this type enforces no set of
    /// allowed values.
    /// </summary>
    internal sealed class BrowseDocOutputDirRequest
    {
        [JsonPropertyName("scope")]
        public string? Scope { get; set; }
    }

    internal sealed class BrowseDocOutputDirResponse
    {
        /// <summary>
        /// As a bool?, this has three states on the wire: true, false, or absent, which reads as
        /// null.
        /// </summary>
        [JsonPropertyName("canceled")]
        public bool? Canceled { get; set; }

        [JsonPropertyName("outputDir")]
        public string? OutputDir { get; set; }

        /// <summary>
        /// Uses the same wire name as BrowseDocOutputDirRequest.Scope, so a reply can carry the
        /// scope in the same field name the request used.
        /// </summary>
        [JsonPropertyName("scope")]
        public string? Scope { get; set; }
    }

    /// <summary>
    /// Body for cancelContextViewMatch. ViewId is nullable, so a body with no viewId field
    /// deserializes with no view named.
    /// </summary>
    internal sealed class CancelContextViewMatchRequest
    {
        [JsonPropertyName("viewId")]
        public string? ViewId { get; set; }
    }

    internal sealed class CancelContextViewMatchResponse
    {
        [JsonPropertyName("viewId")]
        public string? ViewId { get; set; }

        /// <summary>
        /// Non-nullable: a reply missing this field reads as false.
        /// </summary>
        [JsonPropertyName("matching")]
        public bool Matching { get; set; }
    }

    internal sealed class CaptureTargetCapabilities
    {
        [JsonPropertyName("supportsRenderedPreview")]
        public bool SupportsRenderedPreview { get; set; }

        [JsonPropertyName("supportsShadedPreview")]
        public bool SupportsShadedPreview { get; set; }

        [JsonPropertyName("supportsLayoutPreview")]
        public bool SupportsLayoutPreview { get; set; }

        [JsonPropertyName("supportsDepthPreview")]
        public bool SupportsDepthPreview { get; set; }

        [JsonPropertyName("supportsCameraInfo")]
        public bool SupportsCameraInfo { get; set; }
    }

    internal sealed class CaptureTargetsResponse
    {
        [JsonPropertyName("activeTargetId")]
        public string? ActiveTargetId { get; set; }

        [JsonPropertyName("targets")]
        public List<CaptureTargetItem>? Targets { get; set; }
    }

    /// <summary>
    /// Every numeric field is a plain double, so any field missing on read becomes 0. For example,
    /// an omitted scale reads as 0, not 1, and an omitted opacity as 0. FitMode alone is nullable
    /// text with no fixed set of values here.
    /// </summary>
    internal sealed class ContextViewAlignment
    {
        [JsonPropertyName("opacity")]
        public double Opacity { get; set; }

        [JsonPropertyName("fitMode")]
        public string? FitMode { get; set; }

        [JsonPropertyName("offsetX")]
        public double OffsetX { get; set; }

        [JsonPropertyName("offsetY")]
        public double OffsetY { get; set; }

        [JsonPropertyName("scale")]
        public double Scale { get; set; }

        [JsonPropertyName("rotationDeg")]
        public double RotationDeg { get; set; }
    }

    /// <summary>
    /// Camera location, target and up are List&lt;double&gt;. The type fixes no length and does no
    /// check for three components.
    /// </summary>
    internal sealed class ContextViewCameraSignature
    {
        [JsonPropertyName("projection")]
        public string? Projection { get; set; }

        /// <summary>
        /// Nullable, unlike AspectRatio; a missing aspectRatio reads as 0 rather than null.
        /// </summary>
        [JsonPropertyName("lensMm")]
        public double? LensMm { get; set; }

        [JsonPropertyName("cameraLocation")]
        public List<double>? CameraLocation { get; set; }

        [JsonPropertyName("cameraTarget")]
        public List<double>? CameraTarget { get; set; }

        [JsonPropertyName("cameraUp")]
        public List<double>? CameraUp { get; set; }

        [JsonPropertyName("aspectRatio")]
        public double AspectRatio { get; set; }
    }

    /// <summary>
    /// One element of ContextViewsResponse.Items. The nested Alignment and CameraSignature objects
    /// are both nullable, so a record without them reads with null objects rather than zeroed ones.
    /// </summary>
    internal sealed class ContextViewRecord
    {
        [JsonPropertyName("viewId")]
        public string? ViewId { get; set; }

        [JsonPropertyName("viewName")]
        public string? ViewName { get; set; }

        [JsonPropertyName("contextImagePath")]
        public string? ContextImagePath { get; set; }

        [JsonPropertyName("alignment")]
        public ContextViewAlignment? Alignment { get; set; }

        [JsonPropertyName("cameraSignature")]
        public ContextViewCameraSignature? CameraSignature { get; set; }

        /// <summary>
        /// The mask travels as Base64 text inside the JSON. This type only holds the string and
        /// does no encoding or decoding.
        /// </summary>
        [JsonPropertyName("occlusionMaskBase64")]
        public string? OcclusionMaskBase64 { get; set; }

        /// <summary>
        /// Timestamps here are strings. No DateTime parsing or format check happens in this type,
        /// so their content is whatever text the sender wrote.
        /// </summary>
        [JsonPropertyName("maskUpdatedAt")]
        public string? MaskUpdatedAt { get; set; }

        [JsonPropertyName("renderMode")]
        public string? RenderMode { get; set; }

        [JsonPropertyName("updatedAt")]
        public string? UpdatedAt { get; set; }
    }

    /// <summary>
    /// Response for listContextViews. An absent items field reads as null, not as an empty list.
    /// </summary>
    internal sealed class ContextViewsResponse
    {
        [JsonPropertyName("items")]
        public List<ContextViewRecord>? Items { get; set; }
    }

    /// <summary>
    /// Returned by both getDebugLogging and setDebugLogging, so a set call answers in the same
    /// shape as a read.
    /// </summary>
    internal sealed class DebugLoggingResponse
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Body of a DELETE request. Its table entry lists no parameters, so the target view is named
    /// by viewId in the JSON body, not in the route or query.
    /// </summary>
    internal sealed class DeleteContextViewRequest
    {
        [JsonPropertyName("viewId")]
        public string? ViewId { get; set; }
    }

    /// <summary>
    /// Shared by getDocOutputDir and setDocOutputDir. Each of the three directory fields
    /// (outputDir, machineOutputDir, documentOutputDir) has a matching missing* field. Every field
    /// is nullable, so an omitted one reads as null.
    /// </summary>
    internal sealed class DocOutputDirResponse
    {
        [JsonPropertyName("outputDir")]
        public string? OutputDir { get; set; }

        [JsonPropertyName("machineOutputDir")]
        public string? MachineOutputDir { get; set; }

        [JsonPropertyName("documentOutputDir")]
        public string? DocumentOutputDir { get; set; }

        [JsonPropertyName("missingOutputDir")]
        public string? MissingOutputDir { get; set; }

        [JsonPropertyName("missingMachineOutputDir")]
        public string? MissingMachineOutputDir { get; set; }

        [JsonPropertyName("missingDocumentOutputDir")]
        public string? MissingDocumentOutputDir { get; set; }

        [JsonPropertyName("outputDirSource")]
        public string? OutputDirSource { get; set; }

        /// <summary>
        /// UsingDocumentOverride and Canceled are bool?, so each can be absent (null) as well as
        /// true or false.
        /// </summary>
        [JsonPropertyName("usingDocumentOverride")]
        public bool? UsingDocumentOverride { get; set; }

        [JsonPropertyName("canceled")]
        public bool? Canceled { get; set; }
    }

    /// <summary>
    /// Body for getDocOutputImageMeta. Despite the "get" in its name, its table entry is a POST, so
    /// the path list is sent in the JSON body, not in a query.
    /// </summary>
    internal sealed class DocOutputImageMetaRequest
    {
        [JsonPropertyName("paths")]
        public List<string>? Paths { get; set; }
    }

    /// <summary>
    /// Items use the same ImageFileItem element type as DocOutputImagesResponse.Files.
    /// </summary>
    internal sealed class DocOutputImageMetaResponse
    {
        [JsonPropertyName("items")]
        public List<ImageFileItem>? Items { get; set; }
    }

    /// <summary>
    /// Response for getDocOutputImages, whose table entry accepts optional limit and offset
    /// queries. Total, Offset and Limit are nullable ints here, so each can be missing from a reply
    /// and read as null.
    /// </summary>
    internal sealed class DocOutputImagesResponse
    {
        [JsonPropertyName("outputDir")]
        public string? OutputDir { get; set; }

        [JsonPropertyName("total")]
        public int? Total { get; set; }

        [JsonPropertyName("offset")]
        public int? Offset { get; set; }

        [JsonPropertyName("limit")]
        public int? Limit { get; set; }

        [JsonPropertyName("files")]
        public List<ImageFileItem>? Files { get; set; }
    }

    /// <summary>
    /// Has no members. System.Text.Json writes it as {} and, with default options, reads any JSON
    /// object into it, ignoring the object's properties.
    /// </summary>
    internal sealed class EmptyObject
    {
    }

    /// <summary>
    /// Has no members. It is the response for both openFile and revealFile, so those replies carry
    /// no fields this type reads.
    /// </summary>
    internal sealed class FileCommandResponse
    {
    }

    /// <summary>
    /// Sixteen non-nullable flags plus one list. Any flag missing on read becomes false rather than
    /// null.
    /// </summary>
    internal sealed class HostRuntimeCapabilities
    {
        [JsonPropertyName("supportsCaptureTargets")]
        public bool SupportsCaptureTargets { get; set; }

        /// <summary>
        /// Kind names as plain strings, nullable, with no fixed set of values in this type.
        /// </summary>
        [JsonPropertyName("captureTargetKinds")]
        public List<string>? CaptureTargetKinds { get; set; }

        [JsonPropertyName("supportsLayerOverrides")]
        public bool SupportsLayerOverrides { get; set; }

        [JsonPropertyName("supportsRenderedPreview")]
        public bool SupportsRenderedPreview { get; set; }

        [JsonPropertyName("supportsShadedPreview")]
        public bool SupportsShadedPreview { get; set; }

        [JsonPropertyName("supportsLayoutCapture")]
        public bool SupportsLayoutCapture { get; set; }

        [JsonPropertyName("supportsDepthPreview")]
        public bool SupportsDepthPreview { get; set; }

        [JsonPropertyName("supportsCameraInfo")]
        public bool SupportsCameraInfo { get; set; }

        [JsonPropertyName("supportsPromptStorage")]
        public bool SupportsPromptStorage { get; set; }

        [JsonPropertyName("supportsOutputDirSelection")]
        public bool SupportsOutputDirSelection { get; set; }

        [JsonPropertyName("supportsOpenFile")]
        public bool SupportsOpenFile { get; set; }

        [JsonPropertyName("supportsRevealFile")]
        public bool SupportsRevealFile { get; set; }

        [JsonPropertyName("supportsModelLibrary")]
        public bool SupportsModelLibrary { get; set; }

        [JsonPropertyName("supportsMaterialLibrary")]
        public bool SupportsMaterialLibrary { get; set; }

        [JsonPropertyName("supportsPluginUpdates")]
        public bool SupportsPluginUpdates { get; set; }

        [JsonPropertyName("supportsPluginStorageUsage")]
        public bool SupportsPluginStorageUsage { get; set; }

        [JsonPropertyName("supportsPluginUninstall")]
        public bool SupportsPluginUninstall { get; set; }
    }

    /// <summary>
    /// Response for getSystemInfo, split into nullable platform and host payload objects.
    /// </summary>
    internal sealed class HostRuntimeResponse
    {
        [JsonPropertyName("platform")]
        public HostRuntimeResponsePlatformPayload? Platform { get; set; }

        [JsonPropertyName("host")]
        public HostRuntimeResponseHostPayload? Host { get; set; }
    }

    /// <summary>
    /// Shared by getDocLayerOverrides and setDocLayerOverrides. Overrides maps one string to
    /// another, and LayerHints maps a string key to a LayerHintConfig. Both dictionaries are
    /// nullable.
    /// </summary>
    internal sealed class LayerOverridesResponse
    {
        [JsonPropertyName("overrides")]
        public Dictionary<string, string>? Overrides { get; set; }

        [JsonPropertyName("layerHints")]
        public Dictionary<string, LayerHintConfig>? LayerHints { get; set; }
    }
}
