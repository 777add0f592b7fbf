/*
 * Holds the app constants for the whole process. Until InitializeFromWebRoots runs, these are the
 * defaults; after its first call, they are the first constants file that loads from the given web
 * roots, or the defaults if none does. A loaded file goes through the contract loader, has its API
 * routes overwritten with fixed paths, and is normalized; Current then returns that cached object.
 * First initialization is double-checked under a lock, so callers that race each other load only
 * once, and ResetForTests puts back the uninitialized defaults.
 */
using System;
using System.IO;
using RhinoBanana.Domain.Contracts;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Domain.Models;

namespace RhinoBanana.Services
{
    internal static class AppConstantsProvider
    {
        internal const string FileName = "rhinobanana.constants.json";
        /// <summary>
        /// Serializes the first initialization and any resets.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Starts as the defaults, so Current is usable before InitializeFromWebRoots has run.
        /// </summary>
        private static Domain.Models.AppConstants _current = AppContracts.CreateDefaultAppConstants();
        private static bool _initialized;

        internal static Domain.Models.AppConstants Current => _current;

        /// <summary>
        /// The roots only matter on the first call. Later calls return the cached constants and
        /// ignore their arguments.
        /// </summary>
        internal static Domain.Models.AppConstants InitializeFromWebRoots(params string[] roots)
        {
            // Fast path without taking the lock. The second check inside the lock stops two racing
            // first callers from both loading.
            if (_initialized)
            {
                return _current;
            }

            lock (Gate)
            {
                if (_initialized)
                {
                    return _current;
                }

                var loaded = TryLoadFromWebRoots(roots);
                // Normalize runs here so the default fallback gets normalized as well; a loaded
                // object was already normalized in TryLoadFromFile.
                _current = loaded ?? AppContracts.CreateDefaultAppConstants();
                _current.Normalize();
                _initialized = true;
                return _current;
            }
        }

        /// <summary>
        /// Roots are tried in the order given, and within each root the file at the top beats the
        /// one under public. For example, with roots (dist, WebUI), a valid dist file wins over
        /// WebUI/public. Blank or missing roots are skipped, and null means nothing loaded.
        /// </summary>
        private static Domain.Models.AppConstants? TryLoadFromWebRoots(string[] roots)
        {
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                var normalizedRoot = root.Trim();
                if (!Directory.Exists(normalizedRoot))
                {
                    continue;
                }

                var generatedPath = Path.Combine(normalizedRoot, FileName);
                var generated = TryLoadFromFile(generatedPath);
                if (generated != null)
                {
                    return generated;
                }

                var publicPath = Path.Combine(normalizedRoot, "public", FileName);
                var fromPublic = TryLoadFromFile(publicPath);
                if (fromPublic != null)
                {
                    return fromPublic;
                }
            }

            return null;
        }

        /// <summary>
        /// A missing file, a read error, a rejection by the contract loader or any exception all
        /// yield null, so the caller moves on to the next candidate path.
        /// </summary>
        private static Domain.Models.AppConstants? TryLoadFromFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var json = File.ReadAllText(path);
                // The loader's error output is discarded, so a rejected file is treated the same
                // as a missing one.
                if (!AppConstantsContractLoader.TryLoadMerged(json, out var constants, out _))
                {
                    return null;
                }

                ApplyCanonicalApiRoutes(constants);
                constants.Normalize();
                return constants;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces every route listed below whatever the file says, so these paths come from code
        /// rather than from the file. If Routes or any object above it is null, nothing is changed.
        /// </summary>
        private static void ApplyCanonicalApiRoutes(Domain.Models.AppConstants constants)
        {
            if (constants.WebServer?.Api?.Routes == null)
            {
                return;
            }

            var routes = constants.WebServer.Api.Routes;
            routes.Views = "/api/views";
            routes.Layers = "/api/layers";
            routes.ViewRenderPreview = "/api/view/render-preview";
            routes.ViewShadedPreview = "/api/view/shaded-preview";
            routes.ViewLayoutPreview = "/api/view/layout-preview";
            routes.ViewDepthPreview = "/api/view/depth-preview";
            routes.ViewCameraInfo = "/api/view/camera-info";
            routes.ViewScreenshot = "/api/view/screenshot";
            routes.ViewThumb = "/api/view/thumb";
            routes.DocOutputDir = "/api/doc/output-dir";
            routes.DocBrowseOutputDir = "/api/doc/browse-output-dir";
            routes.DocOutputImages = "/api/doc/output-images";
            routes.DocOutputImageMeta = "/api/doc/output-image-meta";
            routes.DocLayerOverrides = "/api/doc/layer-overrides";
            routes.DocPrompts = "/api/doc/prompts";
            routes.PluginPrompts = "/api/plugin/prompts";
            routes.SaveFiles = "/api/save-files";
            routes.File = "/api/file";
            routes.OpenFile = "/api/open-file";
            routes.RevealFile = "/api/reveal-file";
            routes.PromptImage = "/api/prompt-image";
            routes.PromptImageBrowse = "/api/prompt-image/browse";
            routes.PromptImageCache = "/api/prompt-image/cache";
            routes.MaterialLibrary = "/api/material-library";
            routes.MaterialLibraryFile = "/api/material-library/file";
            routes.ModelLibrary = "/api/model-library";
            routes.ModelLibraryFile = "/api/model-library/file";
            routes.SystemInfo = "/api/system-info";
            routes.NetworkConnectivity = "/api/network-connectivity";
            routes.UpdatePlugin = "/api/plugin/update";
            routes.UpdatePluginResult = "/api/plugin/update-result";
            routes.DebugLogging = "/api/debug/logging";
            routes.DebugLog = "/api/debug/log";
        }

        /// <summary>
        /// Puts back the defaults and clears the flag, so the next InitializeFromWebRoots call
        /// loads files again.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate)
            {
                _current = AppContracts.CreateDefaultAppConstants();
                _initialized = false;
            }
        }
    }
}
