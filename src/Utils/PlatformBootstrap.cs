using System.Runtime.CompilerServices;

namespace RhinoBanana.Utils;

internal static class PlatformBootstrap
{
    // ModuleInitializer runs once per AppDomain before most code
    // so it is ideal place to set process-wide flags
    [ModuleInitializer]
    internal static void Initialize()
    {
        // Enables Unix support for System.Drawing on macOS/Linux
        // No-op on Windows. Using a switch (instead of env var) is reliable.
        try
        {
            // Runs from the module initializer so the switch is set before any System.Drawing type
            // loads; setting it later has no effect.
            System.AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
        }
        catch
        {
            // If the BCL rejects the switch for any reason, we simply skip it.
        }
    }
}
