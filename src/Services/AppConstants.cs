/*
 * Holds the plugin's tunable settings as a tree of nested sections, with each property starting at
 * a built-in default. One Normalize call on the root walks the whole tree. Each section first
 * replaces any null child with a fresh default instance, then normalizes that child. Afterwards no
 * section reference is null, and blank strings and out-of-range numbers are back at the same
 * defaults the initializers use. Readers such as the web server's path routing can then use the
 * values without null or range checks, provided Normalize ran after the values were last set.
 */
using System;
using System.IO;
using System.Text.Json;
using RhinoBanana.Utils;

namespace RhinoBanana.Services;

/// <summary>
/// Single source of truth for user-facing/configurable values.
/// </summary>
public sealed class AppConstants
{
    // Bump if you ever need migrations
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Every section setter accepts null, and a null section stays null until Normalize recreates
    /// it with its defaults.
    /// </summary>
    public WebUiConstants WebUi { get; set; } = new();
    public WebServerConstants WebServer { get; set; } = new();
    public RhinoConstants Rhino { get; set; } = new();
    public RenderConstants Render { get; set; } = new();
    public UiConstants Ui { get; set; } = new();
    public PricingConstants Pricing { get; set; } = new();
    public StorageConstants Storage { get; set; } = new();
    public InternalConstants Internal { get; set; } = new();

    /// <summary>
    /// Call this after the tree is populated and before anything reads it. It only fills gaps and
    /// resets invalid values, so a second call changes nothing.
    /// </summary>
    internal void Normalize()
    {
        // These null repairs must come before the Normalize calls below, because calling Normalize
        // on a null section would throw a NullReferenceException.
        WebUi ??= new WebUiConstants();
        WebServer ??= new WebServerConstants();
        Rhino ??= new RhinoConstants();
        Render ??= new RenderConstants();
        Ui ??= new UiConstants();
        Pricing ??= new PricingConstants();
        Storage ??= new StorageConstants();
        Internal ??= new InternalConstants();

        // Each section then repairs its own values and recurses into its own child sections in the
        // same way.
        WebUi.Normalize();
        WebServer.Normalize();
        Rhino.Normalize();
        Render.Normalize();
        Ui.Normalize();
        Pricing.Normalize();
        Storage.Normalize();
        Internal.Normalize();
    }

    // ---------------------------------------------------------------------
    // WEB UI / SERVER
    // ---------------------------------------------------------------------

    public sealed class WebUiConstants
    {
        /// <summary>
        /// Preferred localhost port for the plugin-owned embedded Web UI.
        /// If 0 → OS chooses an ephemeral port.
        /// </summary>
        public int PreferredPort { get; set; } = 17171;

        /// <summary>
        /// If PreferredPort is set but occupied, scan this many ports upward.
        /// </summary>
        public int ListenerPortProbeAttempts { get; set; } = 20;

        /// <summary>
        /// A negative port becomes 0, the value the summary above reserves for an OS-chosen port. A
        /// zero or positive port is kept as given.
        /// </summary>
        internal void Normalize()
        {
            if (PreferredPort < 0) PreferredPort = 0;
            // Zero or negative probe counts fall back to 20, so the count is always positive after
            // normalization.
            if (ListenerPortProbeAttempts <= 0) ListenerPortProbeAttempts = 20;
        }
    }

    /// <summary>
    /// Request limits and API routing for the embedded HTTP server.
    /// </summary>
    public sealed class WebServerConstants
    {
        /// <summary>Safety cap for POST bodies.</summary>
        public int MaxInboundBytes { get; set; } = 50 * 1024 * 1024; // 50MB

        public ApiConstants Api { get; set; } = new();

        internal void Normalize()
        {
            // A zero or negative cap falls back to 50 × 1024 × 1024 = 52,428,800 bytes.
            if (MaxInboundBytes <= 0) MaxInboundBytes = 50 * 1024 * 1024;
            // The API section is recreated if null before it is normalized, so its own null checks
            // can run.
            Api ??= new ApiConstants();
            Api.Normalize();
        }

