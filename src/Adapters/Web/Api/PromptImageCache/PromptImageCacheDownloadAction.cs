/*
 * Handles prompt-image cache requests that ask for an image to be downloaded from a URL. CanHandle
 * accepts the action "download" or any request with a URL. ExecuteAsync validates the URL and its
 * host, fetches it with a shared HttpClient, and reads the body under the inbound byte limit. It
 * then hands the bytes to PromptImageCacheStore to save.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api.PromptImageCache;

internal sealed class PromptImageCacheDownloadAction : IPromptImageCacheAction
{
    /// <summary>
    /// One static client is shared by all instances. The 30-second timeout bounds each request, and
    /// a timeout surfaces as an exception that the catch below turns into a Fail result.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private readonly PromptImageCacheStore _store;

    internal PromptImageCacheDownloadAction(PromptImageCacheStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Any non-blank URL makes this action claim the request even without the "download" action.
    /// PromptImageCacheService asks this action before the write action.
    /// </summary>
    public bool CanHandle(PromptImageCacheRequest request)
    {
        return string.Equals((request.Action ?? string.Empty).Trim(), "download", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(request.Url);
    }

    public async Task<PromptImageCacheActionResult> ExecuteAsync(PromptImageCacheRequest request, CancellationToken token)
    {
        var sourceUrl = (request.Url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceUrl))
        {
            return PromptImageCacheActionResult.Fail("Missing download URL.");
        }

        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
        {
            return PromptImageCacheActionResult.Fail("Invalid download URL.");
        }

        // A URL on the configured storage origin skips both the https check and the host check
        // below.
        var configuredOrigin = LibraryInstall.FirebaseStorageMediaUriBuilder.IsConfiguredStorageOrigin(uri);
        if (!configuredOrigin && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return PromptImageCacheActionResult.Fail("Download URL must be https.");
        }

        // Only the listed storage hosts or their subdomains, and the storage origin set in
        // RHINOBANANA_STORAGE_URL, are accepted, so a request cannot make the plugin fetch from any other server.
        if (!configuredOrigin && !IsAllowedDownloadHost(uri.Host))
        {
            return PromptImageCacheActionResult.Fail("Unsupported download host.");
        }

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed through the
            // size limiter rather than buffered in full first.
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return PromptImageCacheActionResult.Fail(
                    $"Download failed (HTTP {(int)response.StatusCode}).");
            }

            var maxBytes = Services.AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            var bytes = await HttpContentDownloadLimiter.ReadAllBytesAsync(
                response.Content,
                maxBytes,
                "Image too large.",
                token).ConfigureAwait(false);

            // A MIME type given in the request takes priority over the response's Content-Type
            // header.
            var mimeType = request.MimeType;
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                mimeType = response.Content.Headers.ContentType?.MediaType;
            }

            return await _store.SaveBytesAsync(request, bytes, mimeType, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every exception becomes a Fail result carrying its message, including cancellation,
            // timeout and the limiter's "Image too large." failure.
            return PromptImageCacheActionResult.Fail(ex.Message);
        }
    }

    internal static bool IsAllowedDownloadHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // The host is lowercased once, so the ordinal comparisons in MatchesHost behave
        // case-insensitively.
        var normalizedHost = host.Trim().ToLowerInvariant();
        return MatchesHost(normalizedHost, "firebasestorage.googleapis.com")
            || MatchesHost(normalizedHost, "storage.googleapis.com")
            || MatchesHost(normalizedHost, "firebasestorage.app");
    }

    /// <summary>
    /// Matches the domain itself or any subdomain. The leading dot means "a.storage.googleapis.com"
    /// matches, but "xstorage.googleapis.com", which only shares the trailing letters, does not.
    /// </summary>
    private static bool MatchesHost(string host, string domain)
    {
        return string.Equals(host, domain, StringComparison.Ordinal)
            || host.EndsWith("." + domain, StringComparison.Ordinal);
    }
}
