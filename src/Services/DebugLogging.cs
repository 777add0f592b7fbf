/*
 * Gates diagnostic output to the Rhino command line behind a debug setting. On first use the flag
 * is read from the plug-in settings and cached in two int fields, which are accessed through
 * Volatile reads and writes. TrySetEnabled updates that cache first and then persists the value.
 * The scoped writers add a source and context header and then pass the message to the same gated
 * writer.
 */
using System;
using System.Threading;

namespace RhinoBanana.Services
{
    internal static class DebugLogging
    {
        private const string SettingKey = "debugLoggingEnabled";
        /// <summary>
        /// Held as ints so they can go through Volatile; 1 means set and 0 means not set.
        /// </summary>
        private static int _initialized;
        private static int _enabled;

        internal static bool Enabled
        {
            get
            {
                EnsureLoaded();
                return Volatile.Read(ref _enabled) == 1;
            }
        }

        internal static void Initialize()
        {
            EnsureLoaded();
        }

        /// <summary>
        /// The cached value changes even when saving fails, so a false return only means the
        /// setting was not saved. When Instance is null, nothing is saved and the method still
        /// returns true.
        /// </summary>
        internal static bool TrySetEnabled(bool enabled)
        {
            Volatile.Write(ref _enabled, enabled ? 1 : 0);
            Volatile.Write(ref _initialized, 1);

            try
            {
                RhinoBananaPlugIn.Instance?.Settings.SetBool(SettingKey, enabled);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static void WriteLine(string message)
        {
            TryWriteLine(message);
        }

        internal static bool TryWriteApi(string context, string message, string? metadata = null)
        {
            return TryWriteScoped("API", context, message, metadata);
        }

        internal static bool TryWriteWebUi(string context, string message, string? metadata = null)
        {
            return TryWriteScoped("WebUI", context, message, metadata);
        }

        internal static bool TryWriteLine(string message)
        {
            // A false return covers both logging being off and a failed write.
            if (!Enabled)
            {
                return false;
            }

            try
            {
                Rhino.RhinoApp.WriteLine(message);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryWriteScoped(string source, string context, string message, string? metadata)
        {
            // Null or blank messages are dropped, and a blank source or context falls back to app
            // or general. For example, ("API", " views ", "loaded", null) writes
            // "[RhinoBanana][API][views] - loaded".
            var normalizedMessage = (message ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedMessage))
            {
                return false;
            }

            var normalizedSource = string.IsNullOrWhiteSpace(source) ? "app" : source.Trim();
            var normalizedContext = string.IsNullOrWhiteSpace(context) ? "general" : context.Trim();
            var normalizedMetadata = metadata?.Trim() ?? string.Empty;
            var scopedHeader = $"[RhinoBanana][{normalizedSource}][{normalizedContext}]";
            return TryWriteLine(
                string.IsNullOrWhiteSpace(normalizedMetadata)
                    ? $"{scopedHeader} - {normalizedMessage}"
                    : $"{scopedHeader} - {normalizedMessage} | metadata: {normalizedMetadata}");
        }

        /// <summary>
        /// A missing plug-in instance or a read error caches false. Once the value is cached, it is
        /// not read from settings again, so only TrySetEnabled changes it after that.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (Volatile.Read(ref _initialized) == 1)
            {
                return;
            }

            var enabled = false;
            try
            {
                enabled = RhinoBananaPlugIn.Instance?.Settings.GetBool(SettingKey, false) ?? false;
            }
            catch
            {
                enabled = false;
            }

            Volatile.Write(ref _enabled, enabled ? 1 : 0);
            Volatile.Write(ref _initialized, 1);
        }
    }
}
