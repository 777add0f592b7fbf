/*
 * Holds the application's settings tree, with built-in defaults for the web UI port, the web
 * server's inbound size limit and API routes, rendering, notifications, browser storage names and
 * thumbnail sizes. Every settings class has a public setter for each value and an internal
 * Normalize that puts blank, zero or negative values back to their defaults. The root Normalize
 * first replaces any null section with a fresh instance, then calls each section's Normalize,
 * which handles its own subsections the same way. Afterwards the tree has no null sections. Each
 * default literal is written twice, once as the property initializer and once as the Normalize
 * fallback, so changing a default means changing both.
 */
using System;

namespace RhinoBanana.Domain.Models
{
    public sealed class AppConstants
    {
        /// <summary>
        /// Normalize never reads or repairs SchemaVersion, so whatever value is set is kept as is.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public WebUiConstants WebUi { get; set; } = new WebUiConstants();
        public WebServerConstants WebServer { get; set; } = new WebServerConstants();
        public RenderConstants Render { get; set; } = new RenderConstants();
        public UiConstants Ui { get; set; } = new UiConstants();
        public PricingConstants Pricing { get; set; } = new PricingConstants();
        public StorageConstants Storage { get; set; } = new StorageConstants();
        public InternalConstants Internal { get; set; } = new InternalConstants();

        public sealed class WebUiConstants
        {
            public int PreferredPort { get; set; } = 17171;
            public int ListenerPortProbeAttempts { get; set; } = 20;

            /// <summary>
            /// PreferredPort is clamped rather than reset: -5 becomes 0 and 0 is kept, while
            /// ListenerPortProbeAttempts of 0 or below goes back to 20.
            /// </summary>
            internal void Normalize()
            {
                if (PreferredPort < 0) { PreferredPort = 0; }
                if (ListenerPortProbeAttempts <= 0) { ListenerPortProbeAttempts = 20; }
            }
        }

        public sealed class WebServerConstants
        {
            /// <summary>
            /// 50 * 1024 * 1024 is 52,428,800 bytes; Normalize restores this when the value is zero
            /// or negative.
            /// </summary>
            public int MaxInboundBytes { get; set; } = 50 * 1024 * 1024;
            public ApiConstants Api { get; set; } = new ApiConstants();

            internal void Normalize()
            {
                if (MaxInboundBytes <= 0) { MaxInboundBytes = 50 * 1024 * 1024; }
                // The null check must come before Api.Normalize, or a null Api section would throw
                // there.
                Api ??= new ApiConstants();
                Api.Normalize();
            }

            public sealed class ApiConstants
            {
                public string BasePath { get; set; } = "/api";
                public ApiRoutes Routes { get; set; } = new ApiRoutes();
                public ApiDefaults Defaults { get; set; } = new ApiDefaults();

                /// <summary>
                /// BasePath is only checked for being blank: unlike the route paths it is not
                /// trimmed or given a leading slash, so "v2" stays "v2". The route values below are
                /// full paths, and nothing in this class joins them to BasePath.
                /// </summary>
                internal void Normalize()
                {
                    if (string.IsNullOrWhiteSpace(BasePath)) { BasePath = "/api"; }
                    Routes ??= new ApiRoutes();
                    Defaults ??= new ApiDefaults();
                    Routes.Normalize();
                    Defaults.Normalize();
                }
            }

            public sealed class ApiRoutes
            {
                /// <summary>
                /// Trims the value, returns the fallback for null or blank input, and otherwise
                /// only adds a missing leading slash. For example "  views " becomes "/views" and "
                /// " becomes the fallback. "/x/" keeps its trailing slash, and "views" does not get
                /// "/api" added in front.
                /// </summary>
                private static string NormalizePath(string value, string fallback)
                {
                    string path = (value ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(path)) return fallback;
                    if (!path.StartsWith("/")) path = "/" + path;
                    return path;
                }

