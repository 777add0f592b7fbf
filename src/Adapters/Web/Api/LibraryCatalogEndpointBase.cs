/*
 * Shared base for library catalog endpoints that routes requests by path. The library route serves
 * catalog JSON on GET and runs a JSON action on POST. The library file route serves files on GET,
 * and any other path gets 404. Subclasses supply the two route strings and the three abstract
 * handlers. They can also call two static helpers: one downloads the latest release archive from a
 * storage bucket and installs it through a caller-supplied installer, and the other serves one
 * asset file after path resolution, root containment and content type checks.
 */
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web.Api.LibraryInstall;
using RhinoBanana.Adapters.Storage;
using RhinoBanana.Services;
using System.Text.Json;

namespace RhinoBanana.Adapters.Web.Api;

internal abstract class LibraryCatalogEndpointBase<TActionRequest> : ApiEndpointBase
    where TActionRequest : class, new()
{
    /// <summary>
    /// Metadata downloads are capped at 2 MiB, which is 2,097,152 bytes.
    /// </summary>
    private const int MaxLatestMetadataBytes = 2 * 1024 * 1024;
    private const int MaxLibraryArchiveBytes = 512 * 1024 * 1024;
    private readonly string _libraryRoute;
    private readonly string _libraryFileRoute;

    protected LibraryCatalogEndpointBase(string libraryRoute, string libraryFileRoute)
    {
        _libraryRoute = libraryRoute;
        _libraryFileRoute = libraryFileRoute;
    }

    protected abstract Task<byte[]> GetLibraryJsonAsync(CancellationToken token);
    protected abstract Task<byte[]> ExecuteActionJsonAsync(TActionRequest request, CancellationToken token);
    protected abstract Task HandleLibraryFileAsync(Stream stream, HttpRequest request, CancellationToken token);

    protected sealed override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        // Routes match case-insensitively on the exact path only, so any other path under this
        // endpoint yields 404.
        if (string.Equals(request.Path, _libraryRoute, StringComparison.OrdinalIgnoreCase))
        {
            if (request.IsGet)
            {
                var json = await GetLibraryJsonAsync(token).ConfigureAwait(false);
                await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
                return;
            }
            if (request.IsPost)
            {
                var maxBytes = RhinoBanana.Services.AppConstantsProvider.Current.WebServer.MaxInboundBytes;
                var body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxBytes, token)
                    .ConfigureAwait(false);
                // The action body is read under the server's inbound size limit and deserialized
                // to TActionRequest before the subclass runs it. Its JSON result is sent as 200
                // whatever it contains.
                var actionRequest = DeserializeJsonBody<TActionRequest>(body);
                var responseJson = await ExecuteActionJsonAsync(actionRequest, token).ConfigureAwait(false);
                await HttpResponseWriter
                    .WriteResponseAsync(stream, 200, "OK", responseJson, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
                return;
            }

            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        if (string.Equals(request.Path, _libraryFileRoute, StringComparison.OrdinalIgnoreCase))
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
                return;
            }

            await HandleLibraryFileAsync(stream, request, token).ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
    }

    /// <summary>
    /// Failures are returned as JSON error envelopes in the byte result rather than thrown, with
    /// codes for missing credentials, failed release resolution and failed install. The caller's
    /// fallback messages are used when no error text is supplied.
    /// </summary>
    protected static async Task<byte[]> InstallLibraryFromStorageJsonAsync<TManifest>(
        string assetPrefix,
        string bucketUrl,
        string idToken,
        Func<byte[], (bool Success, TManifest? Manifest, string? Error)> archiveInstaller,
        Func<TManifest, string?> getPackVersion,
        Func<TManifest, int> getAssetCount,
        Func<string, string?, string, string, int, object> buildSuccessData,
        string missingReleaseMessageFallback,
        string installFailureFallback,
        CancellationToken token)
        where TManifest : class
    {
        var bucket = (bucketUrl ?? "").Trim();
        var trimmedIdToken = (idToken ?? "").Trim();
        // Bucket and token are trimmed first, so whitespace-only values count as missing and no
        // download is attempted.
        if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(trimmedIdToken))
        {
            return JsonErrorEnvelopeBytes(
                "missing_credentials",
                "Storage bucket and Firebase auth token are required.");
        }

        var resolver = new FirebaseStorageLatestReleaseResolver();
        // Math.Max keeps the archive limit at 512 MiB or more; an inbound limit above that raises
        // it.
        var archiveMaxBytes = Math.Max(RhinoBanana.Services.AppConstantsProvider.Current.WebServer.MaxInboundBytes,
            MaxLibraryArchiveBytes);
        var latest = await resolver.DownloadLatestArchiveAsync(
                assetPrefix,
                bucket,
                trimmedIdToken,
                MaxLatestMetadataBytes,
                archiveMaxBytes,
                token)
            .ConfigureAwait(false);
        if (!latest.Ok)
        {
            return JsonErrorEnvelopeBytes(
                "resolve_latest_release_failed",
                latest.Error ?? missingReleaseMessageFallback);
        }

        var install = archiveInstaller(latest.ArchiveBytes);
        if (!install.Success)
        {
            return JsonErrorEnvelopeBytes(
                "install_failed",
                install.Error ?? installFailureFallback);
        }

        // A successful install is taken to carry a manifest. The trimmed pack version is passed
        // twice to buildSuccessData, followed by the resolved release version, its path and the
        // asset count.
        var selectedManifest = install.Manifest!;
        var version = (getPackVersion(selectedManifest) ?? "").Trim();
        var assetCount = getAssetCount(selectedManifest);
        var successPayload = buildSuccessData(version, version, latest.Version, latest.Path, assetCount);
        return JsonDataEnvelopeBytes(successPayload);
    }

    /// <summary>
    /// Checks run in this order: the path parameter is present and non-blank, it resolves to an
    /// absolute path, the assets root is available, the file lies inside that root and exists, and
    /// the caller allows its content type. An unavailable root gives 500, a disallowed type gives
    /// 415, and every other failure gives 404.
    /// </summary>
    protected static async Task HandleLibraryFileRequestAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token,
        Func<string, (bool ok, string absolutePath)> tryResolveAppRelativePath,
        Func<(bool ok, string rootPath)> tryGetAssetsRoot,
        Func<string, bool> isAllowedContentType)
    {
        var hasPath = QueryStringParser.TryGet(request.RawPath, "path", out var requestedPath);
        if (!hasPath)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        var assetPathRaw = (requestedPath ?? "").Trim();
        if (assetPathRaw.Length == 0)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        var resolvedAssetPath = tryResolveAppRelativePath(assetPathRaw);
        if (!resolvedAssetPath.ok || string.IsNullOrWhiteSpace(resolvedAssetPath.absolutePath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        var libraryRoot = tryGetAssetsRoot();
        if (!libraryRoot.ok || string.IsNullOrWhiteSpace(libraryRoot.rootPath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 500, "Internal Server Error", "").ConfigureAwait(false);
            return;
        }

        if (!PathGuard.IsWithinRoot(libraryRoot.rootPath, resolvedAssetPath.absolutePath) ||
            !File.Exists(resolvedAssetPath.absolutePath))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "").ConfigureAwait(false);
            return;
        }

        // The content type comes from the file extension alone, and the file is read fully into
        // memory only after isAllowedContentType accepts it.
        var contentType = ContentTypeProvider.GetContentType(Path.GetExtension(resolvedAssetPath.absolutePath));

        if (!isAllowedContentType(contentType))
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 415, "Unsupported Media Type", "").ConfigureAwait(false);
            return;
        }

        var bytes = await AsyncFile.ReadAllBytesAsync(resolvedAssetPath.absolutePath, token).ConfigureAwait(false);
        await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", bytes, contentType).ConfigureAwait(false);
    }
}
