/*
 * Serves the 3D model library over the web API, following the same pattern as the texture library.
 * GetLibraryJsonAsync loads the model manifest, builds model assets and maps each one to a
 * ModelLibraryAsset, copying the prompt, tags, triangle count, bounds, units, format and model
 * path. ExecuteActionJsonAsync accepts "installFromStorage", which goes to the base installer with
 * model-specific callbacks. It also accepts "insertAsset", which goes to the injected
 * ModelLibraryActionService. File requests go to the base file handler, which admits only the
 * model/gltf-binary content type.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Web.Api.ModelLibrary;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class ModelLibraryEndpoint : LibraryCatalogEndpointBase<ModelLibraryActionRequest>
{
    /// <summary>
    /// Handles insertAsset. The constructor rejects null, so this field is never null afterwards.
    /// </summary>
    private readonly ModelLibraryActionService _actions;

    internal ModelLibraryEndpoint(ModelLibraryActionService actions)
        : base("/api/model-library", "/api/model-library/file")
    {
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
    }

    protected override System.Threading.Tasks.Task<byte[]> GetLibraryJsonAsync(System.Threading.CancellationToken token)
    {
        // Cancellation is checked once up front. Everything after it is synchronous and wrapped in
        // Task.FromResult.
        token.ThrowIfCancellationRequested();

        // A manifest that fails to load still gives a data envelope, with an empty version, no
        // assets and the load message in Error, not an error envelope.
        if (!ModelLibraryCatalog.TryLoadManifest(out ModelLibraryManifest manifest, out string? loadError))
        {
            return System.Threading.Tasks.Task.FromResult(ApiEndpointBase.JsonDataEnvelopeBytes(
                new ModelLibraryListResponse
                {
                    InstalledVersion = string.Empty,
                    Assets = new System.Collections.Generic.List<ModelLibraryAsset>(),
                    Error = loadError ?? string.Empty
                }));
        }

        // Failing to build assets from a manifest that did load gives an error envelope with code
        // model_library_read_failed.
        if (!ModelLibraryCatalog.TryBuildModelAssets(manifest, out var assets, out string? buildError))
        {
            return System.Threading.Tasks.Task.FromResult(ApiEndpointBase.JsonErrorEnvelopeBytes(
                "model_library_read_failed",
                buildError ?? "Unable to read model library."));
        }

        // Prompt and Description both get asset.Prompt, so the response never carries a separate
        // description. Tags and BoundsM are copied into new lists, and a null source stays null.
        var response = new ModelLibraryListResponse
        {
            InstalledVersion = manifest.PackVersion ?? string.Empty,
            Library = manifest.Library,
            ManifestVersion = manifest.PackVersion,
            Assets = assets
                .Select(asset => new ModelLibraryAsset
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    Category = asset.Category,
                    Prompt = asset.Prompt,
                    Description = asset.Prompt,
                    Tags = asset.Tags?.ToList(),
                    TriCount = asset.TriCount,
                    BoundsM = asset.BoundsM?.ToList(),
                    Units = asset.Units,
                    Format = asset.Format,
                    ModelPath = asset.ModelPath
                })
                .ToList()
        };

        return System.Threading.Tasks.Task.FromResult(ApiEndpointBase.JsonDataEnvelopeBytes(response));
    }

    protected override async System.Threading.Tasks.Task<byte[]> ExecuteActionJsonAsync(ModelLibraryActionRequest request, System.Threading.CancellationToken token)
    {
        // A null request becomes an empty request whose blank Action ends in the
        // unsupported_action error.
        ModelLibraryActionRequest safeRequest = request ?? new ModelLibraryActionRequest();
        // Matching is done after trimming and ignores case, so "INSERTASSET" reaches
        // InsertAssetAsync.
        string action = (safeRequest.Action ?? string.Empty).Trim();
        if (string.Equals(action, "installFromStorage", StringComparison.OrdinalIgnoreCase))
        {
            return await InstallLibraryFromStorageJsonAsync(safeRequest, token).ConfigureAwait(false);
        }
        if (string.Equals(action, "insertAsset", StringComparison.OrdinalIgnoreCase))
        {
            return WrapActionResult(await _actions.InsertAssetAsync(safeRequest, token).ConfigureAwait(false));
        }

        // Any action other than installFromStorage or insertAsset, including createMaterial, gets
        // this error.
        return ApiEndpointBase.JsonErrorEnvelopeBytes("unsupported_action", "Unsupported action.");
    }

    /// <summary>
    /// Sets up the shared installer for models: the prefix "models", the bucket and id token from
    /// the request, and the model archive installer. Null manifests or asset lists count as version
    /// "" and 0 assets.
    /// </summary>
    private static Task<byte[]> InstallLibraryFromStorageJsonAsync(ModelLibraryActionRequest request, CancellationToken token)
    {
        return InstallLibraryFromStorageJsonAsync<ModelLibraryManifest>(
            assetPrefix: "models",
            bucketUrl: request.StorageBucket,
            idToken: request.IdToken,
            archiveInstaller: ModelLibraryInstaller.InstallFromArchiveBytes,
            getPackVersion: manifest => manifest?.PackVersion ?? string.Empty,
            getAssetCount: manifest => manifest?.Assets?.Count ?? 0,
            buildSuccessData: (installedVersion, manifestVersion, remoteVersion, remotePath, assetCount) =>
                new ModelLibraryActionResponse
                {
                    InstalledVersion = installedVersion,
                    ManifestVersion = manifestVersion,
                    RemoteVersion = remoteVersion,
                    RemotePath = remotePath,
                    AssetCount = assetCount
                },
            missingReleaseMessageFallback: "Unable to resolve latest model release.",
            installFailureFallback: "Unable to install 3D asset library.",
            token: token);
    }

    protected override System.Threading.Tasks.Task HandleLibraryFileAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        // The path lambdas adapt AppDataPath's out-parameter methods into tuples and drop their
        // error outputs.
        return HandleLibraryFileRequestAsync(
            stream,
            request,
            token,
            tryResolveAppRelativePath: path =>
            {
                bool found = AppDataPath.TryResolveAppRelativePath(path, out string resolved, out _);
                return (found, resolved);
            },
            tryGetAssetsRoot: () =>
            {
                bool found = AppDataPath.TryGetAssetsRoot(out string root, out _);
                return (found, root);
            },
            isAllowedContentType: contentType => string.Equals(contentType, "model/gltf-binary", StringComparison.OrdinalIgnoreCase));
    }

    private static byte[] WrapActionResult(ApiActionResult<ModelLibraryActionResponse> result)
    {
        // Null Data on success is replaced by an empty response object. Failures keep the
        // service's code, message and details.
        if (result.Success)
        {
            return ApiEndpointBase.JsonDataEnvelopeBytes(result.Data ?? new ModelLibraryActionResponse());
        }

        return ApiEndpointBase.JsonErrorEnvelopeBytes(result.ErrorCode, result.ErrorMessage, result.ErrorDetails);
    }
}
