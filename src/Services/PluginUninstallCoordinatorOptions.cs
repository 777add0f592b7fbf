/*
 * Defines the schedule result returned to callers and the option bundle that
 * PluginUninstallCoordinator depends on for paths, settings lookup, size measurement, staging and
 * launching. The defaults do nothing: no directories, zero bytes, staging that throws, no start
 * info and a start that reports failure. CreateProduction replaces them with the real
 * application-data, temp and assembly locations, the Rhino settings lookup, the storage scan, the
 * updater stager and launch host, and Process.Start.
 */
using System.Diagnostics;
using System.Reflection;

namespace RhinoBanana.Services;

/// <summary>
/// Success together with Scheduled and RequiresExit means a request is waiting for Rhino to close;
/// Error is set only by failures.
/// </summary>
internal sealed class PluginUninstallScheduleResult
{
    internal bool Success { get; init; }
    internal bool Scheduled { get; init; }
    internal bool RequiresExit { get; init; }
    internal string Message { get; init; } = string.Empty;
    internal string? RequestId { get; init; }
    internal string? Error { get; init; }
    internal List<int> TargetRhinoVersions { get; init; } = [];
}

internal sealed class PluginUninstallCoordinatorOptions
{
    internal string ApplicationDataRoot { get; init; } = string.Empty;
    internal string TemporaryRoot { get; init; } = string.Empty;
    internal string AssemblyPath { get; init; } = string.Empty;
    internal Func<IReadOnlyList<string>> GetSettingsDirectories { get; init; } = () => [];
    internal Func<long> GetReclaimableBytes { get; init; } = () => 0L;
    internal Func<string, string> StageUpdater { get; set; } =
        _ => throw new InvalidOperationException("Updater staging is unavailable.");
    internal Func<string, string, string, ProcessStartInfo?> CreateVisibleLaunch { get; set; } =
        (_, _, _) => null;
    internal Func<ProcessStartInfo, bool> StartProcess { get; set; } =
        _ => false;

    internal static PluginUninstallCoordinatorOptions CreateProduction() => new()
    {
        ApplicationDataRoot = RhinoBananaDataPaths.GetApplicationDataRoot(),
        TemporaryRoot = Path.GetTempPath(),
        AssemblyPath = typeof(PluginUninstallCoordinator).Assembly.Location,
        GetSettingsDirectories = ResolveRhinoSettingsDirectories,
        GetReclaimableBytes = static () =>
            new PluginStorageUsageService().ScanCurrent(CancellationToken.None).TotalBytes,
        StageUpdater = static workspace =>
        {
            // A false return or a blank path both become an exception, which ScheduleCore reports
            // as a failure after removing the workspace.
            if (!RhinoBanana.Services.Updater.UpdaterBinaryStager.TryStageUpdaterBinary(
                    workspace,
                    out var stagedBinaryPath,
                    out var error) ||
                string.IsNullOrWhiteSpace(stagedBinaryPath))
            {
                throw new InvalidOperationException(
                    error ?? "Unable to stage the uninstall worker.");
            }

            return stagedBinaryPath;
        },
        CreateVisibleLaunch = static (workspace, binary, arguments) =>
            RhinoBanana.Services.Updater.UpdaterLaunchHost.TryCreateVisibleUninstallProcessStartInfo(
                    workspace,
                    binary,
                    arguments,
                    out var psi,
                    out _)
                ? psi
                : null,
        StartProcess = static processStartInfo =>
        {
            // The started process handle is disposed at once; only whether one was returned
            // matters.
            using var process = Process.Start(processStartInfo);
            return process is not null;
        }
    };

    /// <summary>
    /// Reads SettingsDirectory by reflection, accepting either a static or an instance property; a
    /// missing property or getter, a missing plug-in instance or a blank value gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ResolveRhinoSettingsDirectories()
    {
        try
        {
            var property = typeof(Rhino.PlugIns.PlugIn).GetProperty(
                "SettingsDirectory",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            var getter = property?.GetGetMethod();
            if (property is null || getter is null)
            {
                return Array.Empty<string>();
            }

            // A null target is what PropertyInfo.GetValue takes for a static property.
            object? instance = null;
            if (!getter.IsStatic)
            {
                instance = RhinoBananaPlugIn.Instance;
                if (instance is null)
                {
                    return Array.Empty<string>();
                }
            }

            var value = property.GetValue(instance) as string;
            return string.IsNullOrWhiteSpace(value)
                ? Array.Empty<string>()
                : [value];
        }
        // Settings-directory resolution is defensive: any failure yields no directories.
#pragma warning disable CA1031 // Do not catch general exception types
        catch
        {
            return Array.Empty<string>();
        }
#pragma warning restore CA1031 // Do not catch general exception types
    }
}
