/*
 * Serves the texture material library over the web API. GetLibraryJsonAsync loads the local
 * manifest, builds texture assets from it and maps each one into a MaterialLibraryAsset inside a
 * JSON data envelope. ExecuteActionJsonAsync picks a handler by action name. "installFromStorage"
 * goes to the base class's generic installer, set up with texture-specific callbacks and messages.
 * createMaterial and assignMaterial go to the injected MaterialLibraryActionService, and
 * WrapActionResult turns its results into data or error envelopes. File requests go to the base
 * file handler, with AppDataPath resolvers and a filter that admits only common web image types.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Web.Api.MaterialLibrary;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class MaterialLibraryEndpoint : LibraryCatalogEndpointBase<MaterialLibraryActionRequest>
{
    /// <summary>
    /// Handles createMaterial and assignMaterial. The constructor rejects null, so this field is
    /// never null afterwards.
    /// </summary>
    private readonly MaterialLibraryActionService _actions;

    /// <summary>
    /// The two strings passed to the base are the list path and the file path for this library.
    /// </summary>
    internal MaterialLibraryEndpoint(MaterialLibraryActionService actions)
        : base("/api/material-library", "/api/material-library/file")
    {
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
    }

    protected override System.Threading.Tasks.Task<byte[]> GetLibraryJsonAsync(System.Threading.CancellationToken token)
    {
        // Cancellation is checked only once, before any work. The rest of the method runs
        // synchronously, and its result is returned through Task.FromResult.
        token.ThrowIfCancellationRequested();

        // A manifest that fails to load is not reported as an error envelope. The caller gets a
        // data envelope with an empty version, no assets and the load message in Error, or an
        // empty string if there is no message.
        if (!MaterialLibraryCatalog.TryLoadManifest(out MaterialLibraryManifest manifest, out string? loadError))
        {
            return System.Threading.Tasks.Task.FromResult(ApiEndpointBase.JsonDataEnvelopeBytes(
                new MaterialLibraryListResponse
                {
                    InstalledVersion = string.Empty,
                    Assets = new System.Collections.Generic.List<MaterialLibraryAsset>(),
                    Error = loadError ?? string.Empty
                }));
        }

        // Failing after the manifest has loaded is treated differently from a missing manifest: it
        // produces an error envelope with code material_library_read_failed and a fallback
        // message.
        if (!MaterialLibraryCatalog.TryBuildTextureAssets(manifest, out var assets, out string? buildError))
        {
            return System.Threading.Tasks.Task.FromResult(ApiEndpointBase.JsonErrorEnvelopeBytes(
                "material_library_read_failed",
                buildError ?? "Unable to read texture library."));
        }

        // Both InstalledVersion and ManifestVersion come from PackVersion. InstalledVersion
        // becomes an empty string when PackVersion is null, but ManifestVersion stays null. Tags
        // are copied into a new list, and null tags stay null.
        var response = new MaterialLibraryListResponse
        {
            InstalledVersion = manifest.PackVersion ?? string.Empty,
            Library = manifest.Library,
            ManifestVersion = manifest.PackVersion,
            Assets = assets
                .Select(asset => new MaterialLibraryAsset
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    Category = asset.Category,
                    Tags = asset.Tags?.ToList(),
                    Description = asset.Description,
                    Size = asset.Size,
                    PreviewPath = asset.PreviewPath,
                    TexturePath = asset.TexturePath
                })
                .ToList()
        };

        return System.Threading.Tasks.Task.FromResult(ApiEndpointBase.JsonDataEnvelopeBytes(response));
    }

    protected override async System.Threading.Tasks.Task<byte[]> ExecuteActionJsonAsync(MaterialLibraryActionRequest request, System.Threading.CancellationToken token)
    {
        // A null request is replaced by an empty one. Its Action is then empty, so it falls
        // through to the unsupported_action error instead of throwing.
        MaterialLibraryActionRequest safeRequest = request ?? new MaterialLibraryActionRequest();
        // The action is trimmed and compared ignoring case, so " CreateMaterial " matches
        // createMaterial.
        string action = (safeRequest.Action ?? string.Empty).Trim();
        if (string.Equals(action, "installFromStorage", StringComparison.OrdinalIgnoreCase))
        {
            return await InstallLibraryFromStorageJsonAsync(safeRequest, token).ConfigureAwait(false);
        }
        if (string.Equals(action, "createMaterial", StringComparison.OrdinalIgnoreCase))
        {
            return WrapActionResult(await _actions.CreateMaterialAsync(safeRequest, token).ConfigureAwait(false));
        }
        if (string.Equals(action, "assignMaterial", StringComparison.OrdinalIgnoreCase))
        {
            return WrapActionResult(await _actions.AssignMaterialAsync(safeRequest, token).ConfigureAwait(false));
        }

        // Any other action, including an empty one, gets this error envelope.
        return ApiEndpointBase.JsonErrorEnvelopeBytes("unsupported_action", "Unsupported action.");
    }

    /// <summary>
    /// Sets up the shared installer for textures: the asset prefix "textures", the bucket and id
    /// token taken from the request, and the material archive installer. The version callback reads
    /// PackVersion and falls back to an empty string. The count callback returns 0 when the
    /// manifest or its asset list is null.
    /// </summary>
    private static Task<byte[]> InstallLibraryFromStorageJsonAsync(MaterialLibraryActionRequest request, CancellationToken token)
    {
        return InstallLibraryFromStorageJsonAsync<MaterialLibraryManifest>(
            assetPrefix: "textures",
            bucketUrl: request.StorageBucket,
            idToken: request.IdToken,
            archiveInstaller: MaterialLibraryInstaller.InstallFromArchiveBytes,
            getPackVersion: manifest => manifest?.PackVersion ?? string.Empty,
            getAssetCount: manifest => manifest?.Assets?.Count ?? 0,
            buildSuccessData: (installedVersion, manifestVersion, remoteVersion, remotePath, assetCount) =>
                new MaterialLibraryActionResponse
                {
                    InstalledVersion = installedVersion,
                    ManifestVersion = manifestVersion,
                    RemoteVersion = remoteVersion,
                    RemotePath = remotePath,
                    AssetCount = assetCount
                },
            missingReleaseMessageFallback: "Unable to resolve latest texture release.",
            installFailureFallback: "Unable to install texture library.",
            token: token);
    }

    protected override System.Threading.Tasks.Task HandleLibraryFileAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        // The lambdas turn AppDataPath's out-parameter methods into (found, path) tuples and throw
        // away their error outputs. Only content types that ContentTypeProvider.IsCommonWebImage
        // accepts are admitted.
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
            isAllowedContentType: ContentTypeProvider.IsCommonWebImage);
    }

    private static byte[] WrapActionResult(ApiActionResult<MaterialLibraryActionResponse> result)
    {
        // A successful result with null Data still returns an empty response object, so the data
        // envelope always holds an object.
        if (result.Success)
        {
            return ApiEndpointBase.JsonDataEnvelopeBytes(result.Data ?? new MaterialLibraryActionResponse());
        }

        // Failures pass the service's code, message and details straight into the error envelope.
        return ApiEndpointBase.JsonErrorEnvelopeBytes(result.ErrorCode, result.ErrorMessage, result.ErrorDetails);
    }
}
