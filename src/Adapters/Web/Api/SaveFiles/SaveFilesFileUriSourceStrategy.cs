using System;
using System.IO;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Handles "file://" URIs by copying the referenced local image file into the output
    /// directory under a generated output name that keeps its extension.
    /// </summary>
    internal sealed class SaveFilesFileUriSourceStrategy : ISaveFilesSourceStrategy
    {
        public bool CanHandle(string source)
        {
            return (source ?? string.Empty).TrimStart().StartsWith("file://", StringComparison.OrdinalIgnoreCase);
        }

        public Task<string?> SaveAsync(string source, SaveFilesExecutionContext context)
        {
            // This throws UriFormatException when the string is not a valid URI.
            var uri = new Uri((source ?? string.Empty).Trim());
            var local = uri.LocalPath;
            if (string.IsNullOrWhiteSpace(local) || !File.Exists(local))
                throw new FileNotFoundException("File URL does not exist: " + SaveFilesImageInspector.Truncate(uri.ToString(), 200));

            if (!SaveFilesImageInspector.IsLocalImageFile(local))
                throw new InvalidOperationException("Only local image files can be saved.");

            var extension = Path.GetExtension(local);
            // Always copy file:// sources into the target output dir (unlike a bare absolute path,
            // which is reused in place when it already lives inside the output dir).
            var destination = SaveFilesNaming.BuildOutputFilePath(
                context.OutputDir,
                extension,
                context.PromptTitle,
                context.Timestamp);
            File.Copy(local, destination, overwrite: false);
            return Task.FromResult<string?>(destination);
        }
    }
}
