/*
 * Routes a prompt-image cache request to the first action whose CanHandle accepts it, in the fixed
 * order delete, download, write. The three actions share one PromptImageCacheStore. Because the
 * write action accepts every request, it handles whatever the first two decline.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api.PromptImageCache;

internal sealed class PromptImageCacheService
{
    private readonly IReadOnlyList<IPromptImageCacheAction> _actions;

    internal PromptImageCacheService()
    {
        var store = new PromptImageCacheStore();
        _actions =
        [
            new PromptImageCacheDeleteAction(store),
            new PromptImageCacheDownloadAction(store),
            new PromptImageCacheWriteAction(store)
        ];
    }

    internal async Task<PromptImageCacheActionResult> ExecuteAsync(
        PromptImageCacheRequest request,
        CancellationToken token)
    {
        if (request == null)
        {
            return PromptImageCacheActionResult.Fail("Missing request payload.");
        }

        // Order matters here: a request with a URL reaches the download action before the write
        // action could treat it as inline data.
        for (var i = 0; i < _actions.Count; i++)
        {
            var action = _actions[i];
            if (!action.CanHandle(request))
            {
                continue;
            }

            return await action.ExecuteAsync(request, token).ConfigureAwait(false);
        }

        return PromptImageCacheActionResult.Fail("Missing image data.");
    }
}
