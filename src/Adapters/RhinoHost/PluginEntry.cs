using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using RhinoBanana.Adapters.Platform;
using Rhino.UI;
using RhinoBanana.Domain.Contracts.Generated;
using Browser = RhinoBanana.Utils.Browser;
using Command = Rhino.Commands.Command;

namespace RhinoBanana.Adapters.RhinoHost
{
    internal sealed record RhinoHostUiPolicy(
        bool EmbeddedPanelEnabled,
        bool BrowserFallbackAllowed);

    internal static class RhinoHostUiPolicyResolver
    {
        private const bool IsNetFrameworkBuild =
#if NETFRAMEWORK
            true;
#else
            false;
#endif

        public static RhinoHostUiPolicy ResolveCurrent()
        {
            return Resolve(
                GetRhinoMajorVersion(),
                RhinoHostPlatformInfo.GetPlatformName(),
                IsNetFrameworkBuild
            );
        }

        public static RhinoHostUiPolicy Resolve(
            int rhinoMajorVersion,
            string platformName,
            bool isNetFrameworkBuild
        )
        {
            if (string.Equals(platformName, "Windows", StringComparison.Ordinal))
            {
                if (rhinoMajorVersion < 8)
                {
                    return new RhinoHostUiPolicy(false, true);
                }

                if (isNetFrameworkBuild)
                {
                    return new RhinoHostUiPolicy(true, false);
                }

                return new RhinoHostUiPolicy(true, true);
            }

            if (string.Equals(platformName, "macOS", StringComparison.Ordinal))
            {
                return new RhinoHostUiPolicy(true, true);
            }

            return new RhinoHostUiPolicy(false, true);
        }

        private static int GetRhinoMajorVersion()
        {
            return Rhino.RhinoApp.Version?.Major ?? 0;
        }
    }

    internal static class RhinoHostPlatformInfo
    {
        public static string GetPlatformName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Windows";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "macOS";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "Linux";
            }

