/*
 * Decides where generated output goes by combining two stored folders: one per document, in the
 * active document's string table, and one per machine, in plugin settings. ReadSnapshot prefers
 * the document folder and falls back to the machine folder, counting only folders that exist and
 * recording stored but missing paths separately. Set normalizes a path, creates the folder, stores
 * it under the chosen scope and returns a fresh snapshot. Browse opens a picker and routes the
 * chosen folder through Set.
 */
using Rhino;

namespace RhinoBanana.Adapters.RhinoHost;

internal static class RhinoOutputDirectoryResolver
{
    /// <summary>
    /// Scope strings are lowercase, and NormalizeScope maps every caller-supplied scope onto
    /// exactly one of these two.
    /// </summary>
    internal const string MachineScope = "machine";
    internal const string DocumentScope = "document";

    /// <summary>
    /// Holds the result of one read of both stored folders: the validated values, any paths that
    /// are stored but don't exist, and which scope supplied OutputDir, with OutputDirSource staying
    /// "none" when neither folder exists.
    /// </summary>
    internal sealed class Snapshot
    {
        internal string OutputDir { get; init; } = string.Empty;
        internal string MachineOutputDir { get; init; } = string.Empty;
        internal string DocumentOutputDir { get; init; } = string.Empty;
        internal string MissingOutputDir { get; init; } = string.Empty;
        internal string MissingMachineOutputDir { get; init; } = string.Empty;
        internal string MissingDocumentOutputDir { get; init; } = string.Empty;
        internal string OutputDirSource { get; init; } = "none";
        internal bool UsingDocumentOverride { get; init; }
    }

    /// <summary>
    /// Trims and lowercases the scope. Only an exact "document" maps to document, and any other
    /// non-empty text maps to machine, so " Machine " and "other" both give "machine". Empty input
    /// takes the default, and any default besides "machine" gives "document", so
    /// NormalizeScope(null) returns "document".
    /// </summary>
    internal static string NormalizeScope(string? scope, string defaultScope = DocumentScope)
    {
        var normalized = (scope ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return defaultScope == MachineScope ? MachineScope : DocumentScope;
        }

        return normalized == DocumentScope ? DocumentScope : MachineScope;
    }

    internal static Snapshot ReadSnapshot()
    {
        var machineDir = ReadMachineOutputDir();
        var documentDir = ReadDocumentOutputDir();
        var machineValidated = ValidateExistingDirectory(machineDir, out var missingMachineDir);
        var documentValidated = ValidateExistingDirectory(documentDir, out var missingDocumentDir);
        var effectiveOutputDir = string.Empty;
        var source = "none";

        // The document folder overrides the machine folder. For example, if the document stores
        // "/gone", which no longer exists, and the machine stores "/renders", which does, then
        // OutputDir is "/renders", the source is "machine" and MissingDocumentOutputDir is
        // "/gone".
        if (!string.IsNullOrWhiteSpace(documentValidated))
        {
            effectiveOutputDir = documentValidated;
            source = DocumentScope;
        }
        else if (!string.IsNullOrWhiteSpace(machineValidated))
        {
            effectiveOutputDir = machineValidated;
            source = MachineScope;
        }

        // MissingOutputDir is filled only when no effective folder was found, and then it prefers
        // the document's missing path over the machine's; in the example above it stays empty.
        return new Snapshot
        {
            OutputDir = effectiveOutputDir,
            MachineOutputDir = machineValidated,
            DocumentOutputDir = documentValidated,
            MissingOutputDir = string.IsNullOrWhiteSpace(effectiveOutputDir) ? FirstNonEmpty(missingDocumentDir, missingMachineDir) : string.Empty,
            MissingMachineOutputDir = missingMachineDir,
            MissingDocumentOutputDir = missingDocumentDir,
            OutputDirSource = source,
            UsingDocumentOverride = !string.IsNullOrWhiteSpace(documentValidated)
        };
    }

