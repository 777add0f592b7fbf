/*
 * Installs a texture library from archive bytes by extracting into a fresh folder, checking its
 * manifest and swapping it in for the current assets folder. The old folder is moved to a backup
 * first and moved back if a later step throws. On success, the model library's entries are carried
 * over from the backup before the backup is deleted. A phase value records the step in progress so
 * a failure can be described, and the finally block removes the extracted folder whenever it was
 * not promoted.
 */
using System.Text;
using RhinoBanana.Adapters.Web.Api.LibraryInstall;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary;

internal static class MaterialLibraryInstaller
{
    private const string ManifestFileName = "texture-manifest.json";

    /// <summary>
    /// Resolves the app and assets roots and delegates; a null or empty archive fails before
    /// anything on disk is touched.
    /// </summary>
    internal static (bool Success, MaterialLibraryManifest? Manifest, string? Error) InstallFromArchiveBytes(
        byte[] archiveBytes)
    {
        if (archiveBytes is null || archiveBytes.Length == 0)
        {
            return (false, null, "Texture archive is empty.");
        }

        if (!AppDataPath.TryGetAppRoot(out var appRoot, out var appRootError))
        {
            return (false, null, appRootError ?? "Unable to resolve app data folder.");
        }

        if (!AppDataPath.TryGetAssetsRoot(out var materialsRoot, out var materialsRootError))
        {
            return (false, null, materialsRootError ?? "Unable to resolve materials folder.");
        }

        return InstallFromArchiveBytes(archiveBytes, appRoot, materialsRoot);
    }

