#pragma warning disable IDE0055

using System.Collections.Generic;
using System.Text.Json;
using RhinoBanana.Domain.Models;

namespace RhinoBanana.Domain.Contracts.Generated;

/// <summary>
/// Groups the constants file name, its schema and its default content. Its one method is the only
/// code here that turns the default content into an object.
/// </summary>
internal static class AppContracts
{
    /// <summary>
    /// A bare file name with no directory part. This class neither reads nor writes it, and neither
    /// reads nor writes a file by this name.
    /// </summary>
    internal const string ConstantsFileName = "rhinobanana.constants.json";
    /// <summary>
    /// Fixed-shape objects set additionalProperties to false and list all of their keys as
    /// required. A document that adds, drops or misspells one of those keys therefore fails
    /// validation. Map-shaped entries such as relayEndpoints, the ...ByModel maps and
    /// pricing.defaultRenderCosts accept any key and constrain only the value type. Integer
    /// minimums encode ranges: preferredPort may be 0 while listenerPortProbeAttempts,
    /// maxSavedPrompts and the thumbnail sizes must be at least 1, and imageLimitsByModel values
    /// may be 0. A new route has to go into both routes.required and routes.properties.
    /// </summary>
    internal const string AppConstantsSchemaJson = """
{"$schema":"https://json-schema.org/draft/2020-12/schema","$id":"https://schemas.example/contracts/app-constants.schema.json","title":"RhinoBanana App Constants","type":"object","required":["schemaVersion","webUi","promptGenerator","webServer","render","ui","pricing","firebase","storage","internal"],"additionalProperties":false,"properties":{"schemaVersion":{"type":"integer","minimum":1},"webUi":{"type":"object","required":["preferredPort","listenerPortProbeAttempts"],"additionalProperties":false,"properties":{"preferredPort":{"type":"integer","minimum":0},"listenerPortProbeAttempts":{"type":"integer","minimum":1}}},"promptGenerator":{"type":"object","required":["relayEndpoint"],"additionalProperties":false,"properties":{"relayEndpoint":{"type":"string"}}},"webServer":{"type":"object","required":["maxInboundBytes","api"],"additionalProperties":false,"properties":{"maxInboundBytes":{"type":"integer","minimum":1},"api":{"type":"object","required":["basePath","routes","defaults"],"additionalProperties":false,"properties":{"basePath":{"type":"string"},"routes":{"type":"object","required":["views","layers","viewRenderPreview","viewShadedPreview","viewLayoutPreview","viewDepthPreview","viewCameraInfo","viewScreenshot","viewThumb","docOutputDir","docBrowseOutputDir","docOutputImages","docOutputImageMeta","docLayerOverrides","docPrompts","pluginPrompts","saveFiles","file","openFile","revealFile","promptImage","promptImageBrowse","promptImageCache","materialLibrary","materialLibraryFile","modelLibrary","modelLibraryFile","systemInfo","networkConnectivity","updatePlugin","updatePluginResult","debugLogging","debugLog"],"additionalProperties":false,"properties":{"views":{"type":"string"},"layers":{"type":"string"},"viewRenderPreview":{"type":"string"},"viewShadedPreview":{"type":"string"},"viewLayoutPreview":{"type":"string"},"viewDepthPreview":{"type":"string"},"viewCameraInfo":{"type":"string"},"viewScreenshot":{"type":"string"},"viewThumb":{"type":"string"},"docOutputDir":{"type":"string"},"docBrowseOutputDir":{"type":"string"},"docOutputImages":{"type":"string"},"docOutputImageMeta":{"type":"string"},"docLayerOverrides":{"type":"string"},"docPrompts":{"type":"string"},"pluginPrompts":{"type":"string"},"saveFiles":{"type":"string"},"file":{"type":"string"},"openFile":{"type":"string"},"revealFile":{"type":"string"},"promptImage":{"type":"string"},"promptImageBrowse":{"type":"string"},"promptImageCache":{"type":"string"},"materialLibrary":{"type":"string"},"materialLibraryFile":{"type":"string"},"modelLibrary":{"type":"string"},"modelLibraryFile":{"type":"string"},"systemInfo":{"type":"string"},"networkConnectivity":{"type":"string"},"updatePlugin":{"type":"string"},"updatePluginResult":{"type":"string"},"debugLogging":{"type":"string"},"debugLog":{"type":"string"}}},"defaults":{"type":"object","required":["screenshotMaxEdge"],"additionalProperties":false,"properties":{"screenshotMaxEdge":{"type":"integer","minimum":1}}}}}}},"render":{"type":"object","required":["previewMaxEdgePx","defaultModel","defaultResolution","defaultResolutionByModel","defaultAspectRatioByModel","defaultAspectRatio","supportedModels","modelOptions","resolutionOptions","resolutionOptionsByModel","aspectRatioOptions","aspectRatioOptionsByModel","relayEndpoints","imageLimitsByModel","providerByModel","defaultQualityByModel","qualityOptionsByModel"],"additionalProperties":false,"properties":{"previewMaxEdgePx":{"type":"integer","minimum":1},"defaultModel":{"type":"string"},"defaultResolution":{"type":"integer","minimum":1},"defaultResolutionByModel":{"type":"object","additionalProperties":{"type":"integer","minimum":1}},"defaultAspectRatioByModel":{"type":"object","additionalProperties":{"type":"string"}},"defaultAspectRatio":{"type":"string"},"supportedModels":{"type":"array","items":{"type":"string"}},"modelOptions":{"type":"array","items":{"type":"object","required":["label","value"],"additionalProperties":false,"properties":{"label":{"type":"string"},"value":{"type":"string"}}}},"resolutionOptions":{"type":"array","items":{"type":"object","required":["label","value"],"additionalProperties":false,"properties":{"label":{"type":"string"},"value":{"type":"integer","minimum":1}}}},"resolutionOptionsByModel":{"type":"object","additionalProperties":{"type":"array","items":{"type":"object","required":["label","value"],"additionalProperties":false,"properties":{"label":{"type":"string"},"value":{"type":"integer","minimum":1}}}}},"aspectRatioOptions":{"type":"array","items":{"type":"object","required":["label","value"],"additionalProperties":false,"properties":{"label":{"type":"string"},"value":{"type":"string"}}}},"aspectRatioOptionsByModel":{"type":"object","additionalProperties":{"type":"array","items":{"type":"object","required":["label","value"],"additionalProperties":false,"properties":{"label":{"type":"string"},"value":{"type":"string"}}}}},"relayEndpoints":{"type":"object","additionalProperties":{"type":"string"}},"imageLimitsByModel":{"type":"object","additionalProperties":{"type":"integer","minimum":0}},"providerByModel":{"type":"object","additionalProperties":{"type":"string"}},"defaultQualityByModel":{"type":"object","additionalProperties":{"type":"string"}},"qualityOptionsByModel":{"type":"object","additionalProperties":{"type":"array","items":{"type":"object","required":["label","value"],"additionalProperties":false,"properties":{"label":{"type":"string"},"value":{"type":"string"}}}}}}},"ui":{"type":"object","required":["notifications"],"additionalProperties":false,"properties":{"notifications":{"type":"object","required":["defaultDurationMs"],"additionalProperties":false,"properties":{"defaultDurationMs":{"type":"integer","minimum":1}}}}},"pricing":{"type":"object","required":["defaultRenderCosts"],"additionalProperties":false,"properties":{"defaultRenderCosts":{"type":"object","additionalProperties":{"type":"object","additionalProperties":{"type":"number","minimum":0}}}}},"firebase":{"type":"object","required":["firestore"],"additionalProperties":false,"properties":{"firestore":{"type":"object","required":["usersCollection","savedPromptsCollection","savedPromptsField","maxSavedPrompts"],"additionalProperties":false,"properties":{"usersCollection":{"type":"string"},"savedPromptsCollection":{"type":"string"},"savedPromptsField":{"type":"string"},"maxSavedPrompts":{"type":"integer","minimum":1}}}}},"storage":{"type":"object","required":["indexedDb","settingsKeys"],"additionalProperties":false,"properties":{"indexedDb":{"type":"object","required":["name","version","stores"],"additionalProperties":false,"properties":{"name":{"type":"string"},"version":{"type":"integer","minimum":1},"stores":{"type":"object","required":["settings","prompts","renderProvenance"],"additionalProperties":false,"properties":{"settings":{"type":"string"},"prompts":{"type":"string"},"renderProvenance":{"type":"string"}}}}},"settingsKeys":{"type":"object","required":["outputDir","renderSettings","layerOverrides","promptStorageLocation","debugLoggingEnabled"],"additionalProperties":false,"properties":{"outputDir":{"type":"string"},"renderSettings":{"type":"string"},"layerOverrides":{"type":"string"},"promptStorageLocation":{"type":"string"},"debugLoggingEnabled":{"type":"string"}}}}},"internal":{"type":"object","required":["viewsEndpoint"],"additionalProperties":false,"properties":{"viewsEndpoint":{"type":"object","required":["thumbTextImage","bitmapBytesPerPixel"],"additionalProperties":false,"properties":{"thumbTextImage":{"type":"object","required":["width","height"],"additionalProperties":false,"properties":{"width":{"type":"integer","minimum":1},"height":{"type":"integer","minimum":1}}},"bitmapBytesPerPixel":{"type":"integer","minimum":1}}}}}}}
""";
    /// <summary>
    /// The default document the factory parses; it uses the same camelCase keys the schema names.
    /// maxInboundBytes 52428800 is 50 × 1024 × 1024 bytes. Per-model maps are keyed by the ids in
    /// render.supportedModels but cover different subsets of them. modelOptions lists five of the
    /// seven supported ids, qualities exist only for the three models whose provider is
    /// openai-image, and resolutionOptionsByModel has no openai-image-2 entry. Top-level
    /// defaultResolution is 2048, while the default model nano-banana-2 has 1024 in
    /// defaultResolutionByModel.
    /// </summary>
    internal const string AppConstantsDefaultsJson = "{\"schemaVersion\":1,\"webUi\":{\"preferredPort\":17171,\"listenerPortProbeAttempts\":20},\"promptGenerator\":{\"relayEndpoint\":\"https://functions.example/relayGeminiFlash\"},\"webServer\":{\"maxInboundBytes\":52428800,\"api\":{\"basePath\":\"/api\",\"routes\":{\"views\":\"/api/views\",\"layers\":\"/api/layers\",\"viewRenderPreview\":\"/api/view/render-preview\",\"viewShadedPreview\":\"/api/view/shaded-preview\",\"viewLayoutPreview\":\"/api/view/layout-preview\",\"viewDepthPreview\":\"/api/view/depth-preview\",\"viewCameraInfo\":\"/api/view/camera-info\",\"viewScreenshot\":\"/api/view/screenshot\",\"viewThumb\":\"/api/view/thumb\",\"docOutputDir\":\"/api/doc/output-dir\",\"docBrowseOutputDir\":\"/api/doc/browse-output-dir\",\"docOutputImages\":\"/api/doc/output-images\",\"docOutputImageMeta\":\"/api/doc/output-image-meta\",\"docLayerOverrides\":\"/api/doc/layer-overrides\",\"docPrompts\":\"/api/doc/prompts\",\"pluginPrompts\":\"/api/plugin/prompts\",\"saveFiles\":\"/api/save-files\",\"file\":\"/api/file\",\"openFile\":\"/api/open-file\",\"revealFile\":\"/api/reveal-file\",\"promptImage\":\"/api/prompt-image\",\"promptImageBrowse\":\"/api/prompt-image/browse\",\"promptImageCache\":\"/api/prompt-image/cache\",\"materialLibrary\":\"/api/material-library\",\"materialLibraryFile\":\"/api/material-library/file\",\"modelLibrary\":\"/api/model-library\",\"modelLibraryFile\":\"/api/model-library/file\",\"systemInfo\":\"/api/system-info\",\"networkConnectivity\":\"/api/network-connectivity\",\"updatePlugin\":\"/api/plugin/update\",\"updatePluginResult\":\"/api/plugin/update-result\",\"debugLogging\":\"/api/debug/logging\",\"debugLog\":\"/api/debug/log\"},\"defaults\":{\"screenshotMaxEdge\":256}}},\"render\":{\"previewMaxEdgePx\":1024,\"defaultModel\":\"nano-banana-2\",\"defaultResolution\":2048,\"defaultResolutionByModel\":{\"nano-banana\":1024,\"nano-banana-pro\":2048,\"nano-banana-2\":1024,\"nano-banana-2-lite\":1024,\"openai-image-2\":1024,\"openai-image-2.5-flare\":1024,\"openai-image-2.5-sunburst\":1024},\"defaultAspectRatioByModel\":{\"nano-banana\":\"1:1\",\"nano-banana-pro\":\"1:1\",\"nano-banana-2\":\"1:1\",\"nano-banana-2-lite\":\"1:1\",\"openai-image-2\":\"1:1\",\"openai-image-2.5-flare\":\"1:1\",\"openai-image-2.5-sunburst\":\"1:1\"},\"defaultAspectRatio\":\"1:1\",\"supportedModels\":[\"nano-banana\",\"nano-banana-pro\",\"nano-banana-2\",\"nano-banana-2-lite\",\"openai-image-2\",\"openai-image-2.5-flare\",\"openai-image-2.5-sunburst\"],\"modelOptions\":[{\"label\":\"Nano Banana\",\"value\":\"nano-banana\"},{\"label\":\"Nano Banana Pro\",\"value\":\"nano-banana-pro\"},{\"label\":\"Nano Banana 2\",\"value\":\"nano-banana-2\"},{\"label\":\"Nano Banana 2 Lite\",\"value\":\"nano-banana-2-lite\"},{\"label\":\"OpenAI Image 2\",\"value\":\"openai-image-2\"}],\"resolutionOptions\":[{\"label\":\"1k\",\"value\":1024},{\"label\":\"2k\",\"value\":2048},{\"label\":\"4k\",\"value\":4096}],\"resolutionOptionsByModel\":{\"nano-banana\":[{\"label\":\"1k\",\"value\":1024},{\"label\":\"2k\",\"value\":2048},{\"label\":\"4k\",\"value\":4096}],\"nano-banana-pro\":[{\"label\":\"1k\",\"value\":1024},{\"label\":\"2k\",\"value\":2048},{\"label\":\"4k\",\"value\":4096}],\"nano-banana-2\":[{\"label\":\"0.5k\",\"value\":512},{\"label\":\"1k\",\"value\":1024},{\"label\":\"2k\",\"value\":2048},{\"label\":\"4k\",\"value\":4096}],\"nano-banana-2-lite\":[{\"label\":\"1k\",\"value\":1024}],\"openai-image-2.5-flare\":[{\"label\":\"1k\",\"value\":1024},{\"label\":\"2k\",\"value\":2048},{\"label\":\"4k\",\"value\":4096}],\"openai-image-2.5-sunburst\":[{\"label\":\"1k\",\"value\":1024},{\"label\":\"2k\",\"value\":2048},{\"label\":\"4k\",\"value\":4096}]},\"aspectRatioOptions\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"}],\"aspectRatioOptionsByModel\":{\"nano-banana\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"}],\"nano-banana-pro\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"}],\"nano-banana-2\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Portrait 2:3\",\"value\":\"2:3\"},{\"label\":\"Landscape 3:2\",\"value\":\"3:2\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Cinema 21:9\",\"value\":\"21:9\"}],\"nano-banana-2-lite\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Portrait 2:3\",\"value\":\"2:3\"},{\"label\":\"Landscape 3:2\",\"value\":\"3:2\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Portrait 4:5\",\"value\":\"4:5\"},{\"label\":\"Landscape 5:4\",\"value\":\"5:4\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Cinema 21:9\",\"value\":\"21:9\"}],\"openai-image-2\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Portrait 2:3\",\"value\":\"2:3\"},{\"label\":\"Landscape 3:2\",\"value\":\"3:2\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Cinema 21:9\",\"value\":\"21:9\"}],\"openai-image-2.5-flare\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Portrait 2:3\",\"value\":\"2:3\"},{\"label\":\"Landscape 3:2\",\"value\":\"3:2\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Cinema 21:9\",\"value\":\"21:9\"}],\"openai-image-2.5-sunburst\":[{\"label\":\"Square 1:1\",\"value\":\"1:1\"},{\"label\":\"Portrait 2:3\",\"value\":\"2:3\"},{\"label\":\"Landscape 3:2\",\"value\":\"3:2\"},{\"label\":\"Portrait 3:4\",\"value\":\"3:4\"},{\"label\":\"Landscape 4:3\",\"value\":\"4:3\"},{\"label\":\"Portrait 9:16\",\"value\":\"9:16\"},{\"label\":\"Widescreen 16:9\",\"value\":\"16:9\"},{\"label\":\"Cinema 21:9\",\"value\":\"21:9\"}]},\"relayEndpoints\":{\"nano-banana\":\"https://functions.example/relayNanoBananaV2\",\"nano-banana-pro\":\"https://functions.example/relayNanoBananaProV2\",\"nano-banana-2\":\"https://functions.example/relayNanoBanana2V2\",\"nano-banana-2-lite\":\"https://functions.example/relayNanoBanana2LiteV2\",\"openai-image-2\":\"https://functions.example/relayOpenAiImage2V2\",\"openai-image-2.5-flare\":\"https://functions.example/relayOpenAiImage25FlareV2\",\"openai-image-2.5-sunburst\":\"https://functions.example/relayOpenAiImage25SunburstV2\"},\"imageLimitsByModel\":{\"nano-banana\":3,\"nano-banana-pro\":14,\"nano-banana-2\":14,\"nano-banana-2-lite\":3,\"openai-image-2\":4,\"openai-image-2.5-flare\":4,\"openai-image-2.5-sunburst\":4},\"providerByModel\":{\"nano-banana\":\"gemini\",\"nano-banana-pro\":\"gemini\",\"nano-banana-2\":\"gemini\",\"nano-banana-2-lite\":\"gemini\",\"openai-image-2\":\"openai-image\",\"openai-image-2.5-flare\":\"openai-image\",\"openai-image-2.5-sunburst\":\"openai-image\"},\"defaultQualityByModel\":{\"openai-image-2\":\"low\",\"openai-image-2.5-flare\":\"low\",\"openai-image-2.5-sunburst\":\"low\"},\"qualityOptionsByModel\":{\"openai-image-2\":[{\"label\":\"Low\",\"value\":\"low\"},{\"label\":\"Medium\",\"value\":\"medium\"},{\"label\":\"High\",\"value\":\"high\"}],\"openai-image-2.5-flare\":[{\"label\":\"Low\",\"value\":\"low\"},{\"label\":\"Medium\",\"value\":\"medium\"},{\"label\":\"High\",\"value\":\"high\"},{\"label\":\"Extra high\",\"value\":\"xhigh\"},{\"label\":\"Max\",\"value\":\"max\"}],\"openai-image-2.5-sunburst\":[{\"label\":\"Low\",\"value\":\"low\"},{\"label\":\"Medium\",\"value\":\"medium\"},{\"label\":\"High\",\"value\":\"high\"},{\"label\":\"Extra high\",\"value\":\"xhigh\"},{\"label\":\"Max\",\"value\":\"max\"}]}},\"ui\":{\"notifications\":{\"defaultDurationMs\":5200}},\"pricing\":{\"defaultRenderCosts\":{\"nano-banana\":{\"1024\":0.5,\"2048\":1,\"4096\":2},\"nano-banana-pro\":{\"1024\":0.5,\"2048\":1,\"4096\":2},\"nano-banana-2\":{\"512\":0.5,\"1024\":0.7,\"2048\":1,\"4096\":1.5},\"nano-banana-2-lite\":{\"1024\":0.6},\"openai-image-2\":{\"1024\":0.5,\"2048\":1.3,\"4096\":2.2}}},\"storage\":{\"indexedDb\":{\"name\":\"rhinobanana\",\"version\":3,\"stores\":{\"settings\":\"settings\",\"prompts\":\"prompts\",\"renderProvenance\":\"renderProvenance\"}},\"settingsKeys\":{\"outputDir\":\"outputDir\",\"renderSettings\":\"renderSettings\",\"layerOverrides\":\"layerOverrides\",\"promptStorageLocation\":\"promptStorageLocation\",\"debugLoggingEnabled\":\"debugLoggingEnabled\"}},\"firebase\":{\"firestore\":{\"usersCollection\":\"users\",\"savedPromptsCollection\":\"userSavedPrompts\",\"savedPromptsField\":\"savedPrompts\",\"maxSavedPrompts\":100}},\"internal\":{\"viewsEndpoint\":{\"thumbTextImage\":{\"width\":320,\"height\":180},\"bitmapBytesPerPixel\":4}}}";

    /// <summary>
    /// Parses the embedded string again on every call, so each caller gets its own AppConstants and
    /// no instance is shared. The schema above is not applied at this point.
    /// </summary>
    internal static AppConstants CreateDefaultAppConstants()
    {
        // Case-insensitive matching lets keys such as schemaVersion bind to members whose names
        // differ from them only in case. System.Text.Json matches names exactly by default, so
        // without this option those values would keep the type's own defaults. The null fallback
        // only applies if the string were the JSON literal null. A syntax error introduced into
        // the constant surfaces as a JsonException thrown from this call.
        var defaults = JsonSerializer.Deserialize<AppConstants>(AppConstantsDefaultsJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? new AppConstants();
        // Normalize runs on both the parsed object and the fallback instance, so the caller
        // receives a normalized object whichever way it was produced.
        defaults.Normalize();
        return defaults;
    }
}

