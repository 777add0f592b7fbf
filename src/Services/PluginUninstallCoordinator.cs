/*
 * Schedules, and later launches, a full uninstall of a Yak-installed plug-in through a separate
 * worker program, handing the work over through files. Schedule runs under a lock. It checks the
 * install with PluginInstallLocator, creates a fresh temp workspace named by a 32-hex request id,
 * stages the worker there, and writes request.json and an empty log. It then publishes that id in
 * a marker file under the Updater folder. LaunchPendingUninstallOnShutdown renames the marker to a
 * claimed name, validates the workspace, starts the worker with the request, result and log paths
 * and the current process id, and puts the marker back if the start fails. A claim younger than
 * two minutes counts as in progress; an older one can be recovered. Roots, staging, settings
 * lookup and process start come from the injected options.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services.Updater;

namespace RhinoBanana.Services;

internal sealed class PluginUninstallCoordinator : IPluginUninstallCoordinator
{
    /// <summary>
    /// Single instance built with production options.
    /// </summary>
    internal static PluginUninstallCoordinator Shared { get; } = new();

    private const string Action = "uninstall_all_and_purge";
    private const string UninstallRootFolderName = "RhinoBanana-Uninstall";
    private const string RequestFileName = "request.json";
    private const string ResultFileName = "result.json";
    private const string LogFileName = "updater.log";
    private const string MarkerFileName = "uninstall-request.id";
    private const string ClaimedMarkerFileName = "uninstall-request.claimed";
    private const string UpdateRequestFileName = "update-request.json";
    private const string CanonicalSettingsComponent = "RhinoBanana (f3c2cbb7-26a6-4b6c-9a1f-013a16c21921)";
    /// <summary>
    /// Claims at least this old are treated as abandoned by TryRecognizeOrRecoverClaim.
    /// </summary>
    private static readonly TimeSpan StaleClaimAge = TimeSpan.FromMinutes(2);

    private readonly PluginUninstallCoordinatorOptions _options;
    /// <summary>
    /// Serialises Schedule calls on this instance only; concurrent publishers elsewhere are settled
    /// by the atomic marker move instead.
    /// </summary>
    private readonly object _scheduleGate = new();

    internal PluginUninstallCoordinator()
        : this(PluginUninstallCoordinatorOptions.CreateProduction())
    {
    }

    internal PluginUninstallCoordinator(PluginUninstallCoordinatorOptions options)
    {
        _options = options;
    }

    public PluginUninstallInfoResponse GetInfo()
    {
        var inspection = PluginInstallLocator.Inspect(
            _options.AssemblyPath,
            _options.ApplicationDataRoot);
        // Supported only when the assembly sits in a Yak package folder and at least one package
        // version folder was found.
        var supported = inspection.InstallKind == PluginInstallKind.Yak
            && inspection.TargetRhinoVersions.Count > 0;

        // Message stays empty only for a supported Yak install; each of the three unsupported
        // cases gets its own text.
        return new PluginUninstallInfoResponse
        {
            Supported = supported,
            InstallKind = inspection.InstallKind switch
            {
                PluginInstallKind.Yak => "yak",
                PluginInstallKind.Development => "development",
                _ => "unknown",
            },
            TargetRhinoVersions = inspection.TargetRhinoVersions,
            Message = inspection.InstallKind == PluginInstallKind.Development
                ? "Self-uninstall is unavailable for development builds. Remove the development plug-in registration manually."
                : inspection.InstallKind == PluginInstallKind.Unknown
                    ? "This RhinoBanana installation could not be identified safely and cannot uninstall itself."
                    : inspection.TargetRhinoVersions.Count == 0
                        ? "No supported RhinoBanana Yak packages were detected."
                        : string.Empty,
        };
    }

    public PluginUninstallScheduleResult Schedule()
    {
        lock (_scheduleGate)
        {
            return ScheduleCore();
        }
    }

    private PluginUninstallScheduleResult ScheduleCore()
    {
        // Re-inspects the install on every call, so a removed package folder is noticed before
        // anything is written.
        var info = GetInfo();
        if (!info.Supported)
            return Failed(info.Message);

        if (!TryGetOwnedRoots(out _, out var updaterRoot, out var rootError))
            return Failed(rootError ?? "Unable to resolve safe uninstall roots.");

        var markerPath = Path.Combine(updaterRoot!, MarkerFileName);
        var claimedPath = Path.Combine(updaterRoot!, ClaimedMarkerFileName);
        // A valid claim means a shutdown already holds a request, so that request is reported (or
        // the marker's, when a stale claim was dropped) instead of scheduling another.
        if (TryRecognizeOrRecoverClaim(claimedPath, markerPath, recoverOnlyWhenStale: true, out var claimedRequestId))
            return AlreadyScheduled(info, claimedRequestId!);

        // A claimed file that is still present here did not name a usable request, so it is
        // discarded.
        if (File.Exists(claimedPath))
            UpdaterFileOps.TryDelete(claimedPath);

        // An existing marker whose workspace still has request.json and a staged worker is reused
        // rather than duplicated.
        if (TryReadRequestId(markerPath, out var requestId) && IsValidWorkspace(requestId!, out _))
            return AlreadyScheduled(info, requestId!);
        // A marker that failed validation is deleted, and scheduling stops if it cannot be
        // removed, because the new marker could not be moved into its place.
        if (File.Exists(markerPath))
        {
            UpdaterFileOps.TryDelete(markerPath);
            if (File.Exists(markerPath))
                return Failed("Unable to recover a malformed uninstall marker.");
        }

        // Format N gives 32 lowercase hex digits, exactly the shape IsValidRequestId accepts.
        var id = Guid.NewGuid().ToString("N");
        if (!TryGetWorkspace(id, out var workspace, out var workspaceError))
            return Failed(workspaceError ?? "Unable to resolve a safe uninstall workspace.");

        // Once the marker points at the workspace, the workspace must survive any later exception.
        var workspacePublished = false;
        try
        {
            CreateNewSafeWorkspace(workspace!);
            var stagedBinary = _options.StageUpdater(workspace!);
            // The path returned by the staging delegate must resolve inside the new workspace,
            // exist and not be a reparse point.
            if (!IsSafeStagedBinary(workspace!, stagedBinary))
                throw new InvalidOperationException("The staged uninstall worker is outside its temporary workspace.");

            var request = new FullUninstallRequest
            {
                SchemaVersion = 3,
                RequestId = id,
                Action = Action,
                PackageName = "RhinoBanana",
                TargetRhinoVersions = info.TargetRhinoVersions.ToList(),
                SettingsRelativePaths = GetSafeSettingsRelativePaths(info.TargetRhinoVersions),
                ReclaimableBytes = GetReclaimableBytesBestEffort(),
                CreatedUtc = DateTime.UtcNow,
                PluginVersion = typeof(PluginUninstallCoordinator).Assembly.GetName().Version?.ToString(),
            };
            UpdaterFileOps.WriteJsonAtomic(
                Path.Combine(workspace!, RequestFileName),
                request);
            // Creates the empty log file that the worker is later pointed at with --log.
            File.WriteAllText(Path.Combine(workspace!, LogFileName), string.Empty);
            // The Updater folder may not exist yet when no marker has been written before.
            Directory.CreateDirectory(updaterRoot!);
            // Publishing last means the marker never names a workspace whose request file has not
            // been written yet.
            if (!TryPublishMarkerAtomic(markerPath, id, out var competingRequestId))
            {
                TryDeleteWorkspace(workspace!);
                // If another caller won the race and its workspace is complete, its request is
                // reported; otherwise scheduling fails and leaves no marker of its own.
                if (!string.IsNullOrWhiteSpace(competingRequestId)
                    && IsValidWorkspace(competingRequestId!, out _))
                {
                    return AlreadyScheduled(info, competingRequestId!);
                }

                throw new InvalidOperationException("Another uninstall request is being scheduled.");
            }

            workspacePublished = true;
            // Any pending update request is removed once the uninstall marker is in place.
            UpdaterFileOps.TryDelete(Path.Combine(updaterRoot!, UpdateRequestFileName));

            return new PluginUninstallScheduleResult
            {
                Success = true,
                Scheduled = true,
                RequiresExit = true,
                RequestId = id,
                TargetRhinoVersions = info.TargetRhinoVersions,
                Message = "Uninstall scheduled. Save your work and close all Rhino windows.",
            };
        }
        catch (Exception exception)
        {
            // Before publication the half-built workspace is removed so no orphan directory
            // remains; workspace is non-null because TryGetWorkspace succeeded before the try.
            if (!workspacePublished)
                TryDeleteWorkspace(workspace!);
            return Failed(exception.Message);
        }
    }

    internal bool LaunchPendingUninstallOnShutdown()
    {
        // Returns false when the roots do not resolve, when no marker exists or when the claim
        // step throws; true means a claim was found or taken and handled, even if the worker did
        // not start.
        if (!TryGetOwnedRoots(out _, out var updaterRoot, out _))
            return false;

        var markerPath = Path.Combine(updaterRoot!, MarkerFileName);
        var claimedPath = Path.Combine(updaterRoot!, ClaimedMarkerFileName);

        try
        {
            if (File.Exists(claimedPath))
            {
                // A recent valid claim is left alone and reported as handled; a stale one is
                // dropped or turned back into the marker before the claim below.
                if (TryRecognizeOrRecoverClaim(claimedPath, markerPath, recoverOnlyWhenStale: true, out _))
                {
                    if (File.Exists(claimedPath))
                        return true;
                }
                else if (File.Exists(claimedPath))
                {
                    File.Delete(claimedPath);
                }
            }

            if (!File.Exists(markerPath))
                return false;

            // Moving the marker to the claimed name is the claim itself. File.Move throws when the
            // destination exists, so when two shutdowns race, only one of them gets past this
            // line. A move keeps the marker's time, so the claim is stamped now and is not taken
            // for a stale one by the other shutdown.
            File.Move(markerPath, claimedPath);
            File.SetLastWriteTimeUtc(claimedPath, DateTime.UtcNow);
        }
        catch
        {
            return false;
        }

        try
        {
            // A claim whose id or workspace does not validate is discarded, not restored, so an
            // unusable request is not retried.
            if (!TryReadRequestId(claimedPath, out var requestId)
                || !TryGetWorkspace(requestId!, out var workspace, out _)
                || !IsValidWorkspace(requestId!, out var stagedBinary))
            {
                UpdaterFileOps.TryDelete(claimedPath);
                return true;
            }

            var requestPath = Path.Combine(workspace!, RequestFileName);
            var resultPath = Path.Combine(workspace!, ResultFileName);
            var logPath = Path.Combine(workspace!, LogFileName);
            // Each path goes through UpdaterFileOps.QuoteArg, and --parent-pid passes this Rhino
            // process's id to the worker.
            var arguments = $"--request {UpdaterFileOps.QuoteArg(requestPath)} " +
                            $"--result {UpdaterFileOps.QuoteArg(resultPath)} " +
                            $"--log {UpdaterFileOps.QuoteArg(logPath)} " +
                            $"--parent-pid {System.Diagnostics.Process.GetCurrentProcess().Id}";

            var startInfo = _options.CreateVisibleLaunch(workspace!, stagedBinary!, arguments);
            // When no start info can be built or the start reports failure, the marker is put back
            // so a later shutdown can try again.
            if (startInfo is null || !_options.StartProcess(startInfo))
            {
                RestoreMarker(claimedPath, markerPath);
                return true;
            }

            // After a successful start the claim is removed, leaving neither marker nor claim
            // behind.
            UpdaterFileOps.TryDelete(claimedPath);
            return true;
        }
        catch
        {
            RestoreMarker(claimedPath, markerPath);
            return true;
        }
    }

    private long GetReclaimableBytesBestEffort()
    {
        try
        {
            // Negative values from the delegate are clamped to 0.
            return Math.Max(0, _options.GetReclaimableBytes());
        }
        catch
        {
            return 0;
        }
    }

    private List<string> GetSafeSettingsRelativePaths(IReadOnlyList<int> targetRhinoVersions)
    {
        // Relative paths are computed against this folder, so settings directories outside it are
        // dropped.
        var mcNeelRoot = Path.Combine(_options.ApplicationDataRoot, "McNeel");
        var candidates = new List<string>();
        IReadOnlyList<string> rhinoDirectories;
        try
        {
            rhinoDirectories = _options.GetSettingsDirectories();
        }
        catch
        {
            rhinoDirectories = [];
        }

        // Adds the expected plug-in settings folder for each target, e.g. major 8 gives
        // McNeel/Rhinoceros/8.0/Plug-ins/<component>, so it is considered even when the settings
        // lookup returns nothing; folders that do not exist are filtered out below.
        rhinoDirectories = rhinoDirectories.Concat(
            targetRhinoVersions.Select(major => Path.Combine(
                _options.ApplicationDataRoot,
                "McNeel",
                "Rhinoceros",
                $"{major}.0",
                "Plug-ins",
                CanonicalSettingsComponent)))
            .ToArray();

        foreach (var candidate in rhinoDirectories)
        {
            if (TryGetSafeSettingsRelativePath(mcNeelRoot, candidate, out var relativePath))
                candidates.Add(relativePath!);
        }

        // Entries found by both sources collapse to one, ignoring case on Windows.
        return candidates.Distinct(PathComparer).ToList();
    }

    private static bool TryGetSafeSettingsRelativePath(
        string mcNeelRoot,
        string candidate,
        out string? relativePath)
    {
        relativePath = null;
        try
        {
            var rootFull = Path.GetFullPath(mcNeelRoot).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var prefix = rootFull + Path.DirectorySeparatorChar;
            var candidateFull = Path.GetFullPath(candidate);
            // The candidate must lie below the McNeel folder and exist as a directory.
            if (!candidateFull.StartsWith(prefix, PathComparison) || !Directory.Exists(candidateFull))
                return false;

            var parts = candidateFull[prefix.Length..]
                .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            // The result is cut at the first segment equal to CanonicalSettingsComponent; deeper
            // segments are ignored and a path without it is rejected.
            var componentIndex = Array.FindIndex(
                parts,
                component => string.Equals(component, CanonicalSettingsComponent, PathComparison));
            if (componentIndex < 0)
                return false;

            var cursor = prefix.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Every folder from the first segment under McNeel down to the component folder must
            // not be a reparse point, so a link anywhere on that chain rejects the candidate.
            for (var index = 0; index <= componentIndex; index++)
            {
                var part = parts[index];
                cursor = Path.Combine(cursor, part);
                if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }

            // Example: ...\McNeel\Rhinoceros\8.0\Plug-ins\<component>\Settings gives
            // Rhinoceros/8.0/Plug-ins/<component>, joined with '/' on every platform.
            relativePath = string.Join("/", parts.Take(componentIndex + 1));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool TryGetOwnedRoots(
        out string? appRoot,
        out string? updaterRoot,
        out string? error)
    {
        appRoot = null;
        updaterRoot = null;
        error = null;
        // Checking <data root>/RhinoBanana is left to RhinoBananaDataPaths; the verified path it
        // returns is what is used from here on.
        if (!RhinoBananaDataPaths.TryValidateApplicationRoot(
                Path.Combine(_options.ApplicationDataRoot, "RhinoBanana"),
                _options.ApplicationDataRoot,
                out var candidateAppRoot))
        {
            error = "Unable to resolve a safe RhinoBanana application data root.";
            return false;
        }

        appRoot = candidateAppRoot;
        updaterRoot = Path.Combine(candidateAppRoot, "Updater");
        try
        {
            // Folders that do not exist yet pass; only existing roots that are reparse points are
            // refused.
            if ((Directory.Exists(appRoot) && (File.GetAttributes(appRoot).HasFlag(FileAttributes.ReparsePoint)))
                || (Directory.Exists(updaterRoot) && (File.GetAttributes(updaterRoot).HasFlag(FileAttributes.ReparsePoint))))
            {
                error = "RhinoBanana uninstall roots must not be symbolic links.";
                appRoot = null;
                updaterRoot = null;
                return false;
            }
        }
        catch (Exception exception)
        {
            error = exception.Message;
            appRoot = null;
            updaterRoot = null;
            return false;
        }
        return true;
    }

    private bool TryGetWorkspace(
        string requestId,
        out string? workspace,
        out string? error)
    {
        workspace = null;
        error = null;
        // Accepting only 32 lowercase hex digits keeps separators and '..' out of the workspace
        // folder name.
        if (!IsValidRequestId(requestId)
            || string.IsNullOrWhiteSpace(_options.TemporaryRoot))
        {
            error = "Invalid uninstall request identity.";
            return false;
        }

        try
        {
            // The workspace is <temp>/RhinoBanana-Uninstall/<requestId>; the prefix check confirms
            // that the full path stays under that folder.
            var root = Path.Combine(
                Path.GetFullPath(_options.TemporaryRoot),
                UninstallRootFolderName);
            var candidate = Path.Combine(root, requestId);
            var rootFull = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var rootPrefix = rootFull + Path.DirectorySeparatorChar;
            var candidateFull = Path.GetFullPath(candidate);
            if (!candidateFull.StartsWith(rootPrefix, PathComparison))
            {
                error = "Uninstall workspace escaped the fixed temporary root.";
                return false;
            }

            workspace = candidateFull;
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Refuses a parent that is a reparse point both before and after creating it, and refuses an
    /// existing workspace, so each request starts in a directory this call just created.
    /// </summary>
    private static void CreateNewSafeWorkspace(string workspace)
    {
        var parent = Path.GetDirectoryName(workspace)
                     ?? throw new InvalidOperationException("Temporary uninstall root is unavailable.");
        if (Directory.Exists(parent)
            && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("Temporary uninstall root must not be a symbolic link.");
        }

        Directory.CreateDirectory(parent);
        if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Temporary uninstall root must not be a symbolic link.");

        if (Directory.Exists(workspace))
            throw new InvalidOperationException("The generated uninstall workspace already exists.");

        Directory.CreateDirectory(workspace);
        if ((File.GetAttributes(workspace) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Temporary uninstall workspace must not be a symbolic link.");
    }

    /// <summary>
    /// Valid means a well-formed id, an existing non-reparse directory, a present request.json and
    /// a staged worker that passes IsSafeStagedBinary; the worker path is handed back for
    /// launching.
    /// </summary>
    private bool IsValidWorkspace(string requestId, out string? stagedBinary)
    {
        stagedBinary = null;
        if (!TryGetWorkspace(requestId, out var workspace, out _)
            || !Directory.Exists(workspace!)
            || (File.GetAttributes(workspace!) & FileAttributes.ReparsePoint) != 0
            || !File.Exists(Path.Combine(workspace!, RequestFileName)))
        {
            return false;
        }

        var candidate = UpdaterBinaryStager.GetStagedUpdaterBinaryPath(workspace!);
        if (!IsSafeStagedBinary(workspace!, candidate))
            return false;

        stagedBinary = candidate;
        return true;
    }

    private static bool IsSafeStagedBinary(string workspace, string stagedBinary)
    {
        try
        {
            var rootFull = Path.GetFullPath(workspace).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var prefix = rootFull + Path.DirectorySeparatorChar;
            var candidate = Path.GetFullPath(stagedBinary);
            // The worker must resolve strictly inside the workspace, exist and not be a reparse
            // point; any exception reads as false.
            return candidate.StartsWith(prefix, PathComparison)
                   && File.Exists(candidate)
                   && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadRequestId(string markerPath, out string? requestId)
    {
        requestId = null;
        try
        {
            // Surrounding whitespace is tolerated; a missing or unreadable file counts as no id.
            var value = File.ReadAllText(markerPath).Trim();
            if (!IsValidRequestId(value))
                return false;

            requestId = value;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsValidRequestId(string requestId)
    {
        // Only exactly 32 characters of 0-9 and lowercase a-f pass, so uppercase hex fails.
        return requestId.Length == 32
               && requestId.All(character =>
                   character is >= '0' and <= '9'
                   or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Returns true with the id of the request still pending, and false when neither file names a
    /// valid workspace. With recoverOnlyWhenStale set, a claim younger than StaleClaimAge is left
    /// in place. An older claim is deleted when a marker also exists, or renamed back to the marker
    /// when none does.
    /// </summary>
    private bool TryRecognizeOrRecoverClaim(
        string claimedPath,
        string markerPath,
        bool recoverOnlyWhenStale,
        out string? requestId)
    {
        requestId = null;
        try
        {
            if (!TryReadRequestId(claimedPath, out var claimedRequestId)
                || !IsValidWorkspace(claimedRequestId!, out _))
            {
                return false;
            }

            requestId = claimedRequestId;
            // Age is measured from the claim's write time, which LaunchPendingUninstallOnShutdown
            // resets when it claims.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(claimedPath);
            if (File.Exists(markerPath))
            {
                // Example: a claim stamped 3 minutes ago beside a marker is at least 2 minutes
                // old, so the claim is deleted and the marker's request becomes the answer.
                if (recoverOnlyWhenStale && age >= StaleClaimAge)
                {
                    File.Delete(claimedPath);
                    if (TryReadRequestId(markerPath, out var pendingRequestId)
                        && IsValidWorkspace(pendingRequestId!, out _))
                    {
                        requestId = pendingRequestId;
                    }
                    else
                    {
                        // Neither the dropped claim nor the marker names a usable request.
                        requestId = null;
                        return false;
                    }
                }

                // A fresh claim beside a marker, or any claim when stale recovery is off, is
                // reported as pending without touching either file.
                return true;
            }

            if (recoverOnlyWhenStale && age < StaleClaimAge)
                return true;

            // Reached for a stale claim without a marker, or any marker-less claim when
            // recoverOnlyWhenStale is false; renaming it back lets a later shutdown launch it
            // again.
            File.Move(claimedPath, markerPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryPublishMarkerAtomic(
        string markerPath,
        string requestId,
        out string? existingRequestId)
    {
        existingRequestId = null;
        // The id is written to a uniquely named sibling first and then moved into place, so the
        // marker is never seen half-written.
        var temporaryPath = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, requestId);
            try
            {
                // File.Move without overwrite throws IOException when the marker already exists;
                // the filter limits the catch to that case.
                File.Move(temporaryPath, markerPath);
                return true;
            }
            catch (IOException) when (File.Exists(markerPath))
            {
                // The competing id is read best effort and stays null if it cannot be read.
                TryReadRequestId(markerPath, out existingRequestId);
                return false;
            }
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this delete only
            // matters on failure.
            UpdaterFileOps.TryDelete(temporaryPath);
        }
    }

    private static void RestoreMarker(string claimedPath, string markerPath)
    {
        try
        {
            // Never replaces a marker that appeared in the meantime.
            if (File.Exists(claimedPath) && !File.Exists(markerPath))
                File.Move(claimedPath, markerPath);
        }
        catch
        {
            // Best-effort rollback; a stale claimed marker will be recoverable on a later shutdown.
        }
    }

    private static void TryDeleteWorkspace(string workspace)
    {
        try
        {
            // A workspace that is a reparse point is not deleted recursively, so whatever it
            // points to is left alone.
            if (Directory.Exists(workspace)
                && (File.GetAttributes(workspace) & FileAttributes.ReparsePoint) == 0)
            {
                Directory.Delete(workspace, true);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Serialized to request.json by WriteJsonAtomic, whose path is passed to the worker with
    /// --request, so these property names and SchemaVersion form the file's layout.
    /// </summary>
    private sealed class FullUninstallRequest
    {
        public int SchemaVersion { get; init; }
        public string RequestId { get; init; } = string.Empty;
        public string Action { get; init; } = string.Empty;
        public string PackageName { get; init; } = string.Empty;
        public List<int> TargetRhinoVersions { get; init; } = [];
        public List<string> SettingsRelativePaths { get; init; } = [];
        public long ReclaimableBytes { get; init; }
        public DateTime CreatedUtc { get; init; }
        public string? PluginVersion { get; init; }
    }

    /// <summary>
    /// The error text doubles as the user-facing message.
    /// </summary>
    private static PluginUninstallScheduleResult Failed(string? error)
        => new()
        {
            Success = false,
            Scheduled = false,
            RequiresExit = false,
            Error = error,
            Message = error,
        };

    /// <summary>
    /// Same shape as a fresh schedule, but it reports the existing request id.
    /// </summary>
    private static PluginUninstallScheduleResult AlreadyScheduled(
        PluginUninstallInfoResponse info,
        string requestId)
        => new()
        {
            Success = true,
            Scheduled = true,
            RequiresExit = true,
            RequestId = requestId,
            TargetRhinoVersions = info.TargetRhinoVersions,
            Message = "RhinoBanana uninstall is already scheduled.",
        };

    private static StringComparison PathComparison
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private static StringComparer PathComparer
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
}
