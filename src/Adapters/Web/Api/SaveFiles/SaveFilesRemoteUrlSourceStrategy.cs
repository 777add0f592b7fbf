/*
 * Saves an image fetched from an http or https source. SaveAsync first checks the URL against
 * SaveFilesRemotePolicy. It then downloads through the shared client with the context's auth
 * header, byte limit, token and request id. It picks an extension and writes the bytes to a path
 * built by SaveFilesNaming from the context's output folder, prompt title and timestamp.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Handles "http://" and "https://" sources by downloading the image through the remote
    /// download client and writing it into the output directory under a generated name.
    /// </summary>
    internal sealed class SaveFilesRemoteUrlSourceStrategy : ISaveFilesSourceStrategy
    {
        private readonly SaveFilesRemoteDownloadClient _downloadClient;

        internal SaveFilesRemoteUrlSourceStrategy(SaveFilesRemoteDownloadClient downloadClient)
        {
            _downloadClient = downloadClient;
        }

        public bool CanHandle(string source)
        {
            // Leading spaces are skipped and a null source reads as empty, so a null source is
            // never claimed.
            var trimmed = (source ?? string.Empty).TrimStart();
            return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<string?> SaveAsync(string source, SaveFilesExecutionContext context)
        {
            var uri = new Uri(source.Trim());
            // The policy check runs before any request, so a host it rejects is never contacted.
            // The error quotes the URL only up to its path, leaving out the query.
            if (!SaveFilesRemotePolicy.IsAllowedRemoteDownloadUri(uri))
                throw new InvalidOperationException("Image URL is not allowed: " + SaveFilesImageInspector.Truncate(uri.GetLeftPart(UriPartial.Path), 200));

            var (bytes, contentType) = await _downloadClient
                .DownloadAsync(uri, context.AuthHeader ?? string.Empty, context.MaxBytes, context.Token, context.RequestId)
                .ConfigureAwait(false);
            // The bytes' own signature wins over the server's content type. When neither gives a
            // known image, the method throws before anything is written.
            var extension = SaveFilesImageInspector.DetectImageExtension(bytes)
                            ?? SaveFilesImageInspector.MimeToExtension(contentType ?? string.Empty)
                            ?? throw new InvalidOperationException("Downloaded file is not a supported image.");
            var destination = SaveFilesNaming.BuildOutputFilePath(
                context.OutputDir,
                extension,
                context.PromptTitle,
                context.Timestamp);
            await Storage.AsyncFile.WriteAllBytesAsync(destination, bytes, context.Token).ConfigureAwait(false);
            return destination;
        }
    }
}
