/*
 * Buffers an HTTP content body into a byte array under a size ceiling. Oversized content is
 * rejected up front from a declared Content-Length that is too large, and again while reading.
 */
namespace RhinoBanana.Adapters.Web.Api;

internal static class HttpContentDownloadLimiter
{
    private const int BufferSize = 81920;

    internal static async Task<byte[]> ReadAllBytesAsync(HttpContent content, int maxBytes, string tooLargeMessage, CancellationToken token)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));

        var message = string.IsNullOrWhiteSpace(tooLargeMessage) ? "Payload too large." : tooLargeMessage;
        var contentLength = content.Headers.ContentLength;
        if (contentLength.HasValue && contentLength.Value > maxBytes)
            throw new InvalidOperationException(message);

        using var source = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[BufferSize];
        var totalRead = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
            if (read <= 0) break;

            // The running total is checked before each chunk is stored. With maxBytes 100 and
            // chunks of 80 and 30, the second read brings the total to 110 and throws before
            // writing, so a missing or understated Content-Length is still caught.
            totalRead += read;
            if (totalRead > maxBytes)
                throw new InvalidOperationException(message);

            await memory.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
        }

        return memory.ToArray();
    }
}
