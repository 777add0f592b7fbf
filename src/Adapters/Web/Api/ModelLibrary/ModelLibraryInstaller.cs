/*
 * Installs a model library from archive bytes by swapping it into the assets root.
 * InstallFromArchiveBytes extracts into a temporary folder, named with a new GUID under the app
 * root, and requires a parseable model-manifest.json and a "models" folder there. It then moves
 * any current models folder and manifest aside into a backup folder and moves the incoming ones
 * into place. Boolean flags record each completed move, so if an exception occurs part-way the
 * catch block undoes only those moves and restores the backups.
 */
using System;
using System.IO;
using System.Text;

namespace RhinoBanana.Adapters.Web.Api.ModelLibrary;

internal static class ModelLibraryInstaller
{
    private const string ManifestFileName = "model-manifest.json";
    private const string ModelsFolderName = "models";

    /// <summary>
    /// Returns (true, manifest, null) on success, where the manifest is the one parsed from the
    /// incoming archive. Otherwise it returns (false, null, message).
    /// </summary>
    internal static (bool ok, ModelLibraryManifest? manifest, string? error) InstallFromArchiveBytes(byte[] archiveBytes)
    {
        if (archiveBytes == null || archiveBytes.Length == 0)
        {
            return (false, null, "3D asset archive is empty.");
        }

        if (!AppDataPath.TryGetAppRoot(out var appRoot, out var appError))
        {
            return (false, null, appError ?? "Unable to resolve app data folder.");
        }

        if (!AppDataPath.TryGetAssetsRoot(out var modelsRoot, out var rootError))
        {
            return (false, null, rootError ?? "Unable to resolve model library folder.");
        }

        // The app root must exist before the temp and backup folders are created inside it.
        Directory.CreateDirectory(appRoot!);

        // The "N" format gives 32 hex digits without hyphens. Each install therefore gets fresh
        // temp and backup folder names that do not collide with leftovers from an earlier run.
        var tempRoot = Path.Combine(appRoot!, "Assets.models.__incoming-" + Guid.NewGuid().ToString("N"));
        var backupRoot = Path.Combine(appRoot!, "Assets.models.__backup-" + Guid.NewGuid().ToString("N"));
        var targetModelsRoot = Path.Combine(modelsRoot!, ModelsFolderName);
        var targetManifestPath = Path.Combine(modelsRoot!, ManifestFileName);
        var backupModelsRoot = Path.Combine(backupRoot, ModelsFolderName);
        var backupManifestPath = Path.Combine(backupRoot, ManifestFileName);

        // Each flag is set right after its move succeeds. The catch block reads them to undo only
        // the moves that actually happened.
        var movedOldModels = false;
        var movedOldManifest = false;
        var movedIncomingModels = false;
        var movedIncomingManifest = false;

        try
        {
            Directory.CreateDirectory(tempRoot);

            string? extractError;
            using (var stream = new MemoryStream(archiveBytes))
            {
                // Failures returned from here up to the models-folder check only need to delete
                // the temp folder, since nothing in the assets root has been touched yet.
                if (!LibraryInstall.LibraryArchiveExtractor.TryExtractArchiveStream(stream, tempRoot, out extractError))
                {
                    TryDeleteDirectory(tempRoot);
                    return (false, null, extractError ?? "Unable to extract 3D asset archive.");
                }
            }

            var incomingManifestPath = Path.Combine(tempRoot, ManifestFileName);
            if (!File.Exists(incomingManifestPath))
            {
                TryDeleteDirectory(tempRoot);
                return (false, null, "Model manifest is missing from archive.");
            }

            // The manifest is validated before any existing files are moved, so a rejected archive
            // leaves the installed library as it was.
            if (!ModelLibraryManifest.TryParse(File.ReadAllText(incomingManifestPath, Encoding.UTF8), out var manifest, out var manifestError))
            {
                TryDeleteDirectory(tempRoot);
                return (false, null, manifestError ?? "Model manifest is invalid.");
            }

            var incomingModelsRoot = Path.Combine(tempRoot, ModelsFolderName);
            if (!Directory.Exists(incomingModelsRoot))
            {
                TryDeleteDirectory(tempRoot);
                return (false, null, "Model files folder is missing from archive.");
            }

            // The assets root may not exist yet on a first install.
            Directory.CreateDirectory(modelsRoot!);

            // The backup folder is created only when there is something to back up. Both branches
            // may call CreateDirectory, which does nothing when the folder already exists.
            if (Directory.Exists(targetModelsRoot))
            {
                Directory.CreateDirectory(backupRoot);
                Directory.Move(targetModelsRoot, backupModelsRoot);
                movedOldModels = true;
            }

            if (File.Exists(targetManifestPath))
            {
                Directory.CreateDirectory(backupRoot);
                File.Move(targetManifestPath, backupManifestPath);
                movedOldManifest = true;
            }

            // Directory.Move and File.Move throw if the destination exists, so the old items are
            // moved out first to clear these destinations.
            Directory.Move(incomingModelsRoot, targetModelsRoot);
            movedIncomingModels = true;

            File.Move(incomingManifestPath, targetManifestPath);
            movedIncomingManifest = true;

            // The backup is discarded only after both incoming items are in place. If deleting it
            // fails, the folder is left behind silently.
            TryDeleteDirectory(backupRoot);
            TryDeleteDirectory(tempRoot);
            return (true, manifest, null);
        }
        catch (Exception ex)
        {
            // Incoming items are removed first so the restore checks below find the destinations
            // empty. For example, if the manifest move throws, movedIncomingModels is true and
            // movedIncomingManifest is false. The new models folder is then deleted, and the old
            // folder and manifest are moved back.
            if (movedIncomingManifest)
            {
                TryDeleteFile(targetManifestPath);
            }

            if (movedIncomingModels)
            {
                TryDeleteDirectory(targetModelsRoot);
            }

            // A restore happens only when the target is absent and the backup still exists, so a
            // backup never overwrites files that a failed delete left in place.
            if (movedOldManifest && !File.Exists(targetManifestPath) && File.Exists(backupManifestPath))
            {
                TryMoveFile(backupManifestPath, targetManifestPath);
            }

            if (movedOldModels && !Directory.Exists(targetModelsRoot) && Directory.Exists(backupModelsRoot))
            {
                TryMoveDirectory(backupModelsRoot, targetModelsRoot);
            }

            // Only the temp folder is deleted here. The backup folder stays, so old files whose
            // restore failed remain in it.
            TryDeleteDirectory(tempRoot);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Deletes recursively and ignores both a missing folder and any deletion error.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves only when the source exists and the destination does not, and ignores errors, so a
    /// restore never replaces existing content.
    /// </summary>
    private static void TryMoveDirectory(string source, string destination)
    {
        try
        {
            if (Directory.Exists(source) && !Directory.Exists(destination))
            {
                Directory.Move(source, destination);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Follows the same rule as TryMoveDirectory, but for a single file.
    /// </summary>
    private static void TryMoveFile(string source, string destination)
    {
        try
        {
            if (File.Exists(source) && !File.Exists(destination))
            {
                File.Move(source, destination);
            }
        }
        catch
        {
        }
    }
}
