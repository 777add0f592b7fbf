/*
 * Saves a batch of file sources into Rhino's current output folder, resolving one source strategy
 * per entry and turning each per-file failure into a warning instead of an exception. Calls that
 * carry the same trimmed request id share one in-flight save through a static dictionary of Lazy
 * tasks. Successful responses with at least one file are cached for 15 minutes, up to 256 entries,
 * and handed out as copies. When any warning occurs, a summary is written to the incident spool
 * and the Rhino command line. All dedup and cache state is static, so it spans every instance of
 * this service.
 */
using System.Collections.Concurrent;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles;

internal sealed class SaveFilesService
{
    private const int CompletedRequestCacheLimit = 256;
    private static readonly TimeSpan CompletedRequestCacheTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Keys are compared ordinally, so request ids that differ only in letter case are treated as
    /// different requests.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<SaveFilesResponse>>> InFlightByRequestId = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, CachedSaveFilesResponse> CompletedByRequestId = new(StringComparer.Ordinal);
    /// <summary>
    /// Order matters: the first strategy whose CanHandle accepts a source is used, and the direct
    /// strategy is checked last.
    /// </summary>
    private readonly IReadOnlyList<ISaveFilesSourceStrategy> _strategies;

    internal SaveFilesService()
    {
        var remoteDownloadClient = new SaveFilesRemoteDownloadClient();
        _strategies = new ISaveFilesSourceStrategy[]
        {
            new SaveFilesDataUrlSourceStrategy(),
            new SaveFilesFileUriSourceStrategy(),
            new SaveFilesRemoteUrlSourceStrategy(remoteDownloadClient),
            new SaveFilesDirectSourceStrategy()
        };
    }

    internal async Task<SaveFilesResponse> SaveAsync(string[] files, string? promptTitle, string? requestId, string? authHeader, CancellationToken token)
    {
        var normalizedRequestId = NormalizeRequestId(requestId);
        // With no usable id there is no sharing and no caching, and the raw requestId is passed on
        // unchanged.
        if (string.IsNullOrWhiteSpace(normalizedRequestId))
        {
            return await SaveCoreAsync(files, promptTitle, requestId, authHeader, token).ConfigureAwait(false);
        }

        if (TryGetCompletedResponse(normalizedRequestId, out var completedResponse))
        {
            return completedResponse!;
        }

        // ExecutionAndPublication makes the save run at most once per Lazy, even when several
        // waiters read Value. The token captured here belongs to the caller whose Lazy is stored.
        var owner = new Lazy<Task<SaveFilesResponse>>(
            () => SaveCoreAsync(files, promptTitle, normalizedRequestId, authHeader, token),
            LazyThreadSafetyMode.ExecutionAndPublication);
        // If another call with this id is already in flight, GetOrAdd returns that entry, and this
        // caller's owner is discarded without ever running.
        var entry = InFlightByRequestId.GetOrAdd(normalizedRequestId, owner);

        try
        {
            // WaitAsync lets each caller stop waiting on its own token without cancelling the
            // shared task that other waiters are using.
            var response = await WaitAsyncCompat(entry.Value, token).ConfigureAwait(false);
            CacheCompletedResponseIfSuccess(normalizedRequestId, response);
            return response;
        }
        finally
        {
            // Only the caller whose Lazy was stored removes the entry, so callers that joined it
            // cannot drop it early. A later call with the same id then either hits the completed
            // cache or runs a fresh save.
            if (ReferenceEquals(entry, owner))
            {
                InFlightByRequestId.TryRemove(normalizedRequestId, out _);
            }
        }
    }

    private ISaveFilesSourceStrategy ResolveStrategy(string source)
    {
        var strategy = _strategies.FirstOrDefault(candidate => candidate.CanHandle(source));
        if (strategy is not null)
        {
            return strategy;
        }

        // SaveCoreAsync catches this exception and records its message as a warning for that file.
        throw new InvalidOperationException("Unsupported file source format.");
    }

