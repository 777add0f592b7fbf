/*
 * Builds the ProcessStartInfo that runs the staged updater and starts it through a replaceable
 * delegate. The default launch runs the binary directly with no window. The visible variants
 * either write a bash .command script on macOS and open it with /usr/bin/open, or go through cmd's
 * start on Windows, and both set RB_UPDATER_SHOW_UI for the worker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RhinoBanana.Services.Updater;

internal static class UpdaterLaunchHost
{
    // Every supported host launches the updater without a console/tool window.
    // The updater binary is a console executable; on Windows the no-console
    // creation flag is the control that keeps this headless test launch off
    // screen, and RB_UPDATER_SHOW_UI remains the explicit opt-in for visible
    // launches.
    internal const string ShowUiEnv = "RB_UPDATER_SHOW_UI";
    const string MacLauncherFileName = "RhinoBanana.ScheduledUpdate.command";

    /// <summary>
    /// isWindows does not change the result: every host gets a hidden window and no worker UI.
    /// </summary>
    internal static WorkerLaunchOptions GetDefaultWorkerLaunchOptions(bool isWindows) => new()
    {
        CreateNoWindow = true,
        ShowWorkerUi = false
    };

    // Indirection seam for the service tests: lets the tests replace the
    // actual OS process start without running the real updater in headless CI.
    internal static Func<ProcessStartInfo, Process?> ProcessStarter { get; set; } = Process.Start;

    /// <summary>
    /// Goes through ProcessStarter, so a replaced delegate takes effect for every launch made here.
    /// </summary>
    internal static Process? Start(ProcessStartInfo startInfo) => ProcessStarter(startInfo);

    internal static ProcessStartInfo CreateDefaultProcessStartInfo(
        string stagedBinaryPath,
        string workerArguments,
        string workingDirectory)
    {
        var launchOptions = GetDefaultWorkerLaunchOptions(
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows));
        var psi = new ProcessStartInfo
        {
            FileName = stagedBinaryPath,
            Arguments = workerArguments,
            UseShellExecute = false,
            CreateNoWindow = launchOptions.CreateNoWindow,
            WorkingDirectory = workingDirectory
        };
        // The opt-in variable is added only when the options ask for worker UI.
        if (launchOptions.ShowWorkerUi)
        {
            psi.EnvironmentVariables[ShowUiEnv] = "1";
        }
        return psi;
    }

    internal static bool TryCreateVisibleProcessStartInfo(
        string updaterRoot,
        string stagedBinaryPath,
        string workerArguments,
        out ProcessStartInfo? psi,
        out string? error)
    {
        psi = null;
        error = null;
        // Off macOS no visible launch is built: the method returns false and leaves error null.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return false;
        }
        try
        {
            var launcherPath = Path.Combine(updaterRoot, MacLauncherFileName);
            var script = BuildMacVisibleLauncherScript(stagedBinaryPath, workerArguments);
            // Written without a byte-order mark, which would otherwise sit in front of the #!
            // line.
            File.WriteAllText(launcherPath, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            UpdaterFileOps.TryEnsureExecutable(launcherPath);
            // The script is handed to /usr/bin/open rather than run directly, so the system's
            // handler for .command files opens it; open itself needs no window.
            psi = new ProcessStartInfo
            {
                FileName = "/usr/bin/open",
                Arguments = UpdaterFileOps.QuoteArg(launcherPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = updaterRoot
            };
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    internal static bool TryCreateVisibleUninstallProcessStartInfo(
        string workspace,
        string stagedBinaryPath,
        string workerArguments,
        out ProcessStartInfo? psi,
        out string? error)
    {
        psi = null;
        error = null;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var created = TryCreateVisibleProcessStartInfo(
                workspace,
                stagedBinaryPath,
                workerArguments,
                out psi,
                out error);
            if (created && psi is not null)
            {
                // The script already exports the variable; setting it here also puts it in the
                // environment of the open process.
                psi.EnvironmentVariables[ShowUiEnv] = "1";
            }
            return created;
        }
        // On Windows, start takes its first quoted argument as the window title, so the updater
        // path follows it and workerArguments are appended unquoted.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The worker is a console executable; cmd's start command gives it
            // a new console window of its own.
            psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/d /c start \"RhinoBanana Uninstall\" " +
                    UpdaterFileOps.QuoteArg(stagedBinaryPath) + " " + workerArguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workspace
            };
            psi.EnvironmentVariables[ShowUiEnv] = "1";
            return true;
        }

        error = "Visible uninstall launch is supported only on macOS and Windows.";
        return false;
    }

    /// <summary>
    /// Only the binary path is quoted; workerArguments are inserted as they are, so the shell
    /// splits them, and exit "$?" returns the worker's exit status.
    /// </summary>
    internal static string BuildMacVisibleLauncherScript(
        string stagedBinaryPath,
        string workerArguments) =>
        "#!/bin/bash\n" +
        "set -uo pipefail\n" +
        "export RB_UPDATER_SHOW_UI=1\n" +
        ShellSingleQuote(stagedBinaryPath) + " " + workerArguments + "\n" +
        "exit \"$?\"\n";

    /// <summary>
    /// Closes the quote, emits a double-quoted single quote and reopens, so it's becomes
    /// 'it'"'"'s'.
    /// </summary>
    internal static string ShellSingleQuote(string value)
    {
        return "'" + (value ?? string.Empty).Replace("'", "'\"'\"'") + "'";
    }

    /// <summary>
    /// Init-only settings read by CreateDefaultProcessStartInfo.
    /// </summary>
    internal sealed class WorkerLaunchOptions
    {
        public bool CreateNoWindow { get; init; }
        public bool ShowWorkerUi { get; init; }
    }
}
