/*
 * Handler for one kind of prompt image cache request: CanHandle reports whether it accepts a
 * request, and ExecuteAsync performs it with cancellation.
 */
namespace RhinoBanana.Adapters.Web.Api.PromptImageCache;

internal interface IPromptImageCacheAction
{
    bool CanHandle(RhinoBanana.Domain.Contracts.Generated.PromptImageCacheRequest request);
    Task<PromptImageCacheActionResult> ExecuteAsync(RhinoBanana.Domain.Contracts.Generated.PromptImageCacheRequest request, CancellationToken token);
}