    private async Task<SaveFilesResponse> SaveCoreAsync(string[] files, string? promptTitle, string? requestId, string? authHeader, CancellationToken token)
    {
        if (files == null || files.Length == 0)
        {
            // An empty batch counts as success, but it is never cached because its Files array is
            // empty.
            return new SaveFilesResponse(true, Array.Empty<string>(), Array.Empty<string>(), null);
        }

        // The output folder is read on the Rhino thread. A blank value fails the whole request
        // before any file is attempted.
        var outputDir = await RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => RhinoOutputDirectoryResolver.ReadSnapshot().OutputDir).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(outputDir))
        {
            return new SaveFilesResponse(false, Array.Empty<string>(), Array.Empty<string>(), "Please select output folder for the model.");
        }

        Directory.CreateDirectory(outputDir);
        // One context is shared by every file, so all entries get the same timestamp, sanitized
        // title, byte limit and token.
        var context = new SaveFilesExecutionContext(
            outputDir,
            SaveFilesNaming.SanitizePromptTitle(promptTitle),
            requestId,
            DateTime.Now,
            authHeader,
            Services.AppConstantsProvider.Current.WebServer.MaxInboundBytes,
            token);
        var savedPaths = new List<string>(files.Length);
        var warnings = new List<string>();
        var failureKinds = new List<string>();

        for (var i = 0; i < files.Length; i++)
        {
            var file = files[i];
            // Blank entries are skipped silently but still counted in files.Length. For example,
            // with 3 entries where one is blank, one is saved and one throws, FailedCount is 3 - 1
            // = 2.
            if (string.IsNullOrWhiteSpace(file))
            {
                continue;
            }

            try
            {
                var strategy = ResolveStrategy(file);
                var saved = await strategy.SaveAsync(file, context).ConfigureAwait(false);
                // A strategy that returns a blank path is counted neither as saved nor as a
                // warning.
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    savedPaths.Add(saved);
                }
            }
            catch (Exception ex)
            {
                warnings.Add(ex.Message);
                if (ex is SaveFilesRemoteDownloadFailureException remoteFailure && !string.IsNullOrWhiteSpace(remoteFailure.FailureKind))
                {
                    failureKinds.Add(remoteFailure.FailureKind);
                }
            }
        }

        var incident = BuildFailureIncidentSummary(
            files.Length,
            savedPaths.Count,
            warnings,
            requestId,
            failureKinds);
        if (incident is not null)
        {
            IncidentSpool.AppendHostIncident(
                "save-files",
                incident.Severity,
                incident.Message,
                null,
                incident.Metadata);
            Rhino.RhinoApp.WriteLine($"RhinoBanana: {incident.Message} failed={incident.Metadata.FailedCount} saved={incident.Metadata.SavedCount}");
        }

        // The response fails only when nothing was saved, and then the first warning becomes
        // Error. Partial success returns Success true together with its warnings.
        if (savedPaths.Count == 0)
        {
            var error = warnings.Count > 0 ? warnings[0] : "No files could be saved.";
            return new SaveFilesResponse(false, Array.Empty<string>(), warnings.ToArray(), error);
        }

        return new SaveFilesResponse(true, savedPaths.ToArray(), warnings.ToArray(), null);
    }

    private static string? NormalizeRequestId(string? requestId)
    {
        var trimmed = (requestId ?? string.Empty).Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    internal static FailureIncidentSummary? BuildFailureIncidentSummary(
        int totalFiles,
        int savedCount,
        IReadOnlyList<string>? warnings,
        string? requestId,
        IReadOnlyList<string>? failureKinds = null)
    {
        // Without warnings no incident is built, even if blank entries were skipped.
        if (warnings is null || warnings.Count == 0)
        {
            return null;
        }

        // Math.Max keeps the count from going negative. Severity is "error" only when nothing at
        // all was saved.
        var failedCount = Math.Max(0, totalFiles - savedCount);
        var severity = savedCount == 0 ? "error" : "warning";
        // Keeps up to five distinct, non-blank messages in first-seen order. Failure kinds are
        // filtered the same way.
        var samples = warnings
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        var kinds = (failureKinds ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToArray();

        var metadata = new FailureIncidentMetadata(
            totalFiles,
            savedCount,
            failedCount,
            NormalizeRequestId(requestId),
            samples,
            kinds);

        return new FailureIncidentSummary(
            severity,
            "One or more files failed to save.",
            metadata);
    }

    private static bool TryGetCompletedResponse(string requestId, out SaveFilesResponse? response)
    {
        response = null;
        if (!CompletedByRequestId.TryGetValue(requestId, out var cached))
        {
            return false;
        }

        // Expired entries are removed lazily on read, so an expired id is treated as a cache miss.
        if (DateTimeOffset.UtcNow - cached.CreatedAt > CompletedRequestCacheTtl)
        {
            CompletedByRequestId.TryRemove(requestId, out _);
            return false;
        }

        // Returning copies of the arrays stops a caller's changes from reaching the cached
        // response.
        response = CloneResponse(cached.Response);
        return true;
    }

    private static void CacheCompletedResponseIfSuccess(string requestId, SaveFilesResponse response)
    {
        // Failed or empty responses are never cached, so a retry with the same id runs the save
        // again.
        if (!response.Success || response.Files.Length == 0)
        {
            return;
        }

        var cloned = CloneResponse(response);
        CompletedByRequestId[requestId] = new CachedSaveFilesResponse(cloned, DateTimeOffset.UtcNow);
        PruneCompletedCacheIfNeeded();
    }

    private static SaveFilesResponse CloneResponse(SaveFilesResponse response)
    {
        return new SaveFilesResponse(
            response.Success,
            response.Files.ToArray(),
            response.Warnings.ToArray(),
            response.Error);
    }

    private static void PruneCompletedCacheIfNeeded()
    {
        // Pruning starts only above 256 entries. It first drops expired entries, then the oldest
        // by CreatedAt. For example, 260 fresh entries give removeCount 4, so the four oldest are
        // removed.
        if (CompletedByRequestId.Count <= CompletedRequestCacheLimit)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var entry in CompletedByRequestId)
        {
            if (now - entry.Value.CreatedAt > CompletedRequestCacheTtl)
            {
                _ = CompletedByRequestId.TryRemove(entry.Key, out _);
            }
        }

        if (CompletedByRequestId.Count <= CompletedRequestCacheLimit)
        {
            return;
        }

        var removeCount = CompletedByRequestId.Count - CompletedRequestCacheLimit;
        if (removeCount <= 0)
        {
            return;
        }

        var oldest = CompletedByRequestId
            .OrderBy(pair => pair.Value.CreatedAt)
            .Take(removeCount)
            .ToArray();
        for (var i = 0; i < oldest.Length; i++)
        {
            _ = CompletedByRequestId.TryRemove(oldest[i].Key, out _);
        }
    }

    /// <summary>
    /// WaitAsync cancels only this wait. The underlying task keeps running.
    /// </summary>
    private static async Task<T> WaitAsyncCompat<T>(Task<T> task, CancellationToken token)
    {
        return await task.WaitAsync(token).ConfigureAwait(false);
    }

    internal sealed record FailureIncidentMetadata(
        int TotalFiles,
        int SavedCount,
        int FailedCount,
        string? RequestId,
        string[] WarningSamples,
        string[] FailureKinds);

    internal sealed record FailureIncidentSummary(
        string Severity,
        string Message,
        FailureIncidentMetadata Metadata);

    /// <summary>
    /// CreatedAt is in UTC and drives both the TTL check and the oldest-first pruning.
    /// </summary>
    private sealed record CachedSaveFilesResponse(
        SaveFilesResponse Response,
        DateTimeOffset CreatedAt);
}
