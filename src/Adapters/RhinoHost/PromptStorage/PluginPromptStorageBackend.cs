/*
 * Keeps the raw prompt text in the plugin's settings instead of a document, so the prompts are
 * shared across documents. It uses the same key string as the document backend, but in a separate
 * store. If settings are unavailable, reads return false and writes throw.
 */
using RhinoBanana.Adapters.Web.Api;

namespace RhinoBanana.Adapters.RhinoHost.PromptStorage;

internal sealed class PluginPromptStorageBackend : IPromptStorageBackend
{
    public string StorageKey => "plugin-prompts";

    public bool TryReadRawPrompts(out string raw, out string error)
    {
        var settings = RhinoBananaPlugIn.Instance?.Settings;
        if (settings == null)
        {
            raw = string.Empty;
            error = "Plugin settings unavailable.";
            return false;
        }

        raw = settings.GetString("RhinoBanana.Prompts", string.Empty) ?? string.Empty;
        error = string.Empty;
        return true;
    }

    public void WriteRawPrompts(string raw)
    {
        var settings = RhinoBananaPlugIn.Instance?.Settings;
        if (settings == null)
        {
            throw new InvalidOperationException("Plugin settings unavailable.");
        }

        settings.SetString("RhinoBanana.Prompts", raw);
    }
}
