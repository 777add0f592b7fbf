/*
 * Guards a scheduled test update in three ways. It rechecks that the request file on disk still
 * names the expected request, version and install action, and it detects other running Rhino
 * processes by parsing a /bin/ps snapshot. It also validates version strings. The ps reader passes
 * its output to the snapshot parser, and GetSessionError turns the parser's three-way result into
 * a user message or null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RhinoBanana.Services.Updater;

internal sealed class PluginUpdateTarget
{
    /// <summary>
    /// Accepts MAJOR.MINOR.PATCH with an optional dot-separated prerelease, no leading zeros in
    /// numeric parts and no build suffix: "1.2.3-beta.1" matches, but "01.2.3" and "1.2.3+build" do
    /// not.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(-((0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*)(\.(0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*))*))?\z");

    private readonly string _requestPath;
    private readonly string _requestId;
    private readonly string _version;

    internal PluginUpdateTarget(string requestPath, string requestId, string version)
    {
        _requestPath = requestPath;
        _requestId = requestId;
        _version = version;
    }

    /// <summary>
    /// Returns null only when all three properties match exactly and case-sensitively; a missing
    /// property throws inside the try and yields the error message.
    /// </summary>
    internal string? GetRequestError()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_requestPath));
            var root = document.RootElement;
            if (root.GetProperty("RequestId").GetString() == _requestId
                && root.GetProperty("TargetVersion").GetString() == _version
                && root.GetProperty("Action").GetString() == "install_version_and_cleanup")
            {
                return null;
            }
        }
        catch
        {
            // A replaced or unreadable request means the launched updater identity
            // is no longer guaranteed against the file about to be replaced.
        }

        return "The scheduled test update request changed or is unavailable. This Rhino session will not launch it. Retain the updater evidence and repeat the test in a single Rhino session.";
    }

    /// <summary>
    /// Checks less than GetRequestError: only Action is compared, ignoring case, with no request ID
    /// or version; a missing or unparsable file counts as not pending.
    /// </summary>
    internal static bool IsPendingAtPath(string requestPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(requestPath));
            return document.RootElement.TryGetProperty("Action", out var action)
                && string.Equals(
                    action.GetString(),
                    "install_version_and_cleanup",
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static string? GetSessionError(Func<bool?> otherRhinoProcessesReader)
    {
        try
        {
            // false means no other Rhino was seen; null means the reader could not tell, and that
            // gets the same message as a thrown exception.
            return otherRhinoProcessesReader() switch
            {
                false => null,
                true => "Close all other Rhino instances before testing an update. Keep them closed until the updater finishes.",
                _ => "Unable to confirm a single Rhino session. The test update was not started."
            };
        }
        catch
        {
            return "Unable to confirm a single Rhino session. The test update was not started.";
        }
    }

    internal static bool? ReadOtherMacRhinoProcesses()
    {
        // The trailing '=' on each column suppresses the header line, so every output line is a
        // PID followed by a command.
        var startInfo = new ProcessStartInfo("/bin/ps", "-A -o pid= -o comm=")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var psProcess = Process.Start(startInfo);
        if (psProcess is null)
        {
            return null;
        }

        // Both streams are drained asynchronously before the wait, so a full pipe cannot keep ps
        // from exiting.
        var outputTask = psProcess.StandardOutput.ReadToEndAsync();
        var errorTask = psProcess.StandardError.ReadToEndAsync();
        // After five seconds ps is killed and the session counts as unknown.
        if (!psProcess.WaitForExit(5000))
        {
            psProcess.Kill();
            return null;
        }
        _ = errorTask.GetAwaiter().GetResult();
        if (psProcess.ExitCode != 0)
        {
            return null;
        }

        using var currentProcess = Process.GetCurrentProcess();
        return ReadMacRhinoSnapshot(currentProcess.Id, outputTask.GetAwaiter().GetResult());
    }

    internal static bool? ReadMacRhinoSnapshot(
        int currentProcessId,
        string snapshot)
    {
        var foundCurrent = false;
        var foundOther = false;
        using var reader = new StringReader(snapshot);
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            // Splits into at most two parts so a command path with spaces stays whole: "42
            // /Applications/Rhino 8.app/Contents/MacOS/Rhinoceros" gives 42 and the full path,
            // whose file name is Rhinoceros.
            var parts = line.Trim().Split(
                new[] { ' ', '\t' },
                2,
                StringSplitOptions.RemoveEmptyEntries);
            // NumberStyles.None allows digits only; any line that is not a PID plus a command
            // makes the whole snapshot unknown.
            if (parts.Length != 2
                || !int.TryParse(
                    parts[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var processId))
            {
                return null;
            }
            var commandName = Path.GetFileName(parts[1]);
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return null;
            }

            var isRhino = string.Equals(
                    commandName,
                    "Rhino",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    commandName,
                    "Rhinoceros",
                    StringComparison.OrdinalIgnoreCase);
            if (processId == currentProcessId)
            {
                foundCurrent = isRhino;
            }
            else if (isRhino)
            {
                foundOther = true;
            }
        }

        // If the current PID is absent or is not a Rhino command, the result is null. For example,
        // current PID 10 with lines "10 Rhino" and "20 Rhinoceros" gives true.
        return foundCurrent ? foundOther : null;
    }

    /// <summary>
    /// Length is capped at 128 characters before the pattern runs.
    /// </summary>
    internal static bool IsValid(string version) =>
        version.Length <= 128 && VersionPattern.IsMatch(version);
}