/// <summary>
/// Const strings can be used where C# needs compile-time values, such as switch case labels and
/// attribute arguments. The field names keep the camelCase spelling of the JSON route keys.
/// </summary>
internal static class ApiRouteContracts
{
    /// <summary>
    /// These first thirty-three constants, sorted by name, carry the same values as the matching
    /// keys in the defaults JSON routes object. Editing one side alone lets the two disagree,
    /// because nothing ties them together.
    /// </summary>
    internal const string debugLog = "/api/debug/log";
    internal const string debugLogging = "/api/debug/logging";
    internal const string docBrowseOutputDir = "/api/doc/browse-output-dir";
    internal const string docLayerOverrides = "/api/doc/layer-overrides";
    internal const string docOutputDir = "/api/doc/output-dir";
    internal const string docOutputImageMeta = "/api/doc/output-image-meta";
    internal const string docOutputImages = "/api/doc/output-images";
    internal const string docPrompts = "/api/doc/prompts";
    internal const string file = "/api/file";
    internal const string layers = "/api/layers";
    internal const string materialLibrary = "/api/material-library";
    internal const string materialLibraryFile = "/api/material-library/file";
    internal const string modelLibrary = "/api/model-library";
    internal const string modelLibraryFile = "/api/model-library/file";
    internal const string networkConnectivity = "/api/network-connectivity";
    internal const string openFile = "/api/open-file";
    internal const string pluginPrompts = "/api/plugin/prompts";
    internal const string promptImage = "/api/prompt-image";
    internal const string promptImageBrowse = "/api/prompt-image/browse";
    internal const string promptImageCache = "/api/prompt-image/cache";
    internal const string revealFile = "/api/reveal-file";
    internal const string saveFiles = "/api/save-files";
    internal const string systemInfo = "/api/system-info";
    internal const string updatePlugin = "/api/plugin/update";
    internal const string updatePluginResult = "/api/plugin/update-result";
    internal const string viewCameraInfo = "/api/view/camera-info";
    internal const string viewDepthPreview = "/api/view/depth-preview";
    internal const string viewLayoutPreview = "/api/view/layout-preview";
    internal const string viewRenderPreview = "/api/view/render-preview";
    internal const string views = "/api/views";
    internal const string viewScreenshot = "/api/view/screenshot";
    internal const string viewShadedPreview = "/api/view/shaded-preview";
    internal const string viewThumb = "/api/view/thumb";
    /// <summary>
    /// These last ten routes have no key in the schema's routes object or the defaults JSON.
    /// Because routes sets additionalProperties to false, they cannot be written into a constants
    /// document that passes validation.
    /// </summary>
    internal const string acknowledgeIncidentEvents = "/api/incidents/ack";
    internal const string cancelContextViewMatch = "/api/view-context/match/cancel";
    internal const string deleteContextView = "/api/view-context";
    internal const string getPendingIncidentEvents = "/api/incidents/pending";
    internal const string getPluginStorageUsage = "/api/plugin/storage-usage";
    internal const string getPluginUninstallInfo = "/api/plugin/uninstall";
    internal const string getPluginUpdateSettings = "/api/plugin/update-settings";
    internal const string saveContextViewCamera = "/api/view-context/camera/save";
    internal const string startContextViewMatch = "/api/view-context/match/start";
    internal const string updateContextViewMatch = "/api/view-context/match/update";

