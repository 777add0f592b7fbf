/*
 * Small file and process helpers for the updater. They cover JSON written through a temporary
 * file, double-quote argument quoting, and a delete and a create-only write that report failure as
 * false instead of throwing. A final helper marks a file executable on macOS only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RhinoBanana.Services.Updater;

internal static class UpdaterFileOps
{
    internal static void WriteJsonAtomic<T>(string path, T payload)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temp file sits beside the target, so the move is a rename within the same folder.
        var tempPath = path + ".tmp";
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        // The overwriting move replaces the file in one step, so it is never absent.
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b";
    /// null becomes an empty quoted string.
    /// </summary>
    internal static string QuoteArg(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }

    internal static bool TryDelete(string path)
    {
        try
        {
            // Directories are refused rather than deleted; a missing file still returns true, as
            // File.Delete does not throw for it.
            if (Directory.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryWriteTextIfMissing(string path, string contents)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // CreateNew throws when the file already exists, so an existing file is left untouched
            // and the call returns false.
            using var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            var bytes = Encoding.UTF8.GetBytes(contents ?? string.Empty);
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static void TryEnsureExecutable(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/chmod",
                Arguments = "+x " + QuoteArg(path),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            // Waits up to four seconds and does not check the exit code.
            process?.WaitForExit(4000);
        }
        catch
        {
            // Best-effort; the launch attempt will surface any real issue.
        }
    }
}
