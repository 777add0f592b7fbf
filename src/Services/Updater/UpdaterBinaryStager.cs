/*
 * Copies the updater shipped with the plug-in into a bin folder under a caller-given root so it
 * can run from there. It searches locations next to the plug-in assembly and, when the assembly
 * sits inside a development checkout, that checkout's build outputs, taking the first candidate
 * that exists. On Windows the executable is copied directly. On macOS an app bundle is copied with
 * ditto, or a bare binary is wrapped into a bundle layout; either way it is built in a uniquely
 * named staging folder and then moved over the previous bundle. Other platforms have no
 * candidates, so staging fails with an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace RhinoBanana.Services.Updater;

internal static class UpdaterBinaryStager
{
    const string MacAppName = "RhinoBanana.Updater.app";
    const string UpdaterBinaryName = "RhinoBanana.Updater";

    /// <summary>
    /// Resolves candidates relative to the directory holding this assembly; a null directory
    /// becomes empty, which the search rejects.
    /// </summary>
    internal static bool TryStageUpdaterBinary(string updaterRoot, out string? stagedPath, out string? error)
    {
        var assemblyDirectory = Path.GetDirectoryName(typeof(UpdaterBinaryStager).Assembly.Location);
        return TryStageUpdaterBinary(updaterRoot, assemblyDirectory ?? string.Empty, out stagedPath, out error);
    }

    internal static bool TryStageUpdaterBinary(
        string updaterRoot,
        string assemblyDirectory,
        out string? stagedPath,
        out string? error)
    {
        stagedPath = null;
        error = null;

        // On failure the search has already filled error, so it is passed back unchanged.
        if (!TryGetBundledUpdaterPath(assemblyDirectory, out var bundledUpdater, out error))
        {
            return false;
        }

        try
        {
            var binDir = Path.Combine(updaterRoot, "bin");
            Directory.CreateDirectory(binDir);

            var stagedBinary = GetStagedUpdaterBinaryPath(updaterRoot);
            // On macOS stagedBinary points inside the bundle's Contents/MacOS folder, so the whole
            // bundle is staged and the returned path is the executable within it.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                StageMacUpdater(bundledUpdater, Path.Combine(binDir, MacAppName));
            }
            else
            {
                File.Copy(bundledUpdater, stagedBinary, overwrite: true);
            }
            // Runs after copying on both branches; it only does anything on macOS.
            UpdaterFileOps.TryEnsureExecutable(stagedBinary);
            stagedPath = stagedBinary;
            return true;
        }
        catch (Exception ex)
        {
            // Any IO failure is reported as its message, with stagedPath left null.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Must agree with where staging writes: bin/RhinoBanana.Updater.exe on Windows, the executable
    /// inside bin/RhinoBanana.Updater.app on macOS, and bin/RhinoBanana.Updater elsewhere.
    /// </summary>
    internal static string GetStagedUpdaterBinaryPath(string updaterRoot)
    {
        var binDir = Path.Combine(updaterRoot, "bin");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(binDir, "RhinoBanana.Updater.exe");
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return GetMacAppBinaryPath(Path.Combine(binDir, MacAppName));
        }
        return Path.Combine(binDir, UpdaterBinaryName);
    }

    static void StageMacUpdater(string source, string destination)
    {
        var parentDirectory = Path.GetDirectoryName(destination)!;
        // The staging folder sits beside the destination so the final Directory.Move stays on one
        // volume, and the random suffix keeps it from colliding with a leftover from an earlier
        // run.
        var staging = Path.Combine(
            parentDirectory,
            $"RhinoBanana.Updater.staging-{Guid.NewGuid():N}.app");
        try
        {
            if (Directory.Exists(source))
            {
                CopyMacAppBundle(source, staging);
            }
            else
            {
                // A bare binary candidate gets the minimal Contents/MacOS layout, so both kinds of
                // source end up as a bundle.
                var binary = GetMacAppBinaryPath(staging);
                Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
                File.Copy(source, binary);
            }

            if (!File.Exists(GetMacAppBinaryPath(staging)))
            {
                throw new IOException("The staged macOS updater bundle has no executable.");
            }
            // The old bundle is removed only after the new one has proved to contain its
            // executable, since Directory.Move fails when the destination exists.
            if (Directory.Exists(destination))
            {
                Directory.Delete(destination, recursive: true);
            }
            Directory.Move(staging, destination);
        }
        finally
        {
            // Staging is still present here only when a step failed before the move; after a
            // successful move there is nothing to delete.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    static void CopyMacAppBundle(string source, string destination)
    {
        // ditto copies the bundle while keeping resource forks, extended attributes, quarantine
        // data and ACLs; the wait has no timeout, and any nonzero exit becomes an IOException.
        var startInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/ditto",
            Arguments = "--rsrc --extattr --qtn --acl " +
                UpdaterFileOps.QuoteArg(source) + " " +
                UpdaterFileOps.QuoteArg(destination),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Unable to start the macOS bundle copy.");
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new IOException(
                $"Unable to copy the macOS updater bundle (ditto exit {process.ExitCode}).");
        }
    }

    static string GetMacAppBinaryPath(string appPath) =>
        Path.Combine(appPath, "Contents", "MacOS", UpdaterBinaryName);

    static bool TryGetBundledUpdaterPath(string assemblyDirectory, out string path, out string? error)
    {
        path = null!;
        error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                error = "Assembly directory unavailable.";
                return false;
            }

            var candidates = GetUpdaterCandidates(assemblyDirectory);
            foreach (var candidate in candidates)
            {
                // On macOS a directory candidate counts only if its bundle executable exists; a
                // file candidate, or any candidate on Windows, just has to exist.
                var exists = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    && Directory.Exists(candidate)
                        ? File.Exists(GetMacAppBinaryPath(candidate))
                        : File.Exists(candidate);
                if (!exists)
                {
                    continue;
                }

                path = candidate;
                return true;
            }

            // The message lists every path tried, and lists none on platforms without candidates.
            error = "Bundled updater not found. Looked in: " + string.Join(", ", candidates);
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    static string[] GetUpdaterCandidates(string assemblyDirectory)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return EnumerateWindowsCandidates(assemblyDirectory);
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return EnumerateMacCandidates(assemblyDirectory);
        }
        return Array.Empty<string>();
    }

    static string[] EnumerateWindowsCandidates(string assemblyDirectory)
    {
        var candidates = new List<string>
        {
            Path.Combine(assemblyDirectory, "Updater", "win-x64", "RhinoBanana.Updater.exe")
        };
        var repoRoot = TryResolvePluginRepoRoot(assemblyDirectory);
        if (!string.IsNullOrWhiteSpace(repoRoot))
        {
            candidates.Add(Path.Combine(repoRoot!, "dist", "updater", "win-x64", "RhinoBanana.Updater.exe"));
        }
        return candidates.ToArray();
    }

    static string[] EnumerateMacCandidates(string assemblyDirectory)
    {
        // Only Arm64 selects osx-arm64; every other architecture falls back to osx-x64.
        var isArm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        var rid = isArm ? "osx-arm64" : "osx-x64";

        var candidates = new List<string>
        {
            Path.Combine(assemblyDirectory, "Updater", rid, MacAppName)
        };
        var repoRoot = TryResolvePluginRepoRoot(assemblyDirectory);
        if (!string.IsNullOrWhiteSpace(repoRoot))
        {
            candidates.Add(Path.Combine(
                repoRoot!,
                "src",
                UpdaterBinaryName,
                "bin",
                "targets",
                rid,
                MacAppName));
            // This candidate is a bare binary rather than a bundle, which StageMacUpdater wraps.
            candidates.Add(Path.Combine(repoRoot!, "dist", "updater", rid, UpdaterBinaryName));
        }
        return candidates.ToArray();
    }

    static string? TryResolvePluginRepoRoot(string assemblyDirectory)
    {
        // Walks up from the assembly directory until Parent is null at the filesystem root; the
        // first folder holding manifest.yml, scripts/build-updater-all-targets.sh and dist/updater
        // is taken as the checkout root.
        for (var dir = new DirectoryInfo(assemblyDirectory); dir is not null; dir = dir.Parent!)
        {
            var manifest = Path.Combine(dir.FullName, "manifest.yml");
            var buildScript = Path.Combine(dir.FullName, "scripts", "build-updater-all-targets.sh");
            var updaterDist = Path.Combine(dir.FullName, "dist", "updater");
            if (File.Exists(manifest) && File.Exists(buildScript) && Directory.Exists(updaterDist))
            {
                return dir.FullName;
            }
        }
        return null;
    }
}