                /// <summary>
                /// Each default already includes the "/api" prefix and must match the fallback
                /// passed for the same property in Normalize below.
                /// </summary>
                public string Views { get; set; } = "/api/views";
                public string Layers { get; set; } = "/api/layers";
                public string ViewRenderPreview { get; set; } = "/api/view/render-preview";
                public string ViewShadedPreview { get; set; } = "/api/view/shaded-preview";
                public string ViewLayoutPreview { get; set; } = "/api/view/layout-preview";
                public string ViewDepthPreview { get; set; } = "/api/view/depth-preview";
                public string ViewCameraInfo { get; set; } = "/api/view/camera-info";
                public string ViewScreenshot { get; set; } = "/api/view/screenshot";
                public string ViewThumb { get; set; } = "/api/view/thumb";
                public string DocOutputDir { get; set; } = "/api/doc/output-dir";
                public string DocBrowseOutputDir { get; set; } = "/api/doc/browse-output-dir";
                public string DocOutputImages { get; set; } = "/api/doc/output-images";
                public string DocOutputImageMeta { get; set; } = "/api/doc/output-image-meta";
                public string DocLayerOverrides { get; set; } = "/api/doc/layer-overrides";
                public string DocPrompts { get; set; } = "/api/doc/prompts";
                public string PluginPrompts { get; set; } = "/api/plugin/prompts";
                public string SaveFiles { get; set; } = "/api/save-files";
                public string File { get; set; } = "/api/file";
                public string OpenFile { get; set; } = "/api/open-file";
                public string RevealFile { get; set; } = "/api/reveal-file";
                public string PromptImage { get; set; } = "/api/prompt-image";
                public string PromptImageBrowse { get; set; } = "/api/prompt-image/browse";
                public string PromptImageCache { get; set; } = "/api/prompt-image/cache";
                public string MaterialLibrary { get; set; } = "/api/material-library";
                public string MaterialLibraryFile { get; set; } = "/api/material-library/file";
                public string ModelLibrary { get; set; } = "/api/model-library";
                public string ModelLibraryFile { get; set; } = "/api/model-library/file";
                public string SystemInfo { get; set; } = "/api/system-info";
                public string NetworkConnectivity { get; set; } = "/api/network-connectivity";
                public string UpdatePlugin { get; set; } = "/api/plugin/update";
                public string UpdatePluginResult { get; set; } = "/api/plugin/update-result";
                public string DebugLogging { get; set; } = "/api/debug/logging";
                public string DebugLog { get; set; } = "/api/debug/log";

