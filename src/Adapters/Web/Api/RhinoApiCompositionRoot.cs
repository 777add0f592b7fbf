/*
 * Builds one case-insensitive table that maps URL paths to endpoint objects, constructing every
 * service and endpoint it needs on the way. Services are created first so that endpoints needing
 * one get it through their constructor, and some services or endpoints are shared by several
 * routes. Several paths point at the same endpoint instance, so that endpoint must tell the paths
 * apart from the request. Each call creates new service and endpoint objects, although both
 * incident endpoints use the shared IncidentSpool.Production value. Paths are registered through
 * AddRoute, which skips blank paths and keeps the first registration for any path.
 */
using System;
using System.Collections.Generic;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.RhinoHost.PromptStorage;
using RhinoBanana.Adapters.Web.Api.MaterialLibrary;
using RhinoBanana.Adapters.Web.Api.ModelLibrary;
using RhinoBanana.Adapters.Web.Api.SaveFiles;
using RhinoBanana.Adapters.Web.Views;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    /// <summary>
    /// Composes concrete API services and endpoint implementations, then assembles them into
    /// a route table ready to hand to <see cref="RhinoBanana.Adapters.Web.WebServer"/>.
    /// Routes live here (not inside WebServer) to keep the server lifecycle concern-free.
    /// </summary>
    internal sealed class RhinoApiCompositionRoot
    {
        /// <summary>
        /// Returns a new dictionary on each call. Lookups ignore insertion order, but registration
        /// order still matters because a repeated path keeps whichever endpoint was added first.
        /// </summary>
        internal Dictionary<string, IApiEndpoint> BuildRoutes()
        {
            var hostRuntimeInfoService = new RhinoHostRuntimeInfoService();
            var outputDirectoryService = new RhinoDocumentOutputDirectoryService();
            var layerOverridesService = new RhinoLayerOverridesService();
            var fileCommandService = new RhinoHostFileCommandService();
            var documentPromptStorageBackend = new DocumentPromptStorageBackend();
            var pluginPromptStorageBackend = new PluginPromptStorageBackend();
            // The document and plugin prompt services are built by the same helper and differ only
            // in the storage backend they wrap.
            var documentPromptService = CreatePromptMutationService(documentPromptStorageBackend);
            var pluginPromptService = CreatePromptMutationService(pluginPromptStorageBackend);
            var saveFilesService = new SaveFilesService();
            var viewsRequestRouter = new ViewsRequestRouter();
            var materialLibraryActionService = new MaterialLibraryActionService();
            var modelLibraryActionService = new ModelLibraryActionService();

            var systemInfoEndpoint = new SystemInfoEndpoint(hostRuntimeInfoService);
            var networkConnectivityEndpoint = new NetworkConnectivityEndpoint();
            var updatePluginEndpoint = new UpdatePluginEndpoint();
            var updatePluginResultEndpoint = new UpdatePluginResultEndpoint();
            var pluginUpdateSettingsEndpoint = new PluginUpdateSettingsEndpoint();
            var pluginStorageUsageEndpoint = new PluginStorageUsageEndpoint();
            var pluginUninstallEndpoint = new PluginUninstallEndpoint();
            // This one instance serves both /api/doc/output-dir and /api/doc/browse-output-dir
            // below.
            var outputDirEndpoint = new DocOutputDirEndpoint(outputDirectoryService);
            var outputImagesEndpoint = new DocOutputImagesEndpoint();
            var outputImageMetaEndpoint = new DocOutputImageMetaEndpoint();
            var layerOverridesEndpoint = new LayerOverridesEndpoint(layerOverridesService);
            var docPromptsEndpoint = new DocPromptsEndpoint(documentPromptService);
            var pluginPromptsEndpoint = new PluginPromptsEndpoint(pluginPromptService);
            var saveFilesEndpoint = new SaveFilesEndpoint(saveFilesService);
            // One file command service backs two endpoint instances, and the FileCommandKind
            // argument is the only thing that separates the open route from the reveal route.
            var openFileEndpoint = new FileCommandEndpoint(fileCommandService, FileCommandKind.Open);
            var revealFileEndpoint = new FileCommandEndpoint(fileCommandService, FileCommandKind.Reveal);
            var layersEndpoint = new LayersEndpoint();
            var viewsEndpoint = new ViewsEndpoint(viewsRequestRouter);
            var fileStreamEndpoint = new FileStreamEndpoint();
            var promptImageEndpoint = new PromptImageEndpoint();
            var promptImageCacheEndpoint = new PromptImageCacheEndpoint();
            var materialLibraryEndpoint = new MaterialLibraryEndpoint(materialLibraryActionService);
            var modelLibraryEndpoint = new ModelLibraryEndpoint(modelLibraryActionService);
            var debugLoggingEndpoint = new DebugLoggingEndpoint();
            var debugLogEndpoint = new DebugLogEndpoint();
            // The pending and acknowledge endpoints receive the same IncidentSpool.Production
            // value, so both work against the same spool.
            var pendingIncidentEventsEndpoint = new PendingIncidentEventsEndpoint(IncidentSpool.Production);
            var acknowledgeIncidentEventsEndpoint = new AcknowledgeIncidentEventsEndpoint(IncidentSpool.Production);

            // OrdinalIgnoreCase makes "/API/System-Info" resolve to the same entry as
            // "/api/system-info". Because AddRoute checks ContainsKey against this comparer, paths
            // that differ only in letter case also count as duplicates.
            var routes = new Dictionary<string, IApiEndpoint>(StringComparer.OrdinalIgnoreCase);
            AddRoute(routes, "/api/system-info", systemInfoEndpoint);
            AddRoute(routes, "/api/network-connectivity", networkConnectivityEndpoint);
            AddRoute(routes, "/api/plugin/update", updatePluginEndpoint);
            AddRoute(routes, "/api/plugin/update-result", updatePluginResultEndpoint);
            AddRoute(routes, "/api/plugin/update-settings", pluginUpdateSettingsEndpoint);
            AddRoute(routes, "/api/plugin/storage-usage", pluginStorageUsageEndpoint);
            AddRoute(routes, "/api/plugin/uninstall", pluginUninstallEndpoint);
            AddRoute(routes, "/api/doc/output-dir", outputDirEndpoint);
            AddRoute(routes, "/api/doc/browse-output-dir", outputDirEndpoint);
            AddRoute(routes, "/api/doc/output-images", outputImagesEndpoint);
            AddRoute(routes, "/api/doc/output-image-meta", outputImageMetaEndpoint);
            AddRoute(routes, "/api/doc/layer-overrides", layerOverridesEndpoint);
            AddRoute(routes, "/api/doc/prompts", docPromptsEndpoint);
            AddRoute(routes, "/api/plugin/prompts", pluginPromptsEndpoint);
            AddRoute(routes, "/api/save-files", saveFilesEndpoint);
            AddRoute(routes, "/api/open-file", openFileEndpoint);
            AddRoute(routes, "/api/reveal-file", revealFileEndpoint);
            AddRoute(routes, "/api/layers", layersEndpoint);
            // viewsEndpoint is registered under eight paths. ViewsEndpoint forwards every request
            // unchanged to ViewsRequestRouter, so that router is what tells these paths apart.
            AddRoute(routes, "/api/views", viewsEndpoint);
            AddRoute(routes, "/api/view/render-preview", viewsEndpoint);
            AddRoute(routes, "/api/view/shaded-preview", viewsEndpoint);
            AddRoute(routes, "/api/view/layout-preview", viewsEndpoint);
            AddRoute(routes, "/api/view/depth-preview", viewsEndpoint);
            AddRoute(routes, "/api/view/camera-info", viewsEndpoint);
            AddRoute(routes, "/api/view/screenshot", viewsEndpoint);
            AddRoute(routes, "/api/view/thumb", viewsEndpoint);
            AddRoute(routes, "/api/file", fileStreamEndpoint);
            AddRoute(routes, "/api/prompt-image", promptImageEndpoint);
            AddRoute(routes, "/api/prompt-image/browse", promptImageEndpoint);
            AddRoute(routes, "/api/prompt-image/cache", promptImageCacheEndpoint);
            AddRoute(routes, "/api/material-library", materialLibraryEndpoint);
            AddRoute(routes, "/api/material-library/file", materialLibraryEndpoint);
            AddRoute(routes, "/api/model-library", modelLibraryEndpoint);
            AddRoute(routes, "/api/model-library/file", modelLibraryEndpoint);
            AddRoute(routes, "/api/debug/logging", debugLoggingEndpoint);
            AddRoute(routes, "/api/debug/log", debugLogEndpoint);
            AddRoute(routes, "/api/incidents/pending", pendingIncidentEventsEndpoint);
            AddRoute(routes, "/api/incidents/ack", acknowledgeIncidentEventsEndpoint);

            return routes;
        }

        /// <summary>
        /// Wraps the backend in a PromptStorageRepository and wraps that in a
        /// PromptMutationService, giving each backend its own repository.
        /// </summary>
        private static PromptMutationService CreatePromptMutationService(IPromptStorageBackend backend)
        {
            return new PromptMutationService(new PromptStorageRepository(backend));
        }

        /// <summary>
        /// A null, empty or whitespace path is dropped. A path that is already present is ignored
        /// instead of replaced, so the first endpoint registered for it wins and Dictionary.Add
        /// never throws on a duplicate.
        /// </summary>
        private static void AddRoute(Dictionary<string, IApiEndpoint> routes, string path, IApiEndpoint endpoint)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (routes.ContainsKey(path))
                return;

            routes.Add(path, endpoint);
        }
    }
}
