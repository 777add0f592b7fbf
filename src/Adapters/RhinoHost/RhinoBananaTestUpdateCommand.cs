/*
 * A hidden Rhino command for testing the plug-in updater. It prompts for Schedule or Verify and an
 * exact version, then prints the loaded assembly's informational version, its location and any
 * embedded build commit. Verify compares the loaded version with the one entered; Schedule
 * requests a manual update to that version and reports where the updater keeps its evidence.
 */
using RhinoBanana.Services;
using RhinoBanana.Services.Updater;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.IO;
using System.Reflection;

namespace RhinoBanana.Adapters.RhinoHost;

[CommandStyle(Style.Hidden | Style.DoNotRepeat)]
public sealed class RhinoBananaTestUpdateCommand : Command
{
    public override string EnglishName => "RhinoBananaTestUpdate";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        using var action = new GetOption();
        action.SetCommandPrompt("Test update action");
        action.AddOption("Schedule");
        var verifyIndex = action.AddOption("Verify");
        // Cancelling or any other input ends the command with the prompt's own result.
        if (action.Get() != GetResult.Option)
        {
            return action.CommandResult();
        }

        using var versionInput = new GetString();
        versionInput.SetCommandPrompt("Exact published RhinoBanana version (for example 0.1.15-beta.3)");
        if (versionInput.Get() != GetResult.String)
        {
            return versionInput.CommandResult();
        }

        var version = versionInput.StringResult().Trim();
        // A rejected version stops the command before anything is printed or scheduled.
        if (!PluginUpdateTarget.IsValid(version))
        {
            RhinoApp.WriteLine("Enter an exact version without build metadata, a path, or a URL.");
            return Result.Failure;
        }

        var loadedAssembly = typeof(RhinoBananaPlugIn).Assembly;
        var loadedVersion = loadedAssembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        RhinoApp.WriteLine("RhinoBanana loaded " + loadedVersion + " from " + loadedAssembly.Location);
        // The build-commit resource is optional; when it is missing, nothing is printed.
        using (var stream = loadedAssembly.GetManifestResourceStream("RhinoBanana.BuildCommit"))
        {
            if (stream is not null)
            {
                using var reader = new StreamReader(stream);
                RhinoApp.WriteLine("Build commit: " + reader.ReadToEnd().Trim());
            }
        }

        if (action.OptionIndex() == verifyIndex)
        {
            // Build metadata after '+' is dropped before the ordinal comparison, so a loaded
            // "0.1.15-beta.3+abc" matches an entered "0.1.15-beta.3"; "unknown" never matches a
            // valid version.
            var matches = string.Equals(loadedVersion.Split('+')[0], version, System.StringComparison.Ordinal);
            RhinoApp.WriteLine(matches
                ? "PASS: this Rhino process loaded " + version + "."
                : $"FAIL: expected {version}, but this Rhino process loaded {loadedVersion}.");
            return matches ? Result.Success : Result.Failure;
        }

        var scheduled = PluginUpdateCoordinator.ScheduleUpdate(
            PluginUpdateCoordinator.UpdateTrigger.Manual,
            version);
        RhinoApp.WriteLine(scheduled.Success ? scheduled.Message : scheduled.Error);
        // The updater folder is printed only when scheduling succeeded and its path resolves.
        if (scheduled.Success && UpdaterPathResolver.TryGetUpdaterRoot("RhinoBanana", "Updater", out var updaterRoot, out _))
        {
            RhinoApp.WriteLine("Updater evidence folder: " + updaterRoot);
        }
        return scheduled.Success ? Result.Success : Result.Failure;
    }
}