                /// <summary>
                /// Each route is repaired on its own. Two routes set to the same path are not
                /// detected or changed.
                /// </summary>
                internal void Normalize()
                {
                    Views = NormalizePath(Views, "/api/views");
                    Layers = NormalizePath(Layers, "/api/layers");
                    ViewRenderPreview = NormalizePath(ViewRenderPreview, "/api/view/render-preview");
                    ViewShadedPreview = NormalizePath(ViewShadedPreview, "/api/view/shaded-preview");
                    ViewLayoutPreview = NormalizePath(ViewLayoutPreview, "/api/view/layout-preview");
                    ViewDepthPreview = NormalizePath(ViewDepthPreview, "/api/view/depth-preview");
                    ViewCameraInfo = NormalizePath(ViewCameraInfo, "/api/view/camera-info");
                    ViewScreenshot = NormalizePath(ViewScreenshot, "/api/view/screenshot");
                    ViewThumb = NormalizePath(ViewThumb, "/api/view/thumb");
                    DocOutputDir = NormalizePath(DocOutputDir, "/api/doc/output-dir");
                    DocBrowseOutputDir = NormalizePath(DocBrowseOutputDir, "/api/doc/browse-output-dir");
                    DocOutputImages = NormalizePath(DocOutputImages, "/api/doc/output-images");
                    DocOutputImageMeta = NormalizePath(DocOutputImageMeta, "/api/doc/output-image-meta");
                    DocLayerOverrides = NormalizePath(DocLayerOverrides, "/api/doc/layer-overrides");
                    DocPrompts = NormalizePath(DocPrompts, "/api/doc/prompts");
                    PluginPrompts = NormalizePath(PluginPrompts, "/api/plugin/prompts");
                    SaveFiles = NormalizePath(SaveFiles, "/api/save-files");
                    File = NormalizePath(File, "/api/file");
                    OpenFile = NormalizePath(OpenFile, "/api/open-file");
                    RevealFile = NormalizePath(RevealFile, "/api/reveal-file");
                    PromptImage = NormalizePath(PromptImage, "/api/prompt-image");
                    PromptImageBrowse = NormalizePath(PromptImageBrowse, "/api/prompt-image/browse");
                    PromptImageCache = NormalizePath(PromptImageCache, "/api/prompt-image/cache");
                    MaterialLibrary = NormalizePath(MaterialLibrary, "/api/material-library");
                    MaterialLibraryFile = NormalizePath(MaterialLibraryFile, "/api/material-library/file");
                    ModelLibrary = NormalizePath(ModelLibrary, "/api/model-library");
                    ModelLibraryFile = NormalizePath(ModelLibraryFile, "/api/model-library/file");
                    SystemInfo = NormalizePath(SystemInfo, "/api/system-info");
                    NetworkConnectivity = NormalizePath(NetworkConnectivity, "/api/network-connectivity");
                    UpdatePlugin = NormalizePath(UpdatePlugin, "/api/plugin/update");
                    UpdatePluginResult = NormalizePath(UpdatePluginResult, "/api/plugin/update-result");
                    DebugLogging = NormalizePath(DebugLogging, "/api/debug/logging");
                    DebugLog = NormalizePath(DebugLog, "/api/debug/log");
                }
            }

            public sealed class ApiDefaults
            {
                public int ScreenshotMaxEdge { get; set; } = 256;

                internal void Normalize()
                {
                    // Zero or negative edge sizes go back to 256; positive values are kept with no
                    // upper bound.
                    if (ScreenshotMaxEdge <= 0) { ScreenshotMaxEdge = 256; }
                }
            }
        }

        public sealed class RenderConstants
        {
            public int PreviewMaxEdgePx { get; set; } = 1024;
            public string DefaultModel { get; set; } = "nano-banana";
            public int DefaultResolution { get; set; } = 1024;

            /// <summary>
            /// Each of the three values is checked on its own. A non-blank DefaultModel is kept
            /// exactly as given, including any surrounding whitespace.
            /// </summary>
            internal void Normalize()
            {
                if (PreviewMaxEdgePx <= 0) { PreviewMaxEdgePx = 1024; }
                if (string.IsNullOrWhiteSpace(DefaultModel)) { DefaultModel = "nano-banana"; }
                if (DefaultResolution <= 0) { DefaultResolution = 1024; }
            }
        }

        public sealed class UiConstants
        {
            public NotificationsConstants Notifications { get; set; } = new NotificationsConstants();

            internal void Normalize()
            {
                Notifications ??= new NotificationsConstants();
                Notifications.Normalize();
            }

            public sealed class NotificationsConstants
            {
                /// <summary>
                /// 5200 ms is 5.2 seconds; a duration of zero or below is reset to it.
                /// </summary>
                public int DefaultDurationMs { get; set; } = 5200;

                internal void Normalize()
                {
                    if (DefaultDurationMs <= 0) { DefaultDurationMs = 5200; }
                }
            }
        }

        public sealed class PricingConstants
        {
            internal void Normalize()
            {
            }
        }

        public sealed class StorageConstants
        {
            public IndexedDbConstants IndexedDb { get; set; } = new IndexedDbConstants();
            public SettingsKeysConstants SettingsKeys { get; set; } = new SettingsKeysConstants();

