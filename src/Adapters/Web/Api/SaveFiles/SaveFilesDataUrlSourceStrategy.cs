using System;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Handles "data:image/&hellip;;base64,&hellip;" URLs by decoding the embedded base64 payload
    /// directly. Reports an error if the decoded payload exceeds the configured per-file size cap.
    /// </summary>
    internal sealed class SaveFilesDataUrlSourceStrategy : ISaveFilesSourceStrategy
    {
        /// <summary>
        /// Leading whitespace is ignored, so " data:..." is still handled here.
        /// </summary>
        public bool CanHandle(string source)
        {
            return (source ?? string.Empty).TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<string?> SaveAsync(string source, SaveFilesExecutionContext context)
        {
            var (bytes, extension) = SaveFilesImageInspector.DecodeDataUrl(source);
            // The size limit is checked only after the whole payload has been decoded.
            if (bytes.Length > context.MaxBytes)
                throw new InvalidOperationException($"Image too large ({bytes.Length} bytes).");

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
