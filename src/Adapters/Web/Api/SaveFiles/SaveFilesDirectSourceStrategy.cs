using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Handles direct file paths and bare base64 image payloads that did not match the more
    /// specific data-URL/http-url/file-URL strategies. An existing image file that already lives
    /// inside the target output directory is reused in place; one outside that directory is
    /// copied in under a generated output name that keeps its extension. A bare base64 string is
    /// decoded only when it round-trips to a recognized image format; anything else is treated as
    /// an unrecognized reference and surfaces an error.
    /// </summary>
    internal sealed class SaveFilesDirectSourceStrategy : ISaveFilesSourceStrategy
    {
        private static readonly Regex KnownSourcePrefix = new(
            "^\\s*(data:|https?://|file://)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public bool CanHandle(string source)
        {
            // This is the fallback strategy for anything without a data, http(s) or file prefix,
            // so it has to stay in agreement with what the other strategies claim.
            return !KnownSourcePrefix.IsMatch(source ?? string.Empty);
        }

        public async Task<string?> SaveAsync(string source, SaveFilesExecutionContext context)
        {
            var normalized = (source ?? string.Empty).Trim();
            // A blank source returns null instead of throwing.
            if (normalized.Length == 0)
                return null;

            if (File.Exists(normalized))
            {
                var fullPath = Path.GetFullPath(normalized);
                if (!SaveFilesImageInspector.IsLocalImageFile(fullPath))
                    throw new InvalidOperationException("Only local image files can be saved.");
                string outputRoot = Path.GetFullPath(context.OutputDir);
                // The directory separator is appended so that a sibling folder such as "out2" does
                // not count as inside "out".
                if (fullPath.StartsWith(outputRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fullPath, outputRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return fullPath;
                }

                var extension = Path.GetExtension(fullPath);
                var destination = SaveFilesNaming.BuildOutputFilePath(
                    context.OutputDir,
                    extension,
                    context.PromptTitle,
                    context.Timestamp);
                // With overwrite set to false, the copy throws if the generated name already
                // exists.
                File.Copy(fullPath, destination, overwrite: false);
                return destination;
            }

            // Tried only when no file exists at that path, so a path that happens to look like
            // base64 is treated as a file.
            if (SaveFilesImageInspector.TryDecodeBase64Image(
                    normalized,
                    out var bytes,
                    out var extensionFromBinary))
            {
                var destination = SaveFilesNaming.BuildOutputFilePath(
                    context.OutputDir,
                    extensionFromBinary,
                    context.PromptTitle,
                    context.Timestamp);
                await Storage.AsyncFile.WriteAllBytesAsync(destination, bytes, context.Token).ConfigureAwait(false);
                return destination;
            }

            // The reference is cut to 160 characters so a long payload does not flood the error
            // message.
            throw new FileNotFoundException(
                "Unrecognized file reference (not a URL/data URL/base64 image, and not an existing path): "
                    + SaveFilesImageInspector.Truncate(normalized, 160));
        }
    }
}
