using System.Runtime.CompilerServices;

namespace RhinoBanana.Adapters.Platform;

/// <summary>
/// Applies process-wide runtime switches early enough for native dependencies to see them.
/// </summary>
internal static class PlatformBootstrap
{
    /// <summary>
    /// Runs when the module loads, before any type in it is used, so the switch is set before
    /// System.Drawing reads it. Failures are swallowed so loading still goes on.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        try
        {
            AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
        }
        catch
        {
        }
    }
}