            return "Unknown";
        }
    }

    internal sealed class RhinoHostRuntimeInfoService : IHostRuntimeInfoService
    {
        public System.Threading.Tasks.Task<HostRuntimeResponse> GetAsync(
            System.Threading.CancellationToken token
        )
        {
            return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => new HostRuntimeResponse
            {
                Platform = new HostRuntimeResponsePlatformPayload
                {
                    Name = RhinoHostPlatformInfo.GetPlatformName(),
                    Version = Environment.OSVersion.Version.ToString(),
                    Description = (System.Runtime.InteropServices.RuntimeInformation.OSDescription ?? string.Empty).Trim(),
                },
                Host = new HostRuntimeResponseHostPayload
                {
                    Kind = "rhino",
                    DisplayName = "Rhino",
                    Version = Rhino.RhinoApp.Version?.ToString() ?? string.Empty,
                    ApiVersion = "1",
                    Capabilities = new HostRuntimeCapabilities
                    {
                        SupportsCaptureTargets = true,
                        CaptureTargetKinds = new List<string>
                        {
                            "modelView",
                            "savedView",
                            "layout",
                        },
                        SupportsLayerOverrides = true,
                        SupportsRenderedPreview = true,
                        SupportsShadedPreview = true,
                        SupportsLayoutCapture = true,
                        SupportsDepthPreview = true,
                        SupportsCameraInfo = true,
                        SupportsPromptStorage = true,
                        SupportsOutputDirSelection = true,
                        SupportsOpenFile = true,
                        SupportsRevealFile = true,
                        SupportsModelLibrary = true,
                        SupportsMaterialLibrary = true,
                        SupportsPluginUpdates = true,
                        SupportsPluginStorageUsage = true,
                        SupportsPluginUninstall = true,
                    },
                },
            }
            );
        }
    }

    internal sealed class HostServiceResult<T>
    {
        internal bool Success { get; private init; }
        internal string ErrorCode { get; private init; } = string.Empty;
        internal string ErrorMessage { get; private init; } = string.Empty;
        internal T? Value { get; private init; }

        internal static HostServiceResult<T> Ok(T value)
        {
            return new HostServiceResult<T> { Success = true, Value = value };
        }

        internal static HostServiceResult<T> Error(string code, string message)
        {
            return new HostServiceResult<T>
            {
                Success = false,
                ErrorCode = code ?? string.Empty,
                ErrorMessage = message ?? string.Empty,
            };
        }
    }

    internal sealed class RhinoLayerOverridesService : ILayerOverridesService
    {
        public System.Threading.Tasks.Task<HostServiceResult<LayerOverridesResponse>> GetAsync(
            System.Threading.CancellationToken token
        )
        {
            return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
                {
                    _ = token;
                    var overridesMap = new Dictionary<string, string>();
                    var layerHintsMap = new Dictionary<string, LayerHintConfig>();
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc is not null)
                    {
                        var raw = doc.Strings.GetValue("RhinoBanana.LayerOverrides") ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(raw))
                        {
                            var normalized = ParseStoredPayload(raw);
                            overridesMap = normalized.Overrides ?? new Dictionary<string, string>();
                            layerHintsMap = normalized.LayerHints ?? new Dictionary<string, LayerHintConfig>();
                        }
                    }

                    return HostServiceResult<LayerOverridesResponse>.Ok(new LayerOverridesResponse
                    {
                        Overrides = overridesMap,
                        LayerHints = layerHintsMap,
                    }
                );
                }
            );
        }

        public System.Threading.Tasks.Task<HostServiceResult<LayerOverridesResponse>> SetAsync(
            Dictionary<string, string>? overrides,
            Dictionary<string, LayerHintConfig>? layerHints,
            System.Threading.CancellationToken token
        )
        {
            return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
                {
                    _ = token;
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc is null)
                    {
                        return HostServiceResult<LayerOverridesResponse>.Error(
                            "no_active_document",
                            "No active Rhino document."
                        );
                    }

                    var normalized = NormalizeOverrides(overrides);
                    var normalizedHints = NormalizeLayerHints(layerHints);
                    var response = new LayerOverridesResponse
                    {
                        Overrides = normalized,
                        LayerHints = normalizedHints,
                    };
                    var value = normalized.Count > 0 || normalizedHints.Count > 0
                        ? JsonSerializer.Serialize(response)
                        : string.Empty;
                    doc.Strings.SetString("RhinoBanana.LayerOverrides", value);
                    return HostServiceResult<LayerOverridesResponse>.Ok(response);
                }
            );
        }

        private static Dictionary<string, string> NormalizeOverrides(Dictionary<string, string>? input)
        {
            var normalized = new Dictionary<string, string>();
            if (input is null)
            {
                return normalized;
            }

            foreach (var kvp in input)
            {
                var key = (kvp.Key ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                var value = (kvp.Value ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                normalized[key] = value;
            }

            return normalized;
        }

        private static Dictionary<string, LayerHintConfig> NormalizeLayerHints(
            Dictionary<string, LayerHintConfig>? input
        )
        {
            var normalized = new Dictionary<string, LayerHintConfig>();
            if (input is null)
            {
                return normalized;
            }

            foreach (var kvp in input)
            {
                var key = (kvp.Key ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                var include = kvp.Value?.Include ?? true;
                var mode = NormalizeHintMode(kvp.Value?.Mode);
                normalized[key] = new LayerHintConfig { Include = include, Mode = mode };
            }

            return normalized;
        }

        private static string NormalizeHintMode(string? value)
        {
            return string.Equals(value, "regionally", StringComparison.OrdinalIgnoreCase)
                ? "regionally"
                : "geometrically";
        }

        private static LayerOverridesResponse ParseStoredPayload(string raw)
        {
            var empty = new LayerOverridesResponse
            {
                Overrides = new Dictionary<string, string>(),
                LayerHints = new Dictionary<string, LayerHintConfig>(),
            };
            if (string.IsNullOrWhiteSpace(raw))
            {
                return empty;
            }

            try
            {
                var parsedResponse = JsonSerializer.Deserialize<LayerOverridesResponse>(raw);
                if (parsedResponse?.Overrides is not null || parsedResponse?.LayerHints is not null)
                {
                    return new LayerOverridesResponse
                    {
                        Overrides = NormalizeOverrides(parsedResponse?.Overrides),
                        LayerHints = NormalizeLayerHints(parsedResponse?.LayerHints),
                    };
                }
            }
            catch
            {
                // Fall back to legacy map.
            }

            try
            {
                var legacyMap = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
                return new LayerOverridesResponse
                {
                    Overrides = NormalizeOverrides(legacyMap),
                    LayerHints = new Dictionary<string, LayerHintConfig>(),
                };
            }
            catch
            {
                // Ignore invalid legacy storage values.
            }

            return empty;
        }
    }

    internal sealed class OutputFolderPickerResult
    {
        private OutputFolderPickerResult(string? selectedDirectory, bool canceled, bool failed)
        {
            SelectedDirectory = selectedDirectory;
            IsCanceled = canceled;
            Failed = failed;
        }

        internal string? SelectedDirectory { get; }
        internal bool IsCanceled { get; }
        internal bool Failed { get; }

        internal static OutputFolderPickerResult Selected(string directory)
        {
            return new OutputFolderPickerResult(directory, canceled: false, failed: false);
        }

        internal static OutputFolderPickerResult Canceled()
        {
            return new OutputFolderPickerResult(null, canceled: true, failed: false);
        }

        internal static OutputFolderPickerResult Failure()
        {
            return new OutputFolderPickerResult(null, canceled: false, failed: true);
        }
    }

    internal sealed class OutputFolderPicker : IOutputFolderPicker
    {
        public OutputFolderPickerResult Pick(string title, string? currentDirectory)
        {
            try
            {
                using var dialog = new SelectFolderDialog { Title = title };
                if (!string.IsNullOrWhiteSpace(currentDirectory) && System.IO.Directory.Exists(currentDirectory))
                {
                    dialog.Directory = currentDirectory;
                }

                var result = dialog.ShowDialog((Window?)null);
                if (result == DialogResult.Ok && !string.IsNullOrWhiteSpace(dialog.Directory))
                {
                    return OutputFolderPickerResult.Selected(dialog.Directory);
                }

                return OutputFolderPickerResult.Canceled();
            }
            catch (COMException)
            {
                return OutputFolderPickerResult.Failure();
            }
        }
    }

    public class RhinoBananaCommand : Command
    {
        public override string EnglishName => "RhinoBanana";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            var hostPolicy = RhinoHostUiPolicyResolver.ResolveCurrent();
            if (!hostPolicy.EmbeddedPanelEnabled)
            {
                try
                {
                    var (_, url) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                    Browser.Open(url);
                    RhinoApp.WriteLine($"RhinoBanana: Web UI opened in browser at {url}");
                    return Result.Success;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"RhinoBanana: failed to open Web UI: {ex.Message}");
                    return Result.Failure;
                }
            }

            try
            {
                RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                Panels.OpenPanel(typeof(RhinoBananaPanel));
                RhinoApp.WriteLine("RhinoBanana: panel opened.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                if (hostPolicy.BrowserFallbackAllowed)
                {
                    try
                    {
                        var (_, url) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                        Browser.Open(url);
                        RhinoApp.WriteLine($"RhinoBanana: Web UI opened in browser at {url}");
                        return Result.Success;
                    }
                    catch
                    {
                        // Fall through to the panel error message.
                    }
                }

                RhinoApp.WriteLine($"RhinoBanana: failed to open Web UI: {ex.Message}");
                return Result.Failure;
            }
        }
    }

    [System.Runtime.InteropServices.Guid("1d4920f4-80d8-4c43-b3b0-4f064be58cdc")]
    [CommandStyle(Style.Hidden)]
    public class RhinoBananaOpenWebUiCommand : Command
    {
        private const string EnglishNameOverride = "RhinoBananaOpenWebUI";
        public override string EnglishName => EnglishNameOverride;

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            try
            {
                var (_, url) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                Browser.Open(url);
                RhinoApp.WriteLine($"RhinoBanana: Web UI opened in browser at {url}");
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"RhinoBanana: failed to open Web UI in browser: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