        /// <summary>
        /// Groups the API prefix, the route table and the per-endpoint defaults.
        /// </summary>
        public sealed class ApiConstants
        {
            /// <summary>
            /// Base *prefix* for request matching. Must start with '/'.
            /// Examples:
            /// - "/api"
            /// - "/apiV1"
            /// Matching rules:
            /// - rawPath == BasePath
            /// - rawPath startsWith BasePath + '/'
            /// 
            /// WebUI assets always stay at root paths (e.g. "/", "/app.js") and are never matched by this base path.
            /// </summary>
            public string BasePath { get; set; } = "/api";

            public ApiRoutes Routes { get; set; } = new();
            public ApiDefaults Defaults { get; set; } = new();

            /// <summary>
            /// Only an empty or whitespace base path is replaced. Any other value is kept exactly
            /// as given, with no slash added or removed. SimpleWebServer trims trailing slashes and
            /// appends one, so '/api' and '/api/' route the same way.
            /// </summary>
            internal void Normalize()
            {
                if (string.IsNullOrWhiteSpace(BasePath))
                {
                    BasePath = "/api";
                }

                // Both child sections are recreated if null, then normalized.
                Routes ??= new ApiRoutes();
                Defaults ??= new ApiDefaults();
                Routes.Normalize();
                Defaults.Normalize();
            }
        }

        /// <summary>
        /// API route paths.
        /// Rule: API routes MUST start with ApiConstants.BasePath.
        /// </summary>
        public sealed class ApiRoutes
        {
            // IMPORTANT:
            // This plugin serves WebUI assets (e.g. "/", "/app.js") AND a small API surface under ApiConstants.BasePath (default "/api").
            // API routes MUST begin with ApiConstants.BasePath to stay consistent and avoid authentication/path mapping bugs.
            // These defaults assume ApiConstants.BasePath = "/api".

            public string Views { get; set; } = "/api/views";
            public string Layers { get; set; } = "/api/layers"; // plugin-only
            public string ViewRenderPreview { get; set; } = "/api/view/render-preview";   // plugin-only
            public string ViewShadedPreview { get; set; } = "/api/view/shaded-preview";   // plugin-only
            public string ViewDepthPreview { get; set; } = "/api/view/depth-preview";     // plugin-only
            public string ViewScreenshot { get; set; } = "/api/view/screenshot";           // plugin-only
            public string ViewThumb { get; set; } = "/api/view/thumb";                     // plugin-only
            public string DocOutputDir { get; set; } = "/api/doc/output-dir";
            public string DocBrowseOutputDir { get; set; } = "/api/doc/browse-output-dir";
            public string DocOutputImages { get; set; } = "/api/doc/output-images";
            public string DocOutputImageMeta { get; set; } = "/api/doc/output-image-meta";
            public string DocLayerOverrides { get; set; } = "/api/doc/layer-overrides";    // plugin-only
            public string SaveFiles { get; set; } = "/api/save-files";
            public string File { get; set; } = "/api/file";
            public string OpenFile { get; set; } = "/api/open-file";
            public string SystemInfo { get; set; } = "/api/system-info";
            public string UpdatePlugin { get; set; } = "/api/plugin/update";

            /// <summary>
            /// Each route is repaired on its own against its own default, so one blank entry
            /// restores only that route and leaves the others as configured.
            /// </summary>
            internal void Normalize()
            {
                Views = NormalizePath(Views, "/api/views");
                Layers = NormalizePath(Layers, "/api/layers");
                ViewRenderPreview = NormalizePath(ViewRenderPreview, "/api/view/render-preview");
                ViewShadedPreview = NormalizePath(ViewShadedPreview, "/api/view/shaded-preview");
                ViewDepthPreview = NormalizePath(ViewDepthPreview, "/api/view/depth-preview");
                ViewScreenshot = NormalizePath(ViewScreenshot, "/api/view/screenshot");
                ViewThumb = NormalizePath(ViewThumb, "/api/view/thumb");
                DocOutputDir = NormalizePath(DocOutputDir, "/api/doc/output-dir");
                DocBrowseOutputDir = NormalizePath(DocBrowseOutputDir, "/api/doc/browse-output-dir");
                DocOutputImages = NormalizePath(DocOutputImages, "/api/doc/output-images");
                DocOutputImageMeta = NormalizePath(DocOutputImageMeta, "/api/doc/output-image-meta");
                DocLayerOverrides = NormalizePath(DocLayerOverrides, "/api/doc/layer-overrides");
                SaveFiles = NormalizePath(SaveFiles, "/api/save-files");
                File = NormalizePath(File, "/api/file");
                OpenFile = NormalizePath(OpenFile, "/api/open-file");
                SystemInfo = NormalizePath(SystemInfo, "/api/system-info");
                UpdatePlugin = NormalizePath(UpdatePlugin, "/api/plugin/update");
            }

