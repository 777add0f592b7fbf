/*
 * Coordinates plugin self-updates through files in an updater folder: a JSON request file written
 * while Rhino runs, an external updater process started at shutdown that is pointed at that file,
 * and a JSON result file read back on the next load. ScheduleUpdate resolves the folder, leaves an
 * existing install request in place, stages the updater binary and then writes a new request. An
 * automatic request can later be cancelled by deleting the file and put back from its saved text.
 * LaunchPendingUpdateOnShutdown checks version-test and other-Rhino conditions, may write a
 * cleanup-only request when several installed version folders exist, and starts the staged binary
 * with request, result, log and parent-pid arguments. ConsumeUpdateResultOnLoad turns the result
 * file into an incident entry, a console line and a one-shot notification. Request-file steps that
 * must run together, checking then writing, hold UpdateRequestGate within this process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Rhino;
using RhinoBanana.Services.Updater;

namespace RhinoBanana.Services;

internal static class PluginUpdateCoordinator
{
    private const string AppRootFolderName = "RhinoBanana";
    private const string UpdaterFolderName = "Updater";
    /// <summary>
    /// Request, result and log file names are joined to the updater root by UpdaterPathResolver, so
    /// all three live side by side in one folder.
    /// </summary>
    private const string RequestFileName = "update-request.json";
    private const string ResultFileName = "update-result.json";
    private const string LogFileName = "updater.log";
    private const string PackageName = "RhinoBanana";
    private const string SourceUrl = "https://yak.rhino3d.com/";
    /// <summary>
    /// Written into the request's Action field. When read back, values are compared trimmed and
    /// case-insensitively, so " Install_And_Cleanup " still counts as this action.
    /// </summary>
    private const string ActionInstallAndCleanup = "install_and_cleanup";
    private const string ActionInstallVersionAndCleanup = "install_version_and_cleanup";
    private const string ActionCleanupOnly = "cleanup_only";
    /// <summary>
    /// Guards only _pendingUpdateNotification, so notification reads and writes never wait on
    /// request-file work.
    /// </summary>
    private static readonly object PendingUpdateResultGate = new();
    /// <summary>
    /// Held while the request file is checked and then written, deleted or restored, so two callers
    /// in this process cannot both see "no request" and both write one.
    /// </summary>
    private static readonly object UpdateRequestGate = new();
    private static PendingUpdateNotification? _pendingUpdateNotification;
    /// <summary>
    /// Set only when a successful schedule returns a TestUpdate, meaning a version-pinned request.
    /// At shutdown its presence tells this session that it was the one that scheduled the version
    /// test.
    /// </summary>
    private static PluginUpdateTarget? _scheduledTestUpdate;
    /// <summary>
    /// Test hook called between the first and second read in TryCancelAutomaticRequestAtPath, so a
    /// test can change the file inside that window.
    /// </summary>
    internal static Action<string>? BeforeAutomaticRequestDeleteForTests;

    /// <summary>
    /// Steps run in a fixed order: validate the version pin, check the session, resolve the folder,
    /// look for an existing install request, stage the binary, then write the request. Every
    /// failure comes back as a ScheduleResult rather than an exception.
    /// </summary>
    internal static ScheduleResult ScheduleUpdate(
        UpdateTrigger trigger = UpdateTrigger.Manual,
        string? targetVersion = null)
    {
        // Trimming means " 1.2.3 " is validated and written as "1.2.3".
        targetVersion = targetVersion?.Trim();
        // A version pin is accepted only with a Manual trigger. Automatic plus "1.2.3" fails here,
        // before any file is touched.
        if (targetVersion is not null
            && (trigger != UpdateTrigger.Manual || !PluginUpdateTarget.IsValid(targetVersion)))
        {
            return FailedScheduleResult("A manual update with an exact published version (without build metadata) is required.");
        }
        if (targetVersion is not null)
        {
            // The session check runs only for version-pinned requests. A plain update may be
            // scheduled while other Rhino instances are open.
            var sessionError = PluginUpdateTarget.GetSessionError(ReadOtherRhinoProcessesRunning);
            if (sessionError is not null)
                return FailedScheduleResult(sessionError);
        }
        if (!TryGetUpdaterRoot(out var updaterRoot, out var scheduleError))
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:schedule",
                "error",
                "Unable to resolve updater root.",
                scheduleError);
            return new ScheduleResult
            {
                Success = false,
                Scheduled = false,
                RequiresExit = false,
                Error = scheduleError,
            };
        }

        var requestPath = GetRequestPath(updaterRoot);
        // This early look avoids staging the binary when a request is already pending.
        // SchedulePreparedUpdateAtPath repeats it under the lock, because another caller can write
        // a request in between.
        if (HasExistingInstallRequestAtPath(requestPath))
            return ExistingUpdateResult(targetVersion);

        // Staging runs before the request is written, so a staging failure leaves no new request
        // behind.
        if (!TryStageUpdaterBinary(updaterRoot, out var stagedPath, out var stageError))
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:schedule",
                "error",
                "Unable to stage updater binary.",
                stageError,
                metadata: new { failureCategory = ClassifyUpdaterStageFailure(stageError) });
            return new ScheduleResult
            {
                Success = false,
                Scheduled = false,
                RequiresExit = false,
                Error = stageError,
            };
        }

        try
        {
            // The request records the running Rhino major version, or the fallback from
            // GetRhinoMajorVersion.
            var result = SchedulePreparedUpdateAtPath(
                requestPath,
                trigger,
                GetRhinoMajorVersion(),
                targetVersion: targetVersion);
            if (result.Success)
            {
                // Kept in a static field so the shutdown launch can confirm that the file still
                // holds this session's test request.
                if (result.TestUpdate is not null)
                    _scheduledTestUpdate = result.TestUpdate;
                // Removes any earlier result, so the next load does not report an outcome that
                // belongs to a previous update.
                UpdaterFileOps.TryDelete(GetResultPath(updaterRoot));
            }

            return result;
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:schedule",
                "error",
                "Unable to write update request.",
                ex.ToString());
            return new ScheduleResult
            {
                Success = false,
                Scheduled = false,
                RequiresExit = false,
                Error = ex.Message,
            };
        }
    }

    /// <summary>
    /// Writes a plain install request without first looking for an existing one, replacing whatever
    /// file is at the path.
    /// </summary>
    internal static void WriteInstallRequestAtPath(string requestPath, UpdateTrigger trigger, int rhinoMajorVersion)
    {
        lock (UpdateRequestGate)
        {
            WriteInstallRequestAtPathLocked(requestPath, trigger, rhinoMajorVersion, null);
        }
    }

    internal static bool HasExistingInstallRequestAtPath(string requestPath)
    {
        lock (UpdateRequestGate)
        {
            return HasExistingInstallRequestAtPathLocked(requestPath);
        }
    }

    /// <summary>
    /// Core of scheduling with the settings reader, the process reader and a pre-lock callback
    /// injectable. The version-pin check is repeated because this method can be called without
    /// going through ScheduleUpdate.
    /// </summary>
    internal static ScheduleResult SchedulePreparedUpdateAtPath(
        string requestPath,
        UpdateTrigger trigger,
        int rhinoMajorVersion,
        Func<bool?>? automaticUpdatesEnabledReader = null,
        Action? beforeRequestTransition = null,
        string? targetVersion = null,
        Func<bool?>? otherRhinoProcessesReader = null)
    {
        targetVersion = targetVersion?.Trim();
        if (targetVersion is not null
            && (trigger != UpdateTrigger.Manual || !PluginUpdateTarget.IsValid(targetVersion)))
        {
            return FailedScheduleResult("A manual update with an exact published version (without build metadata) is required.");
        }
        // Runs before the lock is taken, so a caller can change the file or state just ahead of
        // the locked check.
        beforeRequestTransition?.Invoke();

        lock (UpdateRequestGate)
        {
            if (targetVersion is not null)
            {
                var sessionError = PluginUpdateTarget.GetSessionError(otherRhinoProcessesReader ?? ReadOtherRhinoProcessesRunning);
                if (sessionError is not null)
                    return FailedScheduleResult(sessionError);
            }
            if (HasExistingInstallRequestAtPathLocked(requestPath))
                return ExistingUpdateResult(targetVersion);

            // Manual requests skip the settings. For Automatic, a reader that throws or returns
            // null yields "unavailable", false yields "disabled", and only true goes on to write.
            if (trigger == UpdateTrigger.Automatic)
            {
                bool? automatic;
                try
                {
                    automatic = (automaticUpdatesEnabledReader ?? ReadAutomaticUpdatesEnabled)();
                }
                catch
                {
                    automatic = null;
                }
                if (!automatic.HasValue)
                    return FailedScheduleResult("Automatic plugin update settings are unavailable.");
                if (!automatic.Value)
                    return FailedScheduleResult("Automatic plugin updates are disabled.");
            }

            // Path.GetDirectoryName returns null for a root path; the current directory "." is
            // used then.
            Directory.CreateDirectory(Path.GetDirectoryName(requestPath) ?? ".");
            // The result is built first and its TestUpdate is filled from the write, so it is
            // non-null only for a version-pinned request.
            var result = ScheduledResult(targetVersion);
            result.TestUpdate = WriteInstallRequestAtPathLocked(
                requestPath,
                trigger,
                rhinoMajorVersion,
                targetVersion);
            return result;
        }
    }

    /// <summary>
    /// Each call creates a new request id, a GUID in "N" format (32 hex digits, no hyphens). The
    /// action depends only on whether a version is pinned. The returned PluginUpdateTarget ties the
    /// path, id and version together so later checks can tell whether the file still holds this
    /// request.
    /// </summary>
    private static PluginUpdateTarget? WriteInstallRequestAtPathLocked(
        string requestPath,
        UpdateTrigger trigger,
        int rhinoMajorVersion,
        string? targetVersion = null)
    {
        var request = new UpdateRequest
        {
            SchemaVersion = 2,
            RequestId = Guid.NewGuid().ToString("N"),
            PackageName = PackageName,
            SourceUrl = SourceUrl,
            CreatedUtc = DateTime.UtcNow,
            RhinoMajorVersion = rhinoMajorVersion,
            Action = targetVersion is null ? ActionInstallAndCleanup : ActionInstallVersionAndCleanup,
            TargetVersion = targetVersion,
            Trigger = trigger == UpdateTrigger.Automatic ? "automatic" : "manual",
        };

        UpdaterFileOps.WriteJsonAtomic(requestPath, request);
        return targetVersion is null ? null : new PluginUpdateTarget(requestPath, request.RequestId, targetVersion);
    }

    /// <summary>
    /// Returns true only when the file parses as a JSON object whose Action property, matched by
    /// name case-insensitively, is one of the two install actions. A cleanup_only request returns
    /// false, so scheduling replaces it. Any read or parse error also returns false, so an
    /// unreadable file is treated as absent and overwritten.
    /// </summary>
    private static bool HasExistingInstallRequestAtPathLocked(string requestPath)
    {
        try
        {
            if (!File.Exists(requestPath))
                return false;

            using var request = JsonDocument.Parse(File.ReadAllText(requestPath, Encoding.UTF8));
            return request.RootElement.ValueKind == JsonValueKind.Object
                && TryGetRequestProperty(request.RootElement, nameof(UpdateRequest.Action), out var action)
                && (IsNormalizedRequestValue(action, ActionInstallAndCleanup)
                    || IsNormalizedRequestValue(action, ActionInstallVersionAndCleanup));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps a failed settings read to null, which SchedulePreparedUpdateAtPath reports as "settings
    /// unavailable" rather than as "disabled".
    /// </summary>
    private static bool? ReadAutomaticUpdatesEnabled() =>
        !AutomaticUpdateSettings.TryGetEnabled(out var enabled)
            ? null
            : enabled;

    /// <summary>
    /// When a request already exists, a plain update reports success with the usual message, so
    /// asking again is harmless. A version test fails instead, so it cannot stack onto an unrelated
    /// pending request.
    /// </summary>
    private static ScheduleResult ExistingUpdateResult(string? targetVersion) =>
        targetVersion is null
            ? new ScheduleResult
            {
                Success = true,
                Scheduled = true,
                RequiresExit = true,
                Message = "RhinoBanana will update after you close all Rhino windows.",
            }
            : FailedScheduleResult("An update is already scheduled. Finish that update before scheduling a version test.");

    /// <summary>
    /// Both paths set RequiresExit, because the updater only runs once Rhino shuts down.
    /// </summary>
    private static ScheduleResult ScheduledResult(string? targetVersion = null) =>
        new()
        {
            Success = true,
            Scheduled = true,
            RequiresExit = true,
            Message = targetVersion is null
                ? "RhinoBanana will update after you close all Rhino windows."
                : $"RhinoBanana will update to {targetVersion} after you close this Rhino session. Keep all other Rhino instances closed until the updater finishes.",
        };

    /// <summary>
    /// The single failure shape shared by the validation paths.
    /// </summary>
    private static ScheduleResult FailedScheduleResult(string error) =>
        new()
        {
            Success = false,
            Scheduled = false,
            RequiresExit = false,
            Error = error,
        };

    /// <summary>
    /// True only for an unpinned install request triggered automatically. Manual, version-pinned
    /// and cleanup requests return false, and so does invalid JSON. Example: {"action":"
    /// INSTALL_AND_CLEANUP ","trigger":"Automatic"} returns true, because names and values match
    /// case-insensitively and values are trimmed.
    /// </summary>
    internal static bool IsAutomaticInstallRequest(string json)
    {
        try
        {
            using var request = JsonDocument.Parse(json);
            return request.RootElement.ValueKind == JsonValueKind.Object
                && TryGetRequestProperty(request.RootElement, nameof(UpdateRequest.Action), out var action)
                && TryGetRequestProperty(request.RootElement, nameof(UpdateRequest.Trigger), out var trigger)
                && IsNormalizedRequestValue(action, ActionInstallAndCleanup)
                && IsNormalizedRequestValue(trigger, "automatic");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Convenience overload that discards the cancelled request, for callers that never restore it.
    /// </summary>
    internal static bool TryCancelAutomaticPendingUpdate(out string? error) =>
        TryCancelAutomaticPendingUpdate(out CancelledAutomaticUpdateRequest? _, out error);

    /// <summary>
    /// Resolves the request path and delegates. If the folder cannot be resolved, this reports an
    /// error instead of "nothing to cancel".
    /// </summary>
    internal static bool TryCancelAutomaticPendingUpdate(
        out CancelledAutomaticUpdateRequest? cancelledRequest,
        out string? error)
    {
        cancelledRequest = null;
        error = null;
        if (!TryGetUpdaterRoot(out var updaterRoot, out _))
        {
            error = "Unable to resolve the pending plugin update request.";
            return false;
        }

        return TryCancelAutomaticRequestAtPath(
            GetRequestPath(updaterRoot),
            out cancelledRequest,
            out error);
    }

    internal static bool TryCancelAutomaticRequestAtPath(string requestPath, out string? error) =>
        TryCancelAutomaticRequestAtPath(requestPath, out CancelledAutomaticUpdateRequest? _, out error);

    /// <summary>
    /// Compare-and-delete: read the file, check that it is an automatic install request, read it
    /// again, and delete only if the text is unchanged. True with a null cancelledRequest means
    /// nothing was cancelled: the file was missing, was not automatic, or changed between the
    /// reads. Only an actual delete fills cancelledRequest, which restoring needs.
    /// </summary>
    internal static bool TryCancelAutomaticRequestAtPath(
        string requestPath,
        out CancelledAutomaticUpdateRequest? cancelledRequest,
        out string? error)
    {
        cancelledRequest = null;
        error = null;

        lock (UpdateRequestGate)
        {
            try
            {
                // Unreadable (as opposed to missing) is a failure, because the file may still hold
                // an automatic request.
                if (!TryReadRequestJson(requestPath, out var json, out var missing))
                {
                    error = "Unable to cancel the automatic plugin update.";
                    return false;
                }
                if (missing)
                    return true;
                // Manual and version-pinned requests are left in place and reported as success;
                // this method only cancels automatic updates.
                if (!IsAutomaticInstallRequest(json!))
                    return true;

                BeforeAutomaticRequestDeleteForTests?.Invoke(requestPath);

                if (!TryReadRequestJson(requestPath, out var currentJson, out missing))
                {
                    error = "Unable to cancel the automatic plugin update.";
                    return false;
                }
                if (missing)
                    return true;
                // The file was replaced between the reads, for example by a manual request. It is
                // left alone and the call still reports success.
                if (!string.Equals(json, currentJson, StringComparison.Ordinal))
                    return true;

                if (UpdaterFileOps.TryDelete(requestPath))
                {
                    // Keeps the exact text that was deleted, so a restore writes back the same
                    // request with the same id.
                    cancelledRequest = new CancelledAutomaticUpdateRequest(json!);
                    return true;
                }

                error = "Unable to cancel the automatic plugin update.";
                return false;
            }
            catch
            {
                error = "Unable to cancel the automatic plugin update.";
                return false;
            }
        }
    }

    /// <summary>
    /// Restores a request removed by TryCancelAutomaticPendingUpdate. A null argument and an
    /// unresolved folder give the same error.
    /// </summary>
    internal static bool TryRestoreAutomaticPendingUpdate(
        CancelledAutomaticUpdateRequest cancelledRequest,
        out string? error)
    {
        error = null;
        if (cancelledRequest is null
            || !TryGetUpdaterRoot(out var updaterRoot, out _))
        {
            error = "Unable to restore the pending automatic plugin update request.";
            return false;
        }

        return TryRestoreAutomaticRequestAtPath(
            GetRequestPath(updaterRoot),
            cancelledRequest,
            out error);
    }

    internal static bool TryRestoreAutomaticRequestAtPath(
        string requestPath,
        CancelledAutomaticUpdateRequest cancelledRequest,
        out string? error)
    {
        error = null;
        if (cancelledRequest is null)
        {
            error = "Unable to restore the pending automatic plugin update request.";
            return false;
        }

        lock (UpdateRequestGate)
        {
            // Success depends entirely on TryWriteTextIfMissing's return value; false is reported
            // as a failed restore.
            if (UpdaterFileOps.TryWriteTextIfMissing(requestPath, cancelledRequest.Json))
                return true;

            error = "Unable to restore the pending automatic plugin update request.";
            return false;
        }
    }

    /// <summary>
    /// Called at shutdown and never throws out. It first checks version-test rules, may write a
    /// cleanup-only request when none exists, stays pending while other Rhino instances run, stages
    /// the binary again, then starts it.
    /// </summary>
    internal static void LaunchPendingUpdateOnShutdown()
    {
        // Without an updater folder there is no request to launch, so it returns without output.
        if (!TryGetUpdaterRoot(out var updaterRoot, out var rootError))
            return;

        var requestPath = GetRequestPath(updaterRoot);
        // This session scheduled a version test. The request must still be the same one, and the
        // session check must pass again before launch.
        if (_scheduledTestUpdate is not null)
        {
            var scheduledTargetError = _scheduledTestUpdate.GetRequestError()
                ?? PluginUpdateTarget.GetSessionError(ReadOtherRhinoProcessesRunning);
            if (scheduledTargetError is not null)
            {
                RhinoApp.WriteLine($"RhinoBanana test update failed: {scheduledTargetError}");
                return;
            }
        }
        else if (PluginUpdateTarget.IsPendingAtPath(requestPath))
        {
            RhinoApp.WriteLine("RhinoBanana test update failed: only the Rhino session that scheduled this test may launch it. See testing-beta-updates.md for recovery.");
            return;
        }
        // With no request, a cleanup-only request may be written. Existence is checked again
        // because that step writes nothing when cleanup isn't needed or fails.
        if (!File.Exists(requestPath))
        {
            TryScheduleCleanupOnlyIfNeeded(updaterRoot);
            if (!File.Exists(requestPath))
                return;
        }

        // Other Rhino instances leave the request pending for a later shutdown. If the check
        // itself fails, the launch goes ahead, with a console note when an error message exists.
        if (TryHasOtherRhinoProcessesRunning(out var hasOtherRhinoProcesses, out var processCheckError))
        {
            if (hasOtherRhinoProcesses)
            {
                RhinoApp.WriteLine("RhinoBanana updater: other Rhino instances still running; leaving scheduled update pending.");
                return;
            }
        }
        else if (!string.IsNullOrWhiteSpace(processCheckError))
        {
            RhinoApp.WriteLine($"RhinoBanana updater: unable to confirm whether other Rhino instances are running; proceeding with launch. {processCheckError}");
        }

        // Staged again at shutdown, not only relied on from load or schedule time.
        if (!TryStageUpdaterBinary(updaterRoot, out var stagedBinary, out var stageError))
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:launch",
                "error",
                "Unable to stage updater binary during shutdown.",
                stageError,
                metadata: new { failureCategory = ClassifyUpdaterStageFailure(stageError), duringShutdown = true });
            RhinoApp.WriteLine($"RhinoBanana updater: unable to stage updater binary: {stageError}");
            return;
        }

        try
        {
            var resultPath = GetResultPath(updaterRoot);
            var logPath = GetLogPath(updaterRoot);
            // The current process id is handed to the updater as --parent-pid.
            var parentPid = Process.GetCurrentProcess().Id;
            var args = BuildArgs(requestPath, resultPath, logPath, parentPid);
            var psi = UpdaterLaunchHost.CreateDefaultProcessStartInfo(stagedBinary, args, updaterRoot);
            // A label that goes into launch diagnostics, changed only when a visible start info
            // replaces the default.
            var launchMode = "background";

            if (ShouldPreferVisibleUpdaterLaunchForRhinoLaunch())
            {
                if (UpdaterLaunchHost.TryCreateVisibleProcessStartInfo(updaterRoot, stagedBinary, args, out var visiblePsi, out var visibleStartError)
                    && visiblePsi is not null)
                {
                    psi = visiblePsi;
                    launchMode = "visible";
                }
                else if (!string.IsNullOrWhiteSpace(visibleStartError))
                {
                    RhinoApp.WriteLine($"RhinoBanana updater: visible launch unavailable; falling back to background start. {visibleStartError}");
                }
            }

            // The request id only labels incident entries; it is null when the file cannot be
            // read. Passing the test target makes TryStartUpdaterProcess validate it once more
            // just before starting.
            if (TryStartUpdaterProcess(
                    ReadScheduledRequestIdSafely(requestPath),
                    psi,
                    launchMode,
                    stagedBinary,
                    out var startReturnedNull,
                    out var startError,
                    testUpdate: _scheduledTestUpdate))
            {
                RhinoApp.WriteLine("RhinoBanana updater: scheduled update process started.");
            }
            else if (startReturnedNull)
            {
                RhinoApp.WriteLine("RhinoBanana updater: failed to start update process.");
            }
            else
            {
                RhinoApp.WriteLine($"RhinoBanana updater: failed launching updater process: {startError!.Message}");
            }
        }
        catch (Exception ex)
        {
            int? processError = ex is System.ComponentModel.Win32Exception win32Exception
                ? win32Exception.NativeErrorCode
                : null;
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:launch",
                "error",
                "Failed launching updater process.",
                ex.ToString(),
                metadata: new { failureCategory = ClassifyUpdaterLaunchFailure(ex), processError, duringShutdown = true });
            RhinoApp.WriteLine($"RhinoBanana updater: failed launching updater process: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a launch exception to an incident category. Example: a Win32Exception with code 740
    /// gives "elevation-required"; codes 5, 225 or 226 give "access-denied-or-antivirus"; any other
    /// code, or any other exception type, gives "process-start-failed".
    /// </summary>
    internal static string ClassifyUpdaterLaunchFailure(Exception exception) =>
        exception is System.ComponentModel.Win32Exception win32
            ? win32.NativeErrorCode switch
            {
                5 or 225 or 226 => "access-denied-or-antivirus",
                740 => "elevation-required",
                _ => "process-start-failed"
            }
            : "process-start-failed";

    /// <summary>
    /// A case-insensitive substring test on the staging error. A null error becomes an empty string
    /// and is classed "staging-failed".
    /// </summary>
    internal static string ClassifyUpdaterStageFailure(string? error) =>
        (error ?? string.Empty).IndexOf(
            "Bundled updater not found.",
            StringComparison.OrdinalIgnoreCase) >= 0
                ? "missing-binary"
                : "staging-failed";

    /// <summary>
    /// Returns false, so LaunchPendingUpdateOnShutdown keeps the background start info.
    /// </summary>
    internal static bool ShouldPreferVisibleUpdaterLaunchForRhinoLaunch()
    {
        return false;
    }

    /// <summary>
    /// Reads the result file on load, matching property names case-insensitively. A success or a
    /// failure each produces an incident, a notification and a console line. The finally block
    /// deletes the file in every case, including parse errors and a JSON null, so a result is
    /// reported at most once.
    /// </summary>
    internal static void ConsumeUpdateResultOnLoad()
    {
        if (!TryGetUpdaterRoot(out var updaterRoot, out _))
            return;

        var resultPath = GetResultPath(updaterRoot);
        if (!File.Exists(resultPath))
            return;

        try
        {
            var json = File.ReadAllText(resultPath, Encoding.UTF8);
            var result = JsonSerializer.Deserialize<UpdateResult>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            if (result is not null)
            {
                if (result.Success)
                {
                    IncidentSpool.AppendUpdaterIncident(
                        "plugin-update:result",
                        "info",
                        $"RhinoBanana updated successfully to {result.InstalledVersion ?? "latest"}.",
                        metadata: new { installedVersion = result.InstalledVersion, success = true });
                    SetPendingUpdateNotification(new PendingUpdateNotification
                    {
                        Success = true,
                        Message = $"RhinoBanana updated successfully to {result.InstalledVersion ?? "latest"}.",
                        InstalledVersion = result.InstalledVersion,
                    });
                    RhinoApp.WriteLine($"RhinoBanana updater: update completed successfully. Installed {result.InstalledVersion ?? "latest"}.");
                }
                else
                {
                    // Error is preferred. Message is the fallback and defaults to an empty string,
                    // not null.
                    var failureDetail = result.Error ?? result.Message;
                    IncidentSpool.AppendUpdaterIncident(
                        "plugin-update:result",
                        "error",
                        "RhinoBanana update failed.",
                        failureDetail,
                        metadata: new { installedVersion = result.InstalledVersion, success = false });
                    SetPendingUpdateNotification(new PendingUpdateNotification
                    {
                        Success = false,
                        Message = "RhinoBanana update failed.",
                        Error = failureDetail,
                    });
                    RhinoApp.WriteLine($"RhinoBanana updater: update failed. {failureDetail}");
                }
            }
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:result",
                "error",
                "Unable to read updater result.",
                ex.ToString());
            RhinoApp.WriteLine($"RhinoBanana updater: unable to read updater result: {ex.Message}");
        }
        finally
        {
            UpdaterFileOps.TryDelete(resultPath);
        }
    }

    /// <summary>
    /// Take-and-clear: the first caller gets the notification and every later call returns null
    /// until a new one is set.
    /// </summary>
    internal static PendingUpdateNotification? ConsumePendingUpdateNotification()
    {
        lock (PendingUpdateResultGate)
        {
            var result = _pendingUpdateNotification;
            _pendingUpdateNotification = null;
            return result;
        }
    }

    /// <summary>
    /// Checks for a notification without clearing it.
    /// </summary>
    internal static bool HasPendingUpdateNotification()
    {
        lock (PendingUpdateResultGate)
        {
            return _pendingUpdateNotification is not null;
        }
    }

    /// <summary>
    /// Replaces any notification not yet consumed; only the latest one is kept.
    /// </summary>
    internal static void SetPendingUpdateNotification(PendingUpdateNotification notification)
    {
        lock (PendingUpdateResultGate)
        {
            _pendingUpdateNotification = notification;
        }
    }

    /// <summary>
    /// Stages the updater only when the staged binary is missing. Failures are logged as warnings,
    /// so plugin load continues.
    /// </summary>
    internal static void EnsureUpdaterStagedOnLoad()
    {
        if (!TryGetUpdaterRoot(out var updaterRoot, out var rootError))
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:stage",
                "warning",
                "Unable to resolve updater folder on load.",
                rootError);
            RhinoApp.WriteLine($"RhinoBanana updater: unable to resolve updater folder: {rootError}");
            return;
        }

        try
        {
            if (File.Exists(UpdaterBinaryStager.GetStagedUpdaterBinaryPath(updaterRoot)))
                return;

            if (!TryStageUpdaterBinary(updaterRoot, out _, out var stageError))
            {
                IncidentSpool.AppendUpdaterIncident(
                    "plugin-update:stage",
                    "warning",
                    "Unable to pre-stage updater binary on load.",
                    stageError);
                RhinoApp.WriteLine($"RhinoBanana updater: unable to pre-stage updater binary: {stageError}");
            }
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendUpdaterIncident(
                "plugin-update:stage",
                "warning",
                "Unable to pre-stage updater binary on load.",
                ex.ToString());
            RhinoApp.WriteLine($"RhinoBanana updater: unable to pre-stage updater binary: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: "--request &lt;quoted path&gt; --result &lt;quoted path&gt; --log &lt;quoted
    /// path&gt; --parent-pid 1234". Paths are quoted by QuoteArg; the pid is written bare.
    /// </summary>
    private static string BuildArgs(string requestPath, string resultPath, string logPath, int parentPid) =>
        $"--request {UpdaterFileOps.QuoteArg(requestPath)} " +
        $"--result {UpdaterFileOps.QuoteArg(resultPath)} " +
        $"--log {UpdaterFileOps.QuoteArg(logPath)} " +
        $"--parent-pid {parentPid}";

    /// <summary>
    /// Three outcomes: true when a process started; false with processStartError when test
    /// validation failed or the start call threw; false with processStartReturnedNull when the
    /// start call returned null. Only the last two cases that reach the start call write a launch
    /// incident. The spool and process reader can be injected.
    /// </summary>
    internal static bool TryStartUpdaterProcess(
        string? requestId,
        ProcessStartInfo psi,
        string launchMode,
        string stagedBinary,
        out bool processStartReturnedNull,
        out Exception? processStartError,
        IncidentSpoolService? incidentSpool = null,
        PluginUpdateTarget? testUpdate = null,
        Func<bool?>? otherRhinoProcessesReader = null)
    {
        var spool = incidentSpool ?? IncidentSpool.Production;
        processStartReturnedNull = false;
        processStartError = null;
        // The test request is re-validated here, before any process starts, so a replaced request
        // or a newly opened Rhino instance stops the launch.
        if (testUpdate is not null)
        {
            var sessionError = testUpdate.GetRequestError()
                ?? PluginUpdateTarget.GetSessionError(otherRhinoProcessesReader ?? ReadOtherRhinoProcessesRunning);
            if (sessionError is not null)
            {
                processStartError = new InvalidOperationException(sessionError);
                return false;
            }
        }
        // Captured before the start so the diagnostics show the binary's state at launch time.
        var stagedBinaryExists = File.Exists(stagedBinary);
        var stagedBinaryExecutable = IsStagedBinaryExecutable(stagedBinary);
        Exception? startCallError = null;
        Process? process = null;
        try
        {
            // The exception is captured rather than rethrown so an incident can be written with
            // the staged-binary facts.
            process = UpdaterLaunchHost.Start(psi);
        }
        catch (Exception ex)
        {
            process = null;
            startCallError = ex;
        }

        if (startCallError is not null)
        {
            processStartError = startCallError;
            spool.AppendUpdaterLaunchIncident(
                requestId,
                UpdaterLaunchDiagnostics.Create(
                    stage: "process_start",
                    launchMode: launchMode,
                    exception: startCallError,
                    stagedBinaryExists: stagedBinaryExists,
                    stagedBinaryExecutable: stagedBinaryExecutable));
            return false;
        }

        if (process is not null)
        {
            // Only the handle is released. The updater keeps running and this method does not wait
            // for it.
            process.Dispose();
            return true;
        }

        processStartReturnedNull = true;
        spool.AppendUpdaterLaunchIncident(
            requestId,
            UpdaterLaunchDiagnostics.CreateNullProcess(
                launchMode,
                stagedBinaryExists,
                stagedBinaryExecutable));
        return false;
    }

    /// <summary>
    /// Returns null for a missing file, invalid JSON or an empty id. The value only labels
    /// diagnostics.
    /// </summary>
    internal static string? ReadScheduledRequestIdSafely(string requestPath)
    {
        try
        {
            var request = JsonSerializer.Deserialize<UpdateRequest>(File.ReadAllText(requestPath));
            return string.IsNullOrEmpty(request?.RequestId) ? null : request!.RequestId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On Windows the file only has to exist. Elsewhere, any user, group or other execute bit
    /// counts. Example: mode 0644 gives false and 0744 gives true. Any error gives false.
    /// </summary>
    private static bool IsStagedBinaryExecutable(string stagedBinary)
    {
        try
        {
            if (!File.Exists(stagedBinary))
                return false;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return true;

#pragma warning disable CA1416
            var mode = File.GetUnixFileMode(stagedBinary);
#pragma warning restore CA1416
            var executableBits = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
            return (mode & executableBits) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back to 8 when RhinoApp.Version cannot be read.
    /// </summary>
    private static int GetRhinoMajorVersion()
    {
        try
        {
            return RhinoApp.Version.Major;
        }
        catch
        {
            return 8;
        }
    }

    private static bool TryGetUpdaterRoot(out string updaterRoot, out string error) =>
        UpdaterPathResolver.TryGetUpdaterRoot(AppRootFolderName, UpdaterFolderName, out updaterRoot, out error);

    private static string GetRequestPath(string updaterRoot) =>
        UpdaterPathResolver.GetRequestPath(updaterRoot, RequestFileName);

    /// <summary>
    /// Matches property names case-insensitively. If several names differ only by case, the first
    /// in document order wins.
    /// </summary>
    private static bool TryGetRequestProperty(JsonElement request, string name, out JsonElement value)
    {
        foreach (var property in request.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;

            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Three outcomes: true with the text; true with missing when the file or its folder is not
    /// found; false for any other read error, such as denied access.
    /// </summary>
    private static bool TryReadRequestJson(string requestPath, out string? json, out bool missing)
    {
        json = null;
        missing = false;

        try
        {
            json = File.ReadAllText(requestPath, Encoding.UTF8);
            return true;
        }
        catch (FileNotFoundException)
        {
            missing = true;
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            missing = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The value must be a JSON string. A number, null or object never matches, even if its text
    /// would.
    /// </summary>
    private static bool IsNormalizedRequestValue(JsonElement value, string expected) =>
        value.ValueKind == JsonValueKind.String
        && string.Equals(value.GetString()?.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    private static string GetResultPath(string updaterRoot) =>
        UpdaterPathResolver.GetResultPath(updaterRoot, ResultFileName);

    private static string GetLogPath(string updaterRoot) =>
        UpdaterPathResolver.GetLogPath(updaterRoot, LogFileName);

    /// <summary>
    /// Runs under the request lock. A cleanup_only request is written only when the package root
    /// resolves and holds more than one version folder; for example, two folders write one request
    /// and one folder writes none. PreferredKeepVersion comes from the manifest and may be null.
    /// Failures are logged and reported, not thrown.
    /// </summary>
    private static void TryScheduleCleanupOnlyIfNeeded(string updaterRoot)
    {
        lock (UpdateRequestGate)
        {
            try
            {
                var rhinoMajorVersion = GetRhinoMajorVersion();
                if (!TryGetPackageRoot(rhinoMajorVersion, out var packageRoot))
                    return;

                var versionDirs = GetVersionDirectories(packageRoot);
                if (versionDirs.Length <= 1)
                    return;

                var request = new UpdateRequest
                {
                    SchemaVersion = 2,
                    RequestId = Guid.NewGuid().ToString("N"),
                    PackageName = PackageName,
                    RhinoMajorVersion = rhinoMajorVersion,
                    SourceUrl = SourceUrl,
                    CreatedUtc = DateTime.UtcNow,
                    Action = ActionCleanupOnly,
                    PreferredKeepVersion = TryReadManifestKeepVersion(packageRoot),
                };

                var requestPath = GetRequestPath(updaterRoot);
                UpdaterFileOps.WriteJsonAtomic(requestPath, request);
                RhinoApp.WriteLine("RhinoBanana updater: duplicate versions detected; scheduled cleanup on shutdown.");
            }
            catch (Exception ex)
            {
                IncidentSpool.AppendUpdaterIncident(
                    "plugin-update:cleanup",
                    "warning",
                    "Unable to schedule cleanup-only updater request.",
                    ex.ToString());
                RhinoApp.WriteLine($"RhinoBanana updater: unable to schedule cleanup-only request: {ex.Message}");
            }
        }
    }

    private static bool TryGetPackageRoot(int rhinoMajorVersion, out string packageRoot) =>
        UpdaterPathResolver.TryGetPackageRoot(rhinoMajorVersion, PackageName, out packageRoot);

    private static string[] GetVersionDirectories(string packageRoot) =>
        UpdaterPathResolver.GetVersionDirectories(packageRoot);

    private static string? TryReadManifestKeepVersion(string packageRoot) =>
        UpdaterPathResolver.TryReadManifestKeepVersion(packageRoot);

    private static bool TryStageUpdaterBinary(
        string updaterRoot,
        out string stagedPath,
        out string error)
    {
        return UpdaterBinaryStager.TryStageUpdaterBinary(updaterRoot, out stagedPath, out error);
    }

    /// <summary>
    /// Scans snapshots for any process other than the current id whose name equals the current
    /// process name, "Rhino" or "Rhinoceros", ignoring case. A blank current name returns false.
    /// Example: current (100, "Rhino") with entries (100, "Rhino") and (200, "rhino") returns true
    /// because of 200. Default entries have a null name and never match.
    /// </summary>
    internal static bool HasOtherRhinoProcess(
        int currentProcessId,
        string? currentProcessName,
        IEnumerable<ProcessSnapshotItem> processes)
    {
        if (string.IsNullOrWhiteSpace(currentProcessName))
            return false;

        foreach (var process in processes)
        {
            if (process.ProcessId == currentProcessId)
                continue;

            if (string.Equals(process.ProcessName, currentProcessName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(process.ProcessName, "Rhino", StringComparison.OrdinalIgnoreCase)
                || string.Equals(process.ProcessName, "Rhinoceros", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// On macOS the check goes through PluginUpdateTarget.ReadOtherMacRhinoProcesses. Elsewhere the
    /// process scan is used, and null means the scan failed.
    /// </summary>
    private static bool? ReadOtherRhinoProcessesRunning() =>
        !RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? TryHasOtherRhinoProcessesRunning(out var running, out _) ? running : null
            : PluginUpdateTarget.ReadOtherMacRhinoProcesses();

    /// <summary>
    /// Builds snapshots of all processes and tests them. Any process other than id 0 whose name
    /// cannot be read fails the whole check with an error, instead of being skipped.
    /// </summary>
    private static bool TryHasOtherRhinoProcessesRunning(
        out bool hasOtherRhinoProcesses,
        out string? error)
    {
        hasOtherRhinoProcesses = false;
        error = null;

        try
        {
            using var current = Process.GetCurrentProcess();
            var currentProcessName = current.ProcessName;
            if (string.IsNullOrWhiteSpace(currentProcessName))
            {
                error = "Unable to identify the current Rhino process.";
                return false;
            }

            var processes = Process.GetProcesses();
            try
            {
                var snapshots = new ProcessSnapshotItem[processes.Length];
                for (var i = 0; i < processes.Length; i++)
                {
                    var process = processes[i];
                    // Id 0 entries stay as default snapshots, whose null name never matches in
                    // HasOtherRhinoProcess.
                    if (process.Id == 0)
                    {
                        snapshots[i] = default;
                        continue;
                    }

                    string? processName = null;
                    try
                    {
                        // A failed name read is swallowed here and caught by the blank-name check
                        // below.
                        processName = process.ProcessName;
                    }
                    catch
                    {
                    }
                    if (string.IsNullOrWhiteSpace(processName))
                    {
                        error = "Unable to identify every process in the Rhino session check.";
                        return false;
                    }

                    snapshots[i] = new ProcessSnapshotItem(process.Id, processName);
                }

                hasOtherRhinoProcesses = HasOtherRhinoProcess(current.Id, currentProcessName, snapshots);
                return true;
            }
            finally
            {
                // Every Process object is disposed, including when the loop returns early.
                foreach (var process in processes)
                    process.Dispose();
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// RequiresExit is true whenever an update is scheduled or already pending, because the updater
    /// only launches at shutdown. TestUpdate is set only for version-pinned requests.
    /// </summary>
    internal sealed class ScheduleResult
    {
        public bool Success { get; set; }
        public bool Scheduled { get; set; }
        public bool RequiresExit { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? Error { get; set; }
        internal PluginUpdateTarget? TestUpdate { get; set; }
    }

    /// <summary>
    /// Holds the deleted request's exact text for TryRestoreAutomaticRequestAtPath.
    /// </summary>
    internal sealed class CancelledAutomaticUpdateRequest
    {
        internal CancelledAutomaticUpdateRequest(string json)
        {
            Json = json;
        }

        internal string Json { get; }
    }

    internal sealed class PendingUpdateNotification
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? Error { get; set; }
        public string? InstalledVersion { get; set; }
    }

    /// <summary>
    /// A plain id and name pair, so HasOtherRhinoProcess can be called with constructed data
    /// instead of live Process objects.
    /// </summary>
    internal readonly struct ProcessSnapshotItem
    {
        internal ProcessSnapshotItem(int processId, string processName)
        {
            ProcessId = processId;
            ProcessName = processName;
        }

        internal int ProcessId { get; }
        internal string ProcessName { get; }
    }

    /// <summary>
    /// Serialized shape of the request file. TargetVersion is left out when null, so an unpinned
    /// request has no target version property at all.
    /// </summary>
    private sealed class UpdateRequest
    {
        public int SchemaVersion { get; set; }
        public string RequestId { get; set; } = string.Empty;
        public string PackageName { get; set; } = string.Empty;
        public int RhinoMajorVersion { get; set; }
        public string SourceUrl { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public string Action { get; set; } = "install_and_cleanup";
        public string? Trigger { get; set; }
        public string? PreferredKeepVersion { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? TargetVersion { get; set; }
    }

    /// <summary>
    /// Read from the result file with case-insensitive property names.
    /// </summary>
    private sealed class UpdateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? Error { get; set; }
        public string? InstalledVersion { get; set; }
    }

    /// <summary>
    /// Written into the request as the strings "automatic" or "manual", not as these numbers.
    /// </summary>
    internal enum UpdateTrigger
    {
        Automatic = 0,
        Manual = 1,
    }
}
