/*
 * Downloads a library archive for the "textures" or "models" slot in two phases. First it fetches
 * assets/latest.json from the bucket, trying candidate URLs in order until one succeeds, and reads
 * the slot's version and path from it. Then it builds archive candidate URLs from that path and
 * returns the bytes of the first one that downloads. Each failed candidate is recorded in an
 * aggregated error message. Cancellation of the caller's token is rethrown; every other failure
 * comes back in the returned tuple instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Web.Api.SaveFiles;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api.LibraryInstall
{
  /// <summary>
  /// Resolves library bundle metadata from Firebase Storage and downloads one archive file.
  /// </summary>
  internal sealed class FirebaseStorageLatestReleaseResolver
  {
    /// <summary>
    /// Only the metadata failure message is cut to this length, with an ellipsis appended. The
    /// archive failure message is not truncated.
    /// </summary>
    private const int MaxAggregatedErrorChars = 1600;
    /// <summary>
    /// Shared by both download phases. The second constructor lets a different client be supplied.
    /// </summary>
    private readonly SaveFilesRemoteDownloadClient _downloader;

    internal FirebaseStorageLatestReleaseResolver()
      : this(new SaveFilesRemoteDownloadClient())
    {
    }

    internal FirebaseStorageLatestReleaseResolver(SaveFilesRemoteDownloadClient downloader)
    {
      _downloader = downloader;
    }

    /// <summary>
    /// Ok is true only after an archive download succeeds. When metadata resolved but every archive
    /// candidate failed, Version and Path are still filled in alongside the error.
    /// </summary>
    internal async Task<(bool Ok, string Version, string Path, byte[] ArchiveBytes, string Error)> DownloadLatestArchiveAsync(
      string slot,
      string storageBucket,
      string idToken,
      int maxMetadataBytes,
      int maxArchiveBytes,
      CancellationToken token)
    {
      // For example, " Models " becomes "models". The normalized slot is also the JSON property
      // looked up in latest.json and part of the metadata download label.
      var normalizedSlot = (slot ?? string.Empty).Trim().ToLowerInvariant();
      if (!string.Equals(normalizedSlot, "textures", StringComparison.Ordinal)
          && !string.Equals(normalizedSlot, "models", StringComparison.Ordinal))
      {
        return (false, string.Empty, string.Empty, Array.Empty<byte>(), "Unsupported library slot.");
      }

      var bucket = NormalizeBucket(storageBucket);
      if (string.IsNullOrWhiteSpace(bucket))
      {
        return (false, string.Empty, string.Empty, Array.Empty<byte>(), "Storage bucket is required.");
      }

      if (string.IsNullOrWhiteSpace(idToken))
      {
        return (false, string.Empty, string.Empty, Array.Empty<byte>(), "Firebase auth token is required.");
      }

      // Built once and reused for every metadata and archive request.
      var authHeader = "Bearer " + idToken.Trim();
      // For a non-empty bucket this yields two candidates: the Firebase media URI first, then the
      // path-style storage URI. The object path has no escapes, so it produces just one path
      // variant.
      var latestCandidates = BuildMetadataDownloadCandidates(bucket, "assets/latest.json");
      // hasAuthToken is logged as true unconditionally, because a blank token has already returned
      // above.
      WriteMetadataDebug(
        "libraryInstall.resolveLatestMetadata.start",
        new
        {
          slot = normalizedSlot,
          bucket = storageBucket,
          normalizedBucket = bucket,
          candidates = latestCandidates.Select(candidate => candidate.AbsoluteUri).ToArray(),
          hasAuthToken = true
        });

      byte[]? latestBytes = null;
      var metadataErrors = new List<string>();
      // Candidates are tried in order, and the loop breaks at the first success. latestBytes
      // therefore stays null only if every candidate failed.
      for (var i = 0; i < latestCandidates.Count; i += 1)
      {
        var candidate = latestCandidates[i];
        try
        {
          var metadataDownload = await _downloader
            .DownloadAsync(candidate, authHeader, maxMetadataBytes, token, "library-" + normalizedSlot + "-latest")
            .ConfigureAwait(false);
          latestBytes = metadataDownload.Bytes;
          WriteMetadataDebug(
            "libraryInstall.resolveLatestMetadata.success",
            new
            {
              slot = normalizedSlot,
              candidate = candidate.AbsoluteUri,
              bytes = latestBytes.Length
            });
          break;
        }
        catch (SaveFilesRemoteDownloadFailureException ex)
        {
          // The failure exception carries its own URI, status, auth and transient flags, and they
          // are folded into one line per candidate.
          metadataErrors.Add(DescribeCandidateFailure(ex.Uri, ex));
          WriteMetadataDebug(
            "libraryInstall.resolveLatestMetadata.failed",
            new
            {
              slot = normalizedSlot,
              candidate = ex.Uri.AbsoluteUri,
              status = ex.StatusCode.HasValue ? (int?)ex.StatusCode.Value : null,
              authRelated = ex.IsAuthFailure,
              retryable = ex.Transient,
              details = ex.ResponseSnippet,
              reason = ex.Message
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
          // Only cancellation of the caller's token escapes. An OperationCanceledException from
          // any other source falls to the general catch and counts as a failed candidate.
          throw;
        }
        catch (Exception ex)
        {
          // The general exception has no candidate URI attached, so the log records a null
          // candidate.
          metadataErrors.Add("Metadata candidate failed (retryable=false): " + ex.Message);
          WriteMetadataDebug(
            "libraryInstall.resolveLatestMetadata.failed",
            new
            {
              slot = normalizedSlot,
              candidate = (string)null,
              status = (int?)null,
              authRelated = false,
              retryable = false,
              details = (string)null,
              reason = ex.Message
            });
        }
      }

      if (latestBytes is null)
      {
        return (false, string.Empty, string.Empty, Array.Empty<byte>(), BuildMetadataFailureMessage(metadataErrors, latestCandidates.Count));
      }

      // A downloaded but unusable latest.json ends the call without trying other metadata
      // candidates.
      if (!TryResolveRelease(latestBytes, normalizedSlot, out var releaseVersion, out var releasePath, out var releaseError))
      {
        return (false, string.Empty, string.Empty, Array.Empty<byte>(), releaseError ?? "Invalid latest metadata.");
      }

      var candidates = BuildArchiveDownloadCandidates(bucket, releasePath);
      var errors = new List<string>();
      for (var i = 0; i < candidates.Count; i += 1)
      {
        var candidate = candidates[i];
        try
        {
          // Unlike the metadata request, the archive request passes no label. The first successful
          // candidate returns immediately.
          var download = await _downloader.DownloadAsync(candidate, authHeader, maxArchiveBytes, token).ConfigureAwait(false);
          return (true, releaseVersion, releasePath, download.Bytes, null);
        }
        catch (SaveFilesRemoteDownloadFailureException ex)
        {
          errors.Add(DescribeCandidateFailure(ex.Uri, ex));
          continue;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
          throw;
        }
        catch (Exception ex)
        {
          errors.Add("Archive candidate failed (retryable=false): " + ex.Message);
          continue;
        }
      }

      return (false, releaseVersion, releasePath, Array.Empty<byte>(), $"Unable to download archive. Tried {candidates.Count} candidate URL(s). {string.Join(" | ", errors)}");
    }

    private static Uri BuildStorageMediaUri(string bucket, string objectPath)
    {
      return FirebaseStorageMediaUriBuilder.Build(bucket, objectPath);
    }

    /// <summary>
    /// Builds a path-style URI, escaping each segment separately so the slashes between segments
    /// survive. For example, bucket "b" and "/assets\latest.json" give
    /// "&lt;origin&gt;b/assets/latest.json". The origin is the configured storage origin if set,
    /// otherwise the public storage host.
    /// </summary>
    private static Uri BuildGoogleStorageDownloadUri(string bucket, string objectPath)
    {
      var escapedBucket = Uri.EscapeDataString(bucket);
      var normalized = (objectPath ?? string.Empty).Trim().TrimStart('/').Replace('\\', '/');
      var escapedPath = string.Join("/", normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
      return new Uri(((FirebaseStorageMediaUriBuilder.ConfiguredStorageOrigin?.ToString() ?? "https://storage.googleapis.com/") + escapedBucket + "/" + escapedPath));
    }

    private static string NormalizeBucket(string raw)
    {
      var normalized = (raw ?? string.Empty).Trim();
      if (normalized.StartsWith("gs://", StringComparison.OrdinalIgnoreCase))
      {
        normalized = normalized.Substring("gs://".Length);
      }

      var slashIndex = normalized.IndexOf('/');
      if (slashIndex >= 0)
      {
        normalized = normalized.Substring(0, slashIndex);
      }

      return normalized.Trim();
    }

    /// <summary>
    /// Duplicates are removed by comparing absolute URIs case-insensitively. Order is bucket, then
    /// path variant, then the media URI before the path-style URI. An empty bucket or path yields
    /// an empty list.
    /// </summary>
    private static List<Uri> BuildMetadataDownloadCandidates(string bucket, string objectPath)
    {
      var candidates = new List<Uri>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      void AddUri(Uri uri)
      {
        var key = uri.AbsoluteUri;
        if (!seen.Add(key))
        {
          return;
        }

        candidates.Add(uri);
      }

      var bucketCandidates = BuildBucketVariants(bucket);
      foreach (var bucketCandidate in bucketCandidates)
      {
        foreach (var objectCandidate in BuildObjectPathVariants(objectPath))
        {
          AddUri(BuildStorageMediaUri(bucketCandidate, objectCandidate));
          AddUri(BuildGoogleStorageDownloadUri(bucketCandidate, objectCandidate));
        }
      }

      return candidates;
    }

    /// <summary>
    /// At most one variant is returned. A bucket that normalizes to blank produces no candidates at
    /// all.
    /// </summary>
    private static IEnumerable<string> BuildBucketVariants(string bucket)
    {
      var normalized = NormalizeBucket(bucket);
      if (!string.IsNullOrWhiteSpace(normalized))
      {
        return new[] { normalized };
      }

      return Array.Empty<string>();
    }

    /// <summary>
    /// Returns the raw path plus its unescaped form, deduplicated case-insensitively. For example,
    /// "a%20b.json" yields "a%20b.json" and "a b.json". An unescape failure just leaves the raw
    /// form.
    /// </summary>
    private static IEnumerable<string> BuildObjectPathVariants(string objectPath)
    {
      var raw = (objectPath ?? string.Empty).Trim().TrimStart('/').Replace('\\', '/');
      if (string.IsNullOrWhiteSpace(raw))
      {
        return Array.Empty<string>();
      }

      var variants = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { raw };
      try
      {
        variants.Add(Uri.UnescapeDataString(raw));
      }
      catch
      {
      }

      return variants
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Select(value => value.Trim().TrimStart('/'));
    }

    /// <summary>
    /// Expects a root object of the form {"models": {"version": "1.2", "path": "/dist/m.tar.zst"}},
    /// which here gives version "1.2" and path "dist/m.tar.zst". A non-object root makes
    /// TryGetProperty throw, and invalid JSON makes Parse throw. Both are reported through the
    /// catch as parse errors.
    /// </summary>
    private static bool TryResolveRelease(
      byte[] latestJsonBytes,
      string slot,
      out string version,
      out string path,
      out string error)
    {
      version = null;
      path = null;
      error = null;
      if (latestJsonBytes is null || latestJsonBytes.Length == 0)
      {
        error = "Latest metadata is empty.";
        return false;
      }

      try
      {
        using var jsonDocument = JsonDocument.Parse(latestJsonBytes);
        if (!jsonDocument.RootElement.TryGetProperty(slot, out var slotElement) || slotElement.ValueKind != JsonValueKind.Object)
        {
          error = "Latest metadata is missing '" + slot + "'.";
          return false;
        }

        if (!slotElement.TryGetProperty("version", out var versionElement) || versionElement.ValueKind != JsonValueKind.String)
        {
          error = "Latest metadata '" + slot + ".version' is missing.";
          return false;
        }

        if (!slotElement.TryGetProperty("path", out var pathElement) || pathElement.ValueKind != JsonValueKind.String)
        {
          error = "Latest metadata '" + slot + ".path' is missing.";
          return false;
        }

        version = (versionElement.GetString() ?? string.Empty).Trim();
        path = (pathElement.GetString() ?? string.Empty).Trim().TrimStart('/');
        // Values that are present but blank after trimming are rejected, just like missing ones.
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(path))
        {
          error = "Latest metadata '" + slot + "' is invalid.";
          return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        error = "Unable to parse latest metadata: " + ex.Message;
        return false;
      }
    }

    private static List<Uri> BuildArchiveDownloadCandidates(string defaultBucket, string releasePath)
    {
      var candidates = new List<Uri>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      void AddUri(Uri uri)
      {
        var key = uri.AbsoluteUri;
        if (seen.Contains(key))
        {
          return;
        }

        seen.Add(key);
        candidates.Add(uri);
      }

      var raw = (releasePath ?? string.Empty).Trim();
      if (string.IsNullOrWhiteSpace(raw))
      {
        return candidates;
      }

      if (Uri.TryCreate(raw, UriKind.Absolute, out var absoluteUri) &&
          (string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
      {
        AddUri(absoluteUri);
        return candidates;
      }

      if (raw.StartsWith("gs://", StringComparison.OrdinalIgnoreCase))
      {
        var noScheme = raw.Substring("gs://".Length).Trim();
        var slashIndex = noScheme.IndexOf('/');
        if (slashIndex > 0 && slashIndex < noScheme.Length - 1)
        {
          var bucket = noScheme.Substring(0, slashIndex).Trim();
          var gsObjectPath = noScheme.Substring(slashIndex + 1).Trim().TrimStart('/');
          if (!string.IsNullOrWhiteSpace(bucket) && !string.IsNullOrWhiteSpace(gsObjectPath))
          {
            AddUri(BuildStorageMediaUri(bucket, gsObjectPath));
          }
        }
      }

      // Example: "dist/m.tar.zst" produces, in order, dist/m.tar.zst, m.tar.zst, assets/m.tar.zst
      // and assets/dist/m.tar.zst. "assets/x.zip" produces assets/x.zip, then x.zip.
      var objectPath = raw.Replace('\\', '/').TrimStart('/');
      var objectCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { objectPath };
      try
      {
        objectCandidates.Add(Uri.UnescapeDataString(objectPath));
      }
      catch
      {
      }

      foreach (var candidate in objectCandidates
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Select(value => value.Trim().TrimStart('/'))
        .Where(value => value.Length > 0))
      {
        AddUri(BuildStorageMediaUri(defaultBucket, candidate));
        if (candidate.StartsWith("dist/", StringComparison.OrdinalIgnoreCase))
        {
          var normalized = candidate.Substring("dist/".Length).TrimStart('/');
          if (!string.IsNullOrWhiteSpace(normalized))
          {
            AddUri(BuildStorageMediaUri(defaultBucket, normalized));
            AddUri(BuildStorageMediaUri(defaultBucket, "assets/" + normalized));
          }
        }

        if (!candidate.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
        {
          AddUri(BuildStorageMediaUri(defaultBucket, "assets/" + candidate));
        }
        else
        {
          var trimmed = candidate.Substring("assets/".Length).TrimStart('/');
          if (!string.IsNullOrWhiteSpace(trimmed))
          {
            AddUri(BuildStorageMediaUri(defaultBucket, trimmed));
          }
        }
      }

      return candidates;
    }

    /// <summary>
    /// Formats a failure as "&lt;uri&gt; (status=404, retryable=false, authRelated=false):
    /// &lt;message&gt;". The status shows "n/a" when the exception carries no status code.
    /// </summary>
    private static string DescribeCandidateFailure(
      Uri candidate,
      SaveFilesRemoteDownloadFailureException error)
    {
      var status = error.StatusCode.HasValue ? ((int)error.StatusCode.Value).ToString() : "n/a";
      return $"{candidate.AbsoluteUri} (status={status}, retryable={error.Transient.ToString().ToLowerInvariant()}, authRelated={error.IsAuthFailure.ToString().ToLowerInvariant()}): {error.Message}";
    }

    private static string BuildMetadataFailureMessage(List<string> metadataErrors, int candidateCount)
    {
      // An empty error list happens only when there were no candidates at all, for example when
      // the bucket normalized to blank.
      var all = metadataErrors.Count == 0
        ? "No candidate-specific error details were captured."
        : string.Join(" | ", metadataErrors);
      var message = $"Unable to download latest metadata. Tried {candidateCount} candidate URL(s). {all}";
      if (message.Length > MaxAggregatedErrorChars)
      {
        return message.Substring(0, MaxAggregatedErrorChars) + "…";
      }

      return message;
    }

    /// <summary>
    /// Serialization or logging exceptions are swallowed so that debug output can never change the
    /// download outcome.
    /// </summary>
    private static void WriteMetadataDebug(string context, object metadata)
    {
      try
      {
        DebugLogging.TryWriteApi(
          context,
          "Library metadata fetch",
          JsonSerializer.Serialize(metadata));
      }
      catch
      {
      }
    }
  }
}
