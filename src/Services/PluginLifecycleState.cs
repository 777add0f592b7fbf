/*
 * Holds a process-wide shutdown flag as an int so it can be set and cleared atomically with
 * Interlocked and read through Volatile from any thread.
 */
namespace RhinoBanana.Services;

internal static class PluginLifecycleState
{
    private static int _shutdownRequested;

    internal static bool IsShuttingDown => Volatile.Read(ref _shutdownRequested) != 0;

    internal static void ResetShutdownRequested() =>
        Interlocked.Exchange(ref _shutdownRequested, 0);

    internal static void RequestShutdown() =>
        Interlocked.Exchange(ref _shutdownRequested, 1);
}
