/*
 * Records why an updater launch failed as a few fixed fields: the stage, the launch mode, the
 * exception type name, a bounded error category, and whether the staged binary existed and was
 * executable. Create checks the stage against three allowed names, and CreateNullProcess covers a
 * start call that returned no process.
 */
using System;
using System.ComponentModel;

namespace RhinoBanana.Services.Updater;

internal sealed class UpdaterLaunchDiagnostics
{
    private UpdaterLaunchDiagnostics(
        string stage,
        string launchMode,
        string? exceptionType,
        string nativeErrorCategory,
        bool stagedBinaryExists,
        bool stagedBinaryExecutable)
    {
        Stage = stage;
        LaunchMode = launchMode;
        ExceptionType = exceptionType;
        NativeErrorCategory = nativeErrorCategory;
        StagedBinaryExists = stagedBinaryExists;
        StagedBinaryExecutable = stagedBinaryExecutable;
    }

    public string Stage { get; }
    public string LaunchMode { get; }
    public string? ExceptionType { get; }
    public string NativeErrorCategory { get; }
    public bool StagedBinaryExists { get; }
    public bool StagedBinaryExecutable { get; }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a stage other than launch_setup, process_start or
    /// process_start_null; a null exception gives a null type name and the category none.
    /// </summary>
    internal static UpdaterLaunchDiagnostics Create(
        string stage,
        string launchMode,
        Exception exception,
        bool stagedBinaryExists,
        bool stagedBinaryExecutable)
    {
        ValidateStage(stage);
        return new UpdaterLaunchDiagnostics(
            stage,
            launchMode,
            exception?.GetType().Name,
            ClassifyNativeError(exception),
            stagedBinaryExists,
            stagedBinaryExecutable);
    }

    internal static UpdaterLaunchDiagnostics CreateNullProcess(
        string launchMode,
        bool stagedBinaryExists,
        bool stagedBinaryExecutable) =>
        new(
            "process_start_null",
            launchMode,
            null,
            "null_process",
            stagedBinaryExists,
            stagedBinaryExecutable);

    /// <summary>
    /// Emits only bounded taxonomy values.
    /// </summary>
    private static string ClassifyNativeError(Exception exception)
    {
        // Native code 740 gets its own label; other Win32 codes are converted to an HRESULT, and
        // any other exception uses its own HResult.
        if (exception is Win32Exception win32
            && win32.NativeErrorCode == 740)
        {
            return "win32:elevation_required";
        }

        return exception is Win32Exception native
            ? FormatHResult(HResultFromWin32(native.NativeErrorCode))
            : exception is not null
            ? FormatHResult(exception.HResult)
            : "none";
    }

    private static void ValidateStage(string stage)
    {
        if (stage != "launch_setup" && stage != "process_start"
            && stage != "process_start_null")
        {
            throw new ArgumentOutOfRangeException(
                nameof(stage),
                stage,
                "Unsupported updater launch diagnostic stage.");
        }
    }

    /// <summary>
    /// Positive codes keep their low 16 bits under the 0x8007 prefix, so 5 becomes 0x80070005 and
    /// formats as hresult:0x80070005; zero and negative codes pass through unchanged.
    /// </summary>
    private static int HResultFromWin32(int nativeErrorCode) =>
        nativeErrorCode > 0 ? unchecked((int)(0x80070000u |
            (uint)nativeErrorCode & 0xFFFFu)) : nativeErrorCode;

    /// <summary>
    /// Formats as unsigned hex so negative values print as eight digits, e.g. -1 becomes
    /// hresult:0xFFFFFFFF.
    /// </summary>
    private static string FormatHResult(int hResult) =>
        $"hresult:0x{unchecked((uint)hResult):X8}";
}
