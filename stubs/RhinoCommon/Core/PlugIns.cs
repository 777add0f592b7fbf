// Stand-in for RhinoCommon (Rhino is not rebuilt here): plug-in base and its settings, in memory for the session.
using System.Collections.Concurrent;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
    }

    public enum PlugInLoadTime
    {
        AtStartup,
    }

    public class PersistentSettings
    {
        private readonly ConcurrentDictionary<string, object> _values = new(StringComparer.Ordinal);

        public bool GetBool(string key, bool defaultValue) =>
            _values.TryGetValue(key, out var value) && value is bool b ? b : defaultValue;

        public void SetBool(string key, bool value) => _values[key] = value;

        public string GetString(string key, string defaultValue) =>
            _values.TryGetValue(key, out var value) && value is string s ? s : defaultValue;

        public void SetString(string key, string value) => _values[key] = value;
    }

    public abstract class PlugIn
    {
        // Kept per plug-in id for the whole session, so a plug-in loaded again sees its earlier settings.
        private static readonly ConcurrentDictionary<Guid, PersistentSettings> SessionSettings = new();

        protected PlugIn()
        {
            Settings = SessionSettings.GetOrAdd(GetType().GUID, _ => new PersistentSettings());
        }

        public PersistentSettings Settings { get; }

        public virtual PlugInLoadTime LoadTime { get; }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}
