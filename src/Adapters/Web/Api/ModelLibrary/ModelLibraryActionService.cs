/*
 * Inserts one model-library asset into the active Rhino document for a web API request.
 * InsertAssetAsync loads the manifest through ModelLibraryCatalog and resolves the requested
 * asset. It turns the asset's first file entry into an absolute path under the assets root, checks
 * that the file exists, and then runs the insertion on the Rhino thread through RhinoThreadHelper.
 * Each failing step logs elapsed time against one request-wide timer and returns a Fail result
 * with the code "insert_asset_failed". Only the insertion result decides between Ok and Fail at
 * the end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api.ModelLibrary;

internal sealed class ModelLibraryActionService
{
    /// <summary>
    /// Cancellation is checked only here, at entry. The token is not passed to the manifest load or
    /// to the Rhino-thread call, so once past this line the request runs to completion.
    /// </summary>
    internal async Task<ApiActionResult<ModelLibraryActionResponse>> InsertAssetAsync(ModelLibraryActionRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var totalTimer = ModelAssetInsertionLog.StartTimer();

        // Both the return value and a null manifest are checked, so a success that yields no
        // manifest still fails here. The manifest's own error text is preferred over the fallback.
        if (!ModelLibraryCatalog.TryLoadManifest(out var manifest, out var manifestError) || manifest == null)
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (manifest)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                manifestError ?? "3D asset library is not installed.");
        }

        if (!manifest.TryResolveModelAsset(request.AssetId, out var targetAsset, out var resolveError) || targetAsset == null)
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (asset lookup)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                resolveError ?? "Model asset not found.");
        }

        // This is the same root the manifest was read from. Manifest file paths are relative to
        // it, since the installer puts the manifest and a "models" folder side by side there.
        if (!AppDataPath.TryGetAssetsRoot(out var modelsRoot, out var rootError))
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (models root)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                rootError ?? "Model library folder unavailable.");
        }

        // These two checks repeat rules that TryResolveModelAsset already enforces on the first
        // file entry.
        if (targetAsset.Files == null || targetAsset.Files.Count == 0)
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (file entry)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                "Model asset has no file entry.");
        }

        // Only the first file entry is inserted, and any further entries are ignored here.
        var modelPath = (targetAsset.Files[0].Path ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (file path)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                "Model asset file path is missing.");
        }

        // Manifest paths use forward slashes because ModelLibraryManifestFile.Normalize converts
        // backslashes. They are mapped to the platform separator before combining.
        var relativeModelPath = modelPath.Replace('/', Path.DirectorySeparatorChar);
        string fullModelPath;
        try
        {
            // GetFullPath collapses "." and ".." segments, so PathGuard.IsWithinRoot is given the
            // real target. For example, "models/../../x.3dm" resolves to a folder above the assets
            // root. GetFullPath throws on malformed paths, and the catch handles that.
            fullModelPath = Path.GetFullPath(Path.Combine(modelsRoot!, relativeModelPath));
        }
        catch (Exception ex)
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (path resolve)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                "Unable to resolve model file path: " + ex.Message);
        }

        // A path outside the root and a missing file produce the same error message.
        if (!PathGuard.IsWithinRoot(modelsRoot!, fullModelPath) || !File.Exists(fullModelPath))
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (file missing)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                "Model file is missing on disk.");
        }

        (bool ok, int insertedCount, string? message) insertResult;
        var rhinoThreadTimer = ModelAssetInsertionLog.StartTimer();
        try
        {
            // The lambda catches its own exceptions and folds them into the tuple. The outer catch
            // is therefore reached only when dispatching to or awaiting the Rhino thread throws.
            // insertedCount is kept on failure so that partial work can be reported.
            insertResult = await RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
            {
                var activeDoc = RhinoDoc.ActiveDoc!;
                try
                {
                    if (ModelAssetInsertionSupport.InsertModelAssetInteractive(
                            activeDoc,
                            targetAsset,
                            fullModelPath,
                            out var insertedCount,
                            out var message))
                    {
                        return (true, insertedCount, message);
                    }

                    return (false, insertedCount, message);
                }
                catch (Exception ex)
                {
                    ModelAssetInsertionLog.Warn("Unhandled exception during model asset insertion", ex);
                    return (false, 0, "Unable to insert model asset: " + ex.Message);
                }
            }).ConfigureAwait(false);
            // This timer covers only the Rhino-thread call, and it is logged only when that call
            // returns without throwing.
            ModelAssetInsertionLog.DebugElapsed(rhinoThreadTimer, "Model asset insertion Rhino UI thread");
        }
        catch (Exception ex)
        {
            ModelAssetInsertionLog.Warn("Unable to run model asset insertion on Rhino UI thread", ex);
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (Rhino thread)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                "Unable to insert model asset: " + ex.Message);
        }

        // On failure the inserted count is still attached as extra data, and a blank message falls
        // back to a generic text.
        if (!insertResult.ok)
        {
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed");
            ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request failed (insert)");
            return ApiActionResult<ModelLibraryActionResponse>.Fail(
                "insert_asset_failed",
                string.IsNullOrWhiteSpace(insertResult.message) ? "Unable to insert model asset." : insertResult.message!,
                new { insertedCount = insertResult.insertedCount });
        }

        ModelAssetInsertionLog.DebugElapsed(totalTimer, "Model asset insert request completed");
        // A null message becomes an empty string, so a successful response never carries null.
        return ApiActionResult<ModelLibraryActionResponse>.Ok(new ModelLibraryActionResponse
        {
            InsertedCount = insertResult.insertedCount,
            Message = insertResult.message ?? string.Empty
        });
    }
}