    /// <summary>
    /// Spelled out as literal strings rather than references to the constants above, so a new route
    /// constant must also be added here by hand. It holds the value of each of the forty-three
    /// constants exactly once, in ordinal string order. For example, /api/view-context comes before
    /// /api/view/camera-info because '-' sorts before '/'. The array is created once, when the type
    /// is initialized.
    /// </summary>
    internal static IReadOnlyList<string> AllOpenApiPaths { get; } = new[]
    {
        "/api/debug/log",
        "/api/debug/logging",
        "/api/doc/browse-output-dir",
        "/api/doc/layer-overrides",
        "/api/doc/output-dir",
        "/api/doc/output-image-meta",
        "/api/doc/output-images",
        "/api/doc/prompts",
        "/api/file",
        "/api/incidents/ack",
        "/api/incidents/pending",
        "/api/layers",
        "/api/material-library",
        "/api/material-library/file",
        "/api/model-library",
        "/api/model-library/file",
        "/api/network-connectivity",
        "/api/open-file",
        "/api/plugin/prompts",
        "/api/plugin/storage-usage",
        "/api/plugin/uninstall",
        "/api/plugin/update",
        "/api/plugin/update-result",
        "/api/plugin/update-settings",
        "/api/prompt-image",
        "/api/prompt-image/browse",
        "/api/prompt-image/cache",
        "/api/reveal-file",
        "/api/save-files",
        "/api/system-info",
        "/api/view-context",
        "/api/view-context/camera/save",
        "/api/view-context/match/cancel",
        "/api/view-context/match/start",
        "/api/view-context/match/update",
        "/api/view/camera-info",
        "/api/view/depth-preview",
        "/api/view/layout-preview",
        "/api/view/render-preview",
        "/api/view/screenshot",
        "/api/view/shaded-preview",
        "/api/view/thumb",
        "/api/views",
    };
}

