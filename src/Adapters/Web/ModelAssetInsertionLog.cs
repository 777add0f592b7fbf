/*
 * Writes plugin messages to the Rhino command line with a fixed prefix, and offers debug messages
 * and timers that do nothing unless DebugLogging.Enabled is true. Each method swallows its own
 * logging failures so that callers' error paths are not interrupted.
 */
using System;
using System.Diagnostics;
using RhinoBanana.Services;
using Rhino;

namespace RhinoBanana.Adapters.Web;

internal static class ModelAssetInsertionLog
{
    /// <summary>
    /// A flag read that throws counts as disabled.
    /// </summary>
    internal static bool DebugEnabled
    {
        get
        {
            try
            {
                return DebugLogging.Enabled;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static void Warn(string message)
    {
        var text = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            RhinoApp.WriteLine("RhinoBanana: " + text);
        }
        catch
        {
            // Ignore logging failures.
        }
    }

    /// <summary>
    /// Appends the exception message to the context. With a blank context, the exception message
    /// alone is written.
    /// </summary>
    internal static void Warn(string context, Exception ex)
    {
        var text = (context ?? string.Empty).Trim();
        if (ex == null)
        {
            Warn(text);
            return;
        }

        Warn(string.IsNullOrWhiteSpace(text)
            ? ex.Message
            : text + ": " + ex.Message);
    }

    internal static void Debug(string message)
    {
        if (!DebugEnabled)
            return;

        var text = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return;

        Warn("[ModelAssetDiag] " + text);
    }

    /// <summary>
    /// Returns null when debug is off. DebugElapsed accepts that null, so callers need no checks.
    /// </summary>
    internal static Stopwatch StartTimer()
    {
        return DebugEnabled ? Stopwatch.StartNew() : null;
    }

    /// <summary>
    /// Stops the timer, so each timer is meant to be reported once.
    /// </summary>
    internal static void DebugElapsed(Stopwatch timer, string label)
    {
        if (!DebugEnabled || timer == null)
            return;
        timer.Stop();
        Debug($"{label} in {timer.ElapsedMilliseconds} ms.");
    }
}
