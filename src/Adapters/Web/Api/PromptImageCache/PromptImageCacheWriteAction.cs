/*
 * Saves an inline image, sent as base64 text or as a data URL, into the prompt-image cache. It
 * accepts every request and is the last action PromptImageCacheService tries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api.PromptImageCache;

internal sealed class PromptImageCacheWriteAction : IPromptImageCacheAction
{
    private readonly PromptImageCacheStore _store;

    internal PromptImageCacheWriteAction(PromptImageCacheStore store)
    {
        _store = store;
    }

    public bool CanHandle(PromptImageCacheRequest request)
    {
        return true;
    }

    public async Task<PromptImageCacheActionResult> ExecuteAsync(PromptImageCacheRequest request, CancellationToken token)
    {
        var base64 = (request.DataBase64 ?? string.Empty).Trim();
        // DataBase64 wins. Otherwise everything after the first comma of DataUrl is taken, so
        // "data:image/png;base64,QUJD" yields "QUJD". The media type in the data URL prefix is not
        // read, and the MIME type comes only from request.MimeType.
        if (string.IsNullOrWhiteSpace(base64) && !string.IsNullOrWhiteSpace(request.DataUrl))
        {
            var dataUrl = request.DataUrl;
            var comma = dataUrl.IndexOf(',');
            if (comma >= 0 && comma < dataUrl.Length - 1)
            {
                base64 = dataUrl.Substring(comma + 1).Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(base64))
        {
            return PromptImageCacheActionResult.Fail("Missing image data.");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(base64);
        }
        catch
        {
            return PromptImageCacheActionResult.Fail("Invalid base64 image data.");
        }

        // The size is checked after decoding, against the same MaxInboundBytes limit the download
        // action uses.
        var maxBytes = Services.AppConstantsProvider.Current.WebServer.MaxInboundBytes;
        if (bytes.Length > maxBytes)
        {
            return PromptImageCacheActionResult.Fail("Image too large.");
        }

        return await _store.SaveBytesAsync(request, bytes, request.MimeType, token).ConfigureAwait(false);
    }
}
