/*
 * Defines the result record for prompt-image-cache actions and a delete action that claims a
 * request when its trimmed action equals "delete" in any casing. The action hands the request path
 * to the store's synchronous Delete and wraps its result in an already-completed task.
 */
namespace RhinoBanana.Adapters.Web.Api.PromptImageCache;

internal sealed record PromptImageCacheActionResult(
    bool Success,
    string? Error,
    string? Path,
    string? FileName)
{
    /// <summary>
    /// Ok leaves Error null and Fail leaves Path and FileName null, so callers should read Success
    /// first to know which fields are filled.
    /// </summary>
    internal static PromptImageCacheActionResult Ok(string? path = null, string? fileName = null) =>
        new(true, null, path, fileName);

    internal static PromptImageCacheActionResult Fail(string error) =>
        new(false, error, null, null);
}

internal sealed class PromptImageCacheDeleteAction : IPromptImageCacheAction
{
    private readonly PromptImageCacheStore _store;

    internal PromptImageCacheDeleteAction(PromptImageCacheStore store)
    {
        _store = store;
    }

    public bool CanHandle(Domain.Contracts.Generated.PromptImageCacheRequest request)
        => string.Equals((request.Action ?? string.Empty).Trim(), "delete", StringComparison.OrdinalIgnoreCase);

    public Task<PromptImageCacheActionResult> ExecuteAsync(
        Domain.Contracts.Generated.PromptImageCacheRequest request,
        CancellationToken token)
    {
        return Task.FromResult(_store.Delete(request.Path));
    }
}