            /// <summary>
            /// Trims the value, returns the fallback when nothing is left, and otherwise makes sure
            /// it starts with '/'. Examples: ' api/views ' becomes '/api/views', '   ' or null
            /// becomes the fallback, and '/api/x' is returned unchanged. Only the leading slash is
            /// added, so 'views' becomes '/views', not '/api/views'.
            /// </summary>
            private static string NormalizePath(string value, string fallback)
            {
                // Null is treated as empty so that Trim cannot throw.
                var trimmed = (value ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    return fallback;
                }

                if (!trimmed.StartsWith("/"))
                {
                    return "/" + trimmed;
                }

                return trimmed;
            }
        }

        /// <summary>
        /// Default query parameters for plugin endpoints that use a "maxEdge" hint.
        /// Keeping these centralized in JSON makes tuning performance without recompiling easy.
        /// </summary>
        public sealed class ApiDefaults
        {
            /// <summary>
            /// Fallback maxEdge (in px) for endpoints like /api/view/screenshot when the request
            /// does not specify one. Values <= 0 are treated as "use existing default".
            /// </summary>
            public int ScreenshotMaxEdge { get; set; } = 256;

            internal void Normalize()
            {
                // A zero or negative screenshot edge falls back to 256 px.
                if (ScreenshotMaxEdge <= 0) ScreenshotMaxEdge = 256;
            }
        }
    }

    // ---------------------------------------------------------------------
    // RHINO
    // ---------------------------------------------------------------------

    public sealed class RhinoConstants
    {
        /// <summary>
        /// Names of the keys under which plugin values are stored on a Rhino document.
        /// </summary>
        public RhinoDocKeys DocKeys { get; set; } = new();

        internal void Normalize()
        {
            DocKeys ??= new RhinoDocKeys();
            DocKeys.Normalize();
        }

        public sealed class RhinoDocKeys
        {
            /// <summary>RhinoDoc string key for current output folder override.</summary>
            public string OutputDir { get; set; } = "RhinoBanana.OutputDir";

            /// <summary>RhinoDoc JSON key for per-layer overrides.</summary>
            public string LayerOverrides { get; set; } = "RhinoBanana.LayerOverrides";

            /// <summary>
            /// Blank key names are reset, so document reads and writes always use a non-empty key.
            /// </summary>
            internal void Normalize()
            {
                if (string.IsNullOrWhiteSpace(OutputDir)) OutputDir = "RhinoBanana.OutputDir";
                if (string.IsNullOrWhiteSpace(LayerOverrides)) LayerOverrides = "RhinoBanana.LayerOverrides";
            }
        }
    }

    // ---------------------------------------------------------------------
    // RENDER
    // ---------------------------------------------------------------------

    public sealed class RenderConstants
    {
        /// <summary>Max preview edge passed into plugin screenshot generation.</summary>
        public int PreviewMaxEdgePx { get; set; } = 1024;

        /// <summary>Default model id for WebUI render provider selects.</summary>
        public string DefaultModel { get; set; } = "nano-banana";

        /// <summary>Default resolution edge for WebUI render provider selects.</summary>
        public int DefaultResolution { get; set; } = 1024;

        /// <summary>
        /// Zero or negative sizes fall back to 1024 px, and a blank model id falls back to
        /// 'nano-banana'. Any non-blank model id is kept without being checked against a list.
        /// </summary>
        internal void Normalize()
        {
            if (PreviewMaxEdgePx <= 0) PreviewMaxEdgePx = 1024;
            if (string.IsNullOrWhiteSpace(DefaultModel)) DefaultModel = "nano-banana";
            if (DefaultResolution <= 0) DefaultResolution = 1024;
        }
    }

    // ---------------------------------------------------------------------
    // UI / NOTIFICATIONS
    // ---------------------------------------------------------------------

    public sealed class UiConstants
    {
        public NotificationsConstants Notifications { get; set; } = new();

        internal void Normalize()
        {
            Notifications ??= new NotificationsConstants();
            Notifications.Normalize();
        }

