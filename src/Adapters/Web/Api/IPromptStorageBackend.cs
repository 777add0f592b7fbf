
namespace RhinoBanana.Adapters.Web.Api;

/// <summary>
/// Storage backend for image prompts, handling both document strings and plugin settings
/// </summary>
internal interface IPromptStorageBackend
{
    string StorageKey { get; }
    bool TryReadRawPrompts(out string raw, out string error);
    void WriteRawPrompts(string raw);
}