            internal void Normalize()
            {
                // Both subsections are replaced if null before either Normalize call, so neither
                // call can meet a null section.
                IndexedDb ??= new IndexedDbConstants();
                SettingsKeys ??= new SettingsKeysConstants();
                IndexedDb.Normalize();
                SettingsKeys.Normalize();
            }

            public sealed class IndexedDbConstants
            {
                public string Name { get; set; } = "rhinobanana";
                public int Version { get; set; } = 1;
                public IndexedDbStores Stores { get; set; } = new IndexedDbStores();

                /// <summary>
                /// Version goes back to 1 when it is zero or negative, so it always ends at 1 or
                /// more. Name falls back to "rhinobanana" only when it is blank.
                /// </summary>
                internal void Normalize()
                {
                    if (string.IsNullOrWhiteSpace(Name)) { Name = "rhinobanana"; }
                    if (Version <= 0) { Version = 1; }
                    Stores ??= new IndexedDbStores();
                    Stores.Normalize();
                }
            }

            public sealed class IndexedDbStores
            {
                public string Settings { get; set; } = "settings";
                public string Prompts { get; set; } = "prompts";

                internal void Normalize()
                {
                    // The two store names are checked independently, so clearing one store name
                    // does not affect the other.
                    if (string.IsNullOrWhiteSpace(Settings)) { Settings = "settings"; }
                    if (string.IsNullOrWhiteSpace(Prompts)) { Prompts = "prompts"; }
                }
            }

            public sealed class SettingsKeysConstants
            {
                public string OutputDir { get; set; } = "outputDir";

                internal void Normalize()
                {
                    // Only a blank key is replaced; any other string is used as the settings key
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(OutputDir)) { OutputDir = "outputDir"; }
                }
            }
        }

        /// <summary>
        /// All nulls are replaced before any section is normalized. No section's Normalize reads
        /// another section, so the order of the calls below does not change the result.
        /// </summary>
        internal void Normalize()
        {
            WebUi ??= new WebUiConstants();
            WebServer ??= new WebServerConstants();
            Render ??= new RenderConstants();
            Ui ??= new UiConstants();
            Pricing ??= new PricingConstants();
            Storage ??= new StorageConstants();
            Internal ??= new InternalConstants();

            WebUi.Normalize();
            WebServer.Normalize();
            Render.Normalize();
            Ui.Normalize();
            Pricing.Normalize();
            Storage.Normalize();
            Internal.Normalize();
        }

        public sealed class InternalConstants
        {
            public ViewsEndpointConstants ViewsEndpoint { get; set; } = new ViewsEndpointConstants();

            internal void Normalize()
            {
                ViewsEndpoint ??= new ViewsEndpointConstants();
                ViewsEndpoint.Normalize();
            }

            public sealed class ViewsEndpointConstants
            {
                public ThumbTextImageConstants ThumbTextImage { get; set; } = new ThumbTextImageConstants();
                public int BitmapBytesPerPixel { get; set; } = 4;

                internal void Normalize()
                {
                    ThumbTextImage ??= new ThumbTextImageConstants();
                    ThumbTextImage.Normalize();
                    // Unlike the other numeric settings, this one is pinned: any value other than
                    // 4, higher or lower, is overwritten with 4. Setting it therefore has no
                    // lasting effect once Normalize runs.
                    if (BitmapBytesPerPixel != 4) { BitmapBytesPerPixel = 4; }
                }

                public sealed class ThumbTextImageConstants
                {
                    public int Width { get; set; } = 320;
                    public int Height { get; set; } = 180;

                    /// <summary>
                    /// Width and Height are repaired separately: Width -1 with Height 200 becomes
                    /// 320 by 200.
                    /// </summary>
                    internal void Normalize()
                    {
                        if (Width <= 0) { Width = 320; }
                        if (Height <= 0) { Height = 180; }
                    }
                }
            }
        }
    }
}