    internal static (bool Success, MaterialLibraryManifest? Manifest, string? Error) InstallFromArchiveBytes(
        byte[] archiveBytes,
        string appRoot,
        string materialsRoot)
    {
        // Both temporary folders sit under the app root with fresh GUID suffixes, so repeated
        // attempts never reuse a name.
        var incomingRoot = Path.Combine(appRoot, $"Assets.__incoming-{Guid.NewGuid():N}");
        var backupRoot = Path.Combine(appRoot, $"Assets.__backup-{Guid.NewGuid():N}");
        var existingMoved = false;
        var promoted = false;
        // phase is advanced just before each step, so in the catch it names the step that threw.
        var phase = MaterialLibraryInstallPhase.AppRootCreation;
        try
        {
            Directory.CreateDirectory(appRoot);
            phase = MaterialLibraryInstallPhase.IncomingDirectoryCreation;
            Directory.CreateDirectory(incomingRoot);
            phase = MaterialLibraryInstallPhase.ArchiveExtraction;
            using (var archiveStream = new MemoryStream(archiveBytes))
            {
                // An extraction failure returns early, before the existing library has been moved;
                // the finally block then removes the partial folder.
                if (!TryExtractArchiveWithPathGuard(archiveStream, incomingRoot, out var extractError))
                {
                    return (false, null, "Texture library installation failed during archive extraction.");
                }
            }

            phase = MaterialLibraryInstallPhase.ManifestRead;
            var incomingManifestPath = Path.Combine(incomingRoot, ManifestFileName);
            string manifestJson;
            try
            {
                manifestJson = File.ReadAllText(incomingManifestPath, Encoding.UTF8);
            }
            catch (FileNotFoundException)
            {
                // Only a missing manifest gets its own message here; other read errors reach the
                // outer catch as a manifest read failure.
                return (false, null, "Texture manifest is missing from archive.");
            }

            if (!MaterialLibraryManifest.TryParse(manifestJson, out var parsedManifest, out var manifestError))
            {
                return (false, null, manifestError ?? "Texture manifest is invalid.");
            }

            phase = MaterialLibraryInstallPhase.ExistingLibraryBackup;
            try
            {
                // GetAttributes throws FileNotFound or DirectoryNotFound when the assets folder
                // does not exist; that is caught below as a first install with nothing to back up.
                // A plain file at that path raises IOException instead and fails the install with
                // no rollback.
                if ((File.GetAttributes(materialsRoot) & FileAttributes.Directory) == 0)
                {
                    throw new IOException("Texture library path is not a directory.");
                }

                Directory.Move(materialsRoot, backupRoot);
                existingMoved = true;
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            phase = MaterialLibraryInstallPhase.IncomingPromotion;
            // Once this move succeeds, promoted is set so the finally block keeps the new library.
            Directory.Move(incomingRoot, materialsRoot);
            promoted = true;
            // The model library shares the assets root, so its items are moved back from the backup.
            foreach (var modelEntry in new[] { "models", "model-manifest.json", "ModelAssetTextures" })
            {
                TryMoveEntry(Path.Combine(backupRoot, modelEntry), Path.Combine(materialsRoot, modelEntry));
            }

            // Deleting the backup is best effort, so files left in it do not turn a completed
            // install into a failure.
            TryDeleteDirectory(backupRoot);
            return (true, parsedManifest, null);
        }
        catch (Exception ex)
        {

            // Rollback runs only when the old library was actually moved aside.
            var (rollbackAttempted, rollbackSucceeded) = RestoreBackupIfNeeded(
                existingMoved,
                backupRoot,
                materialsRoot);
            return (false, null, DescribeInstallFailure(
                phase,
                ex,
                rollbackAttempted,
                rollbackSucceeded));
        }
        finally
        {
            if (!promoted)
            {
                TryDeleteDirectory(incomingRoot);
            }
        }
    }

    /// <summary>
    /// Returns (false, false) when nothing was moved, (true, true) when the backup was moved back,
    /// and (true, false) when that move threw.
    /// </summary>
    internal static (bool RollbackAttempted, bool RollbackSucceeded) RestoreBackupIfNeeded(
        bool existingMoved,
        string backupRoot,
        string materialsRoot)
    {
        if (!existingMoved)
        {
            return (false, false);
        }

        try
        {
            Directory.Move(backupRoot, materialsRoot);
            return (true, true);
        }
        catch
        {
            return (true, false);
        }
    }

    /// <summary>
    /// Builds a message with the phase, the exception type and the HResult as eight uppercase hex
    /// digits. It then adds whether the previous library was restored. For example, an IOException
    /// in the backup phase with no rollback gives only the first sentence, ending in 'during
    /// existing library backup (IOException, 0x…)'.
    /// </summary>
    internal static string DescribeInstallFailure(
        MaterialLibraryInstallPhase phase,
        Exception exception,
        bool rollbackAttempted,
        bool rollbackSucceeded)
    {
        // The discard arm covers IncomingPromotion as well as any value not listed.
        var phaseName = phase switch
        {
            MaterialLibraryInstallPhase.AppRootCreation => "app root creation",
            MaterialLibraryInstallPhase.IncomingDirectoryCreation => "incoming directory creation",
            MaterialLibraryInstallPhase.ArchiveExtraction => "archive extraction",
            MaterialLibraryInstallPhase.ManifestRead => "manifest read",
            MaterialLibraryInstallPhase.ExistingLibraryBackup => "existing library backup",
            _ => "incoming promotion"
        };
        var message = $"Texture library installation failed during {phaseName} " +
            $"({exception.GetType().Name}, 0x{exception.HResult:X8}).";
        if (!rollbackAttempted)
        {
            return message;
        }

        if (!rollbackSucceeded)
        {
            return message + " The previous texture library could not be restored automatically.";
        }

        return message + " The previous texture library was restored.";
    }

    /// <summary>
    /// Forwards to TryExtractArchiveWithPathGuard with the same arguments.
    /// </summary>
    internal static bool TryExtractZipWithPathGuard(
        Stream zipStream,
        string destinationRoot,
        out string? error)
    {
        return TryExtractArchiveWithPathGuard(zipStream, destinationRoot, out error);
    }

    internal static bool TryExtractArchiveWithPathGuard(
        Stream archiveStream,
        string destinationRoot,
        out string? error)
    {
        error = null;
        return LibraryArchiveExtractor.TryExtractArchiveStream(
            archiveStream,
            destinationRoot,
            out error);
    }

    /// <summary>
    /// Moves a file or folder unless the destination is taken. Every failure is swallowed.
    /// </summary>
    private static void TryMoveEntry(string source, string destination)
    {
        try
        {
            // An existing destination is left alone, so an entry that the new archive already
            // ships takes precedence over the backup's copy.
            if (Path.Exists(destination))
            {
                return;
            }

            // A source that is neither a folder nor a file is ignored, so model items that are
            // absent cause no move.
            if (Directory.Exists(source))
            {
                Directory.Move(source, destination);
            }
            else if (File.Exists(source))
            {
                File.Move(source, destination);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recursive, best-effort delete; failures are swallowed so cleanup never changes the install's
    /// result.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }
}