    /// <summary>
    /// The path is validated before the document check, so a bad path reports invalid_output_dir
    /// even when no document is open. The directory is created before it is stored, so the snapshot
    /// read at the end sees it as existing.
    /// </summary>
    internal static HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse> Set(string? outputDir, string? scope)
    {
        var normalizedScope = NormalizeScope(scope);
        var normalized = NormalizeOutputDir(outputDir, out var error);
        if (!string.IsNullOrEmpty(error))
        {
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>.Error("invalid_output_dir", error);
        }

        if (normalizedScope == DocumentScope && RhinoDoc.ActiveDoc == null)
        {
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>.Error("no_active_document", "No active Rhino document.");
        }

        try
        {
            // An empty path, which comes from null or whitespace input, is stored as empty; this
            // clears that scope's setting without touching the disk.
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                Directory.CreateDirectory(normalized);
            }

            if (normalizedScope == DocumentScope)
            {
                RhinoDoc.ActiveDoc!.Strings.SetString(RhinoHostConstants.DocKeys.OutputDir, normalized ?? string.Empty);
            }
            else
            {
                RhinoBananaPlugIn.Instance?.Settings.SetString(RhinoHostConstants.PluginSettingsKeys.MachineOutputDir, normalized ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            // Failures while creating the directory or storing the value, such as a permission
            // error, come back as output_dir_update_failed with the exception message.
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>.Error("output_dir_update_failed", ex.Message);
        }

        // The response carries the whole snapshot, so after the machine folder is set, the
        // effective OutputDir can still be a document folder that overrides it.
        return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>.Ok(ToResponse(ReadSnapshot()));
    }

    internal static HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse> Browse(string? scope)
        => Browse(scope, new OutputFolderPicker());

    internal static HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse> Browse(string? scope, IOutputFolderPicker picker)
    {
        var normalizedScope = NormalizeScope(scope);
        if (normalizedScope == DocumentScope && RhinoDoc.ActiveDoc == null)
        {
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse>.Error("no_active_document", "No active Rhino document.");
        }

        // The picker starts from the raw stored value for that scope, which may name a folder that
        // no longer exists.
        var initialDirectory = normalizedScope == DocumentScope ? ReadDocumentOutputDir() : ReadMachineOutputDir();
        return BrowseCore(normalizedScope, initialDirectory, picker, outputDir => Set(outputDir, normalizedScope), ReadSnapshot);
    }

    /// <summary>
    /// Works only through the picker and the two delegates, so it reads no Rhino state itself. A
    /// picker failure is checked before cancellation. A cancel returns success with Canceled set
    /// and the current folder unchanged, and the setter is not called.
    /// </summary>
    internal static HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse> BrowseCore(
        string? scope,
        string? currentOutputDir,
        IOutputFolderPicker picker,
        Func<string?, HostServiceResult<RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse>> setOutputDirectory,
        Func<Snapshot> readSnapshot)
    {
        var normalizedScope = NormalizeScope(scope);
        var title = normalizedScope == DocumentScope
            ? "Select RhinoBanana document output folder"
            : "Select RhinoBanana machine output folder";
        var picked = picker.Pick(title, currentOutputDir);
        if (picked.Failed)
        {
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse>.Error("output_dir_picker_failed", "Unable to open the output folder picker.");
        }

        if (picked.IsCanceled)
        {
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse>.Ok(new RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse
            {
                Canceled = true,
                OutputDir = currentOutputDir,
                Scope = normalizedScope
            });
        }

        // A setter error is passed through with its code and message, and a fallback is used when
        // either one is null.
        var setResult = setOutputDirectory(picked.SelectedDirectory);
        if (!setResult.Success)
        {
            return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse>.Error(setResult.ErrorCode ?? "output_dir_update_failed", setResult.ErrorMessage ?? "Operation failed.");
        }

        var snapshot = readSnapshot();
        // Reports the folder of the chosen scope, not the effective one. It is read after the set,
        // so it holds the normalized, validated path.
        var scopeOutputDir = normalizedScope == DocumentScope ? snapshot.DocumentOutputDir : snapshot.MachineOutputDir;
        return HostServiceResult<RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse>.Ok(new RhinoBanana.Domain.Contracts.Generated.BrowseDocOutputDirResponse
        {
            Canceled = false,
            OutputDir = scopeOutputDir,
            Scope = normalizedScope
        });
    }

    internal static RhinoBanana.Domain.Contracts.Generated.DocOutputDirResponse ToResponse(Snapshot snapshot)
        => new()
        {
            OutputDir = snapshot.OutputDir,
            MachineOutputDir = snapshot.MachineOutputDir,
            DocumentOutputDir = snapshot.DocumentOutputDir,
            MissingOutputDir = snapshot.MissingOutputDir,
            MissingMachineOutputDir = snapshot.MissingMachineOutputDir,
            MissingDocumentOutputDir = snapshot.MissingDocumentOutputDir,
            OutputDirSource = snapshot.OutputDirSource,
            UsingDocumentOverride = snapshot.UsingDocumentOverride
        };

    /// <summary>
    /// Returns an absolute path without a trailing separator, so "out/" relative to the current
    /// directory becomes its full path ending in "out"; a root keeps its separator. Invalid input
    /// gives an empty result and sets the error.
    /// </summary>
    internal static string NormalizeOutputDir(string? input, out string? error)
    {
        error = null;
        var trimmed = (input ?? string.Empty).Trim();
        // Empty input returns empty with a null error, which Set treats as clearing the setting
        // rather than as a failure.
        if (string.IsNullOrEmpty(trimmed))
        {
            return string.Empty;
        }

        try
        {
            var fullPath = Path.GetFullPath(trimmed);
            return Path.TrimEndingDirectorySeparator(fullPath);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return string.Empty;
        }
    }

    /// <summary>
    /// A missing plugin instance or any settings exception reads as no machine folder.
    /// </summary>
    private static string ReadMachineOutputDir()
    {
        try
        {
            return RhinoBananaPlugIn.Instance?.Settings.GetString(RhinoHostConstants.PluginSettingsKeys.MachineOutputDir, string.Empty) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// No active document, no stored key or a read exception all give an empty string.
    /// </summary>
    private static string ReadDocumentOutputDir()
    {
        try
        {
            return RhinoDoc.ActiveDoc?.Strings.GetValue(RhinoHostConstants.DocKeys.OutputDir) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the trimmed path when the directory exists; otherwise it returns empty and puts the
    /// trimmed path in missingOutputDir. Blank input leaves both empty, so a cleared setting is
    /// never reported as missing.
    /// </summary>
    private static string ValidateExistingDirectory(string? value, out string missingOutputDir)
    {
        missingOutputDir = string.Empty;
        var candidate = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        try
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        catch
        {
        }

        missingOutputDir = candidate;
        return string.Empty;
    }

    private static string FirstNonEmpty(string first, string second)
        => string.IsNullOrWhiteSpace(first) ? second : first;
}