/// <summary>
/// Immutable description of one operation parameter: its name, where it appears, and whether it
/// must be supplied. All three values are set by the constructor and cannot change afterwards.
/// </summary>
internal sealed class ApiParameterContract
{
    /// <summary>
    /// Stores each argument exactly as passed, with no checks. Location is a free string, so its
    /// allowed values are not enforced by this type.
    /// </summary>
    internal ApiParameterContract(string name, string location, bool required)
    {
        Name = name;
        Location = location;
        Required = required;
    }

    internal string Name { get; }
    internal string Location { get; }
    internal bool Required { get; }
}

/// <summary>
/// Immutable description of one API operation, joining a route path and method to its parameter
/// descriptions and its request and response schema names.
/// </summary>
internal sealed class ApiOperationContract
{
    /// <summary>
    /// Each argument is assigned straight to its property. The two lists are kept as the references
    /// passed in rather than copied. A caller that still holds a mutable list behind either one can
    /// therefore change what this object reports after construction.
    /// </summary>
    internal ApiOperationContract(
        string operationId,
        string method,
        string path,
        string responseKind,
        string requestSchema,
        string responseSchema,
        IReadOnlyList<ApiParameterContract> parameters,
        IReadOnlyList<string> securitySchemes)
    {
        OperationId = operationId;
        Method = method;
        Path = path;
        ResponseKind = responseKind;
        RequestSchema = requestSchema;
        ResponseSchema = responseSchema;
        Parameters = parameters;
        SecuritySchemes = securitySchemes;
    }

    internal string OperationId { get; }
    internal string Method { get; }
    /// <summary>
    /// A plain string with no link to ApiRouteContracts. Whether it equals one of those route
    /// constants depends entirely on the value the caller passes in.
    /// </summary>
    internal string Path { get; }
    internal string ResponseKind { get; }
    internal string RequestSchema { get; }
    internal string ResponseSchema { get; }
    /// <summary>
    /// Typed as IReadOnlyList, so this class offers no way to modify the lists. The underlying
    /// collection is still whatever object the constructor received.
    /// </summary>
    internal IReadOnlyList<ApiParameterContract> Parameters { get; }
    internal IReadOnlyList<string> SecuritySchemes { get; }
}