        public sealed class NotificationsConstants
        {
            /// <summary>
            /// Notification display time in milliseconds: 5200 ms is 5.2 seconds.
            /// </summary>
            public int DefaultDurationMs { get; set; } = 5200;

            internal void Normalize()
            {
                // A zero or negative duration falls back to 5200 ms.
                if (DefaultDurationMs <= 0) DefaultDurationMs = 5200;
            }
        }
    }

    // ---------------------------------------------------------------------
    // PRICING
    // ---------------------------------------------------------------------

    public sealed class PricingConstants
    {
        /// <summary>
        /// This section holds no values, so normalization has nothing to change here.
        /// </summary>
        internal void Normalize() { }
    }

    // ---------------------------------------------------------------------
    // STORAGE
    // ---------------------------------------------------------------------

    public sealed class StorageConstants
    {
        /// <summary>
        /// Names for browser-side IndexedDB storage: the database name, its version, its store
        /// names, and a settings key.
        /// </summary>
        public IndexedDbConstants IndexedDb { get; set; } = new();
        public SettingsKeysConstants SettingsKeys { get; set; } = new();

        internal void Normalize()
        {
            // Both child sections are recreated if null before either is normalized.
            IndexedDb ??= new IndexedDbConstants();
            SettingsKeys ??= new SettingsKeysConstants();
            IndexedDb.Normalize();
            SettingsKeys.Normalize();
        }

        public sealed class IndexedDbConstants
        {
            public string Name { get; set; } = "rhinobanana";
            /// <summary>
            /// IndexedDB versions must be positive integers, so any value below 1 is reset to 1.
            /// </summary>
            public int Version { get; set; } = 1;
            public IndexedDbStores Stores { get; set; } = new();

            /// <summary>
            /// A blank name is reset and a non-positive version becomes 1. The store list is
            /// recreated if null, then normalized.
            /// </summary>
            internal void Normalize()
            {
                if (string.IsNullOrWhiteSpace(Name)) Name = "rhinobanana";
                if (Version <= 0) Version = 1;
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
                // Blank store names fall back to 'settings' and 'prompts'.
                if (string.IsNullOrWhiteSpace(Settings)) Settings = "settings";
                if (string.IsNullOrWhiteSpace(Prompts)) Prompts = "prompts";
            }
        }

        public sealed class SettingsKeysConstants
        {
            public string OutputDir { get; set; } = "outputDir";

            internal void Normalize()
            {
                // A blank key falls back to 'outputDir'.
                if (string.IsNullOrWhiteSpace(OutputDir)) OutputDir = "outputDir";
            }
        }
    }

    // ---------------------------------------------------------------------
    // INTERNAL
    // ---------------------------------------------------------------------

    public sealed class InternalConstants
    {
        public ViewsEndpointConstants ViewsEndpoint { get; set; } = new();

        internal void Normalize()
        {
            ViewsEndpoint ??= new ViewsEndpointConstants();
            ViewsEndpoint.Normalize();
        }

        public sealed class ViewsEndpointConstants
        {
            /// <summary>
            /// Fixed size of the text thumbnail image; 320 × 180 is a 16:9 frame.
            /// </summary>
            public ThumbTextImageConstants ThumbTextImage { get; set; } = new();

            /// <summary>
            /// Bytes-per-pixel assumption (we use 32bpp ARGB in places).
            /// </summary>
            public int BitmapBytesPerPixel { get; set; } = 4;

            internal void Normalize()
            {
                ThumbTextImage ??= new ThumbTextImageConstants();
                ThumbTextImage.Normalize();
                // Any configured value other than 4 is replaced by 4, so this setting cannot
                // really be changed. For example, a 320 × 180 thumbnail then takes 320 × 180 × 4 =
                // 230,400 bytes.
                if (BitmapBytesPerPixel != 4) BitmapBytesPerPixel = 4;
            }

            public sealed class ThumbTextImageConstants
            {
                public int Width { get; set; } = 320;
                public int Height { get; set; } = 180;

                internal void Normalize()
                {
                    // Zero or negative dimensions fall back to 320 × 180, one axis at a time.
                    if (Width <= 0) Width = 320;
                    if (Height <= 0) Height = 180;
                }
            }
        }
    }
}
