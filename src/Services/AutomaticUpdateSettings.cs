/*
 * Reads and writes the automatic-update toggle in the plug-in's Rhino settings. The Try methods
 * turn any failure, including a missing plug-in instance, into a false return, and a value that
 * was never set resolves to enabled.
 */
using System;
using System.Runtime.CompilerServices;

namespace RhinoBanana.Services
{
    internal static class AutomaticUpdateSettings
    {
        private const string SettingKey = "automaticUpdatesEnabled";

        internal static bool TryGetEnabled(out bool enabled)
            => TryResolveEnabled(ReadStoredEnabled, out enabled);

        /// <summary>
        /// Taking the reader as a delegate lets a caller supply a different source. If the reader
        /// throws, enabled is set to false and the method returns false.
        /// </summary>
        internal static bool TryResolveEnabled(Func<bool?> readStored, out bool enabled)
        {
            try
            {
                enabled = ResolveEnabled(readStored());
                return true;
            }
            catch
            {
                enabled = false;
                return false;
            }
        }

        /// <summary>
        /// Null means nothing was stored, and it resolves to true.
        /// </summary>
        internal static bool ResolveEnabled(bool? stored)
            => stored ?? true;

        internal static bool TrySetEnabled(bool enabled)
        {
            try
            {
                SetStoredEnabled(enabled);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// NoInlining keeps each settings access in its own call frame. Both methods throw when
        /// Instance is null, and their Try callers catch that.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool? ReadStoredEnabled()
        {
            var plugin = RhinoBananaPlugIn.Instance
                ?? throw new InvalidOperationException("RhinoBanana plug-in is unavailable.");
            return plugin.Settings.GetBool(SettingKey, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetStoredEnabled(bool enabled)
        {
            var plugin = RhinoBananaPlugIn.Instance
                ?? throw new InvalidOperationException("RhinoBanana plug-in is unavailable.");
            plugin.Settings.SetBool(SettingKey, enabled);
        }
    }
}
