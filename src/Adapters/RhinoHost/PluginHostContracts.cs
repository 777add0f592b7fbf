/*
 * Declares the host identity constants and the keys under which values are kept in the Rhino
 * document and in plugin settings. It also declares the async service contracts that the runtime
 * calls for output directories, layer overrides, runtime info and file commands. Most services
 * wrap their response in a HostServiceResult that carries either the response or an error, while
 * runtime info returns its response directly.
 */
using System.Collections.Generic;

namespace RhinoBanana.Adapters.RhinoHost;

/// <summary>
/// Describes the host integrated with this RhinoBanana runtime.
/// </summary>
internal static class RhinoHostConstants
{
    internal const string HostKind = "rhino";
    internal const string HostDisplayName = "Rhino";
    internal const string ApiVersion = "1";

    /// <summary>
    /// Keys into the active document's string table: RhinoOutputDirectoryResolver reads and writes
    /// OutputDir, and DocumentPromptStorageBackend reads and writes Prompts.
    /// </summary>
    internal static class DocKeys
    {
        internal const string OutputDir = "RhinoBanana.OutputDir";
        internal const string LayerOverrides = "RhinoBanana.LayerOverrides";
        internal const string Prompts = "RhinoBanana.Prompts";
    }

    internal static class PluginSettingsKeys
    {
        /// <summary>
        /// Holds the machine-wide output folder in plugin settings; it is used only when the
        /// document has no existing folder of its own.
        /// </summary>
        internal const string MachineOutputDir = "RhinoBanana.MachineOutputDir";
    }
}

internal interface IDocumentOutputDirectoryService
{
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>> GetAsync(CancellationToken token);
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>> SetAsync(string? outputDir, string? scope, CancellationToken token);
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse>> BrowseAsync(string? scope, CancellationToken token);
}

internal interface ILayerOverridesService
{
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.LayerOverridesResponse>> GetAsync(CancellationToken token);
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.LayerOverridesResponse>> SetAsync(
        Dictionary<string, string>? overrides,
        Dictionary<string, RhinoBanana.Domain.Contracts.Generated.LayerHintConfig>? layerHints,
        CancellationToken token);
}

internal interface IHostRuntimeInfoService
{
    Task<RhinoBanana.Domain.Contracts.Generated.HostRuntimeResponse> GetAsync(CancellationToken token);
}

internal interface IHostFileCommandService
{
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.FileCommandResponse>> OpenAsync(string? path, CancellationToken token);
    Task<HostServiceResult<RhinoBanana.Domain.Contracts.Generated.FileCommandResponse>> RevealAsync(string? path, CancellationToken token);
}
