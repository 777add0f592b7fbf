/*
 * Turns image data that arrives as a data URL, bare base64 text or a local file into bytes and a
 * file extension. DecodeDataUrl takes the extension from the declared MIME type through
 * MimeToExtension. TryDecodeBase64Image and IsLocalImageFile instead look at the leading bytes
 * with DetectImageExtension, so the content decides rather than a label. All members are static
 * and keep no state.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    internal static class SaveFilesImageInspector
    {
        internal static (byte[] bytes, string extension) DecodeDataUrl(string dataUrl)
        {
            var value = dataUrl.Trim();
            var commaIndex = value.IndexOf(',');
            if (commaIndex < 0)
            {
                throw new FormatException("Invalid data URL.");
            }

            // The first five characters are taken as the scheme prefix and skipped, and the
            // metadata is the text between them and the first comma. A comma before index five
            // makes Substring throw.
            var metadata = value.Substring(5, commaIndex - 5);
            var payload = value.Substring(commaIndex + 1);
            // A ";base64" parameter anywhere in the metadata, in any case, marks the payload as
            // base64. The MIME type is the part before the first semicolon.
            var isBase64 = metadata.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) >= 0;
            var mime = metadata.Split(';')[0].Trim();
            // An unknown or empty MIME type falls back to ".png" instead of failing.
            var extension = MimeToExtension(mime) ?? ".png";
            byte[] bytes;

            if (isBase64)
            {
                bytes = Convert.FromBase64String(payload);
            }
            else
            {
                // A payload that is not base64 is percent-decoded and stored as its UTF-8 bytes.
                var decoded = Uri.UnescapeDataString(payload);
                bytes = Encoding.UTF8.GetBytes(decoded);
            }

            return (bytes, extension);
        }

        internal static bool TryDecodeBase64Image(string source, out byte[] bytes, out string extension)
        {
            // The out values are set first, so every false return leaves empty bytes and ".png".
            bytes = Array.Empty<byte>();
            extension = ".png";

            var value = (source ?? string.Empty).Trim();
            // Text shorter than 128 characters is rejected before any decoding is tried.
            if (value.Length < 128)
            {
                return false;
            }

            // Only the base64 alphabet, padding and line breaks pass. Convert.FromBase64String
            // ignores the line breaks.
            if (!Regex.IsMatch(value, "^[A-Za-z0-9+/=\\r\\n]+$"))
            {
                return false;
            }

            try
            {
                bytes = Convert.FromBase64String(value);
            }
            catch
            {
                return false;
            }

            // Decoding alone is not enough: the bytes must also start with a known image
            // signature, and the detected extension replaces the default.
            var detected = DetectImageExtension(bytes);
            if (detected is null)
            {
                return false;
            }

            extension = detected;
            return true;
        }

        /// <summary>
        /// Compares the leading signature bytes for PNG, JPEG, WebP, GIF and BMP, in that order,
        /// and returns the first match or null. Each check tests the length first, so short or
        /// empty arrays give null. The WebP check skips bytes 4 to 7, and the GIF check accepts
        /// either of two values in the fifth byte.
        /// </summary>
        internal static string? DetectImageExtension(byte[] bytes)
        {
            if (bytes.Length >= 8 &&
                bytes[0] == 0x89 &&
                bytes[1] == 0x50 &&
                bytes[2] == 0x4E &&
                bytes[3] == 0x47 &&
                bytes[4] == 0x0D &&
                bytes[5] == 0x0A &&
                bytes[6] == 0x1A &&
                bytes[7] == 0x0A)
            {
                return ".png";
            }

            if (bytes.Length >= 3 &&
                bytes[0] == 0xFF &&
                bytes[1] == 0xD8 &&
                bytes[2] == 0xFF)
            {
                return ".jpg";
            }

            if (bytes.Length >= 12 &&
                bytes[0] == 0x52 &&
                bytes[1] == 0x49 &&
                bytes[2] == 0x46 &&
                bytes[3] == 0x46 &&
                bytes[8] == 0x57 &&
                bytes[9] == 0x45 &&
                bytes[10] == 0x42 &&
                bytes[11] == 0x50)
            {
                return ".webp";
            }

            if (bytes.Length >= 6 &&
                bytes[0] == 0x47 &&
                bytes[1] == 0x49 &&
                bytes[2] == 0x46 &&
                bytes[3] == 0x38 &&
                (bytes[4] == 0x39 || bytes[4] == 0x37) &&
                bytes[5] == 0x61)
            {
                return ".gif";
            }

            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
            {
                return ".bmp";
            }

            return null;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, and null counts as empty. SVG maps to
        /// ".svg" even though DetectImageExtension has no SVG signature.
        /// </summary>
        internal static string? MimeToExtension(string mime)
        {
            return (mime ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "image/jpg" => ".jpg",
                "image/webp" => ".webp",
                "image/gif" => ".gif",
                "image/svg+xml" => ".svg",
                "image/bmp" => ".bmp",
                _ => null
            };
        }

        internal static bool IsLocalImageFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // The file extension is tried first. Any exception from ContentTypeProvider is
            // swallowed, so the byte check still runs.
            try
            {
                var contentType = ContentTypeProvider.GetContentType(Path.GetExtension(path));
                if (ContentTypeProvider.IsCommonWebImage(contentType))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Twelve bytes cover the longest signature that DetectImageExtension compares.
                var buffer = new byte[12];
                using var stream = File.OpenRead(path);
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    return false;
                }

                // Shrinking the buffer to the bytes actually read makes the length checks reject
                // files too short for a signature.
                if (read < buffer.Length)
                {
                    Array.Resize(ref buffer, read);
                }

                return DetectImageExtension(buffer) is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Longer text is cut and gets "...", so ("abcdef", 3) gives "abc..." and the result can
        /// exceed maxLength by three. Null, empty text or a limit of zero or less gives an empty
        /// string.
        /// </summary>
        internal static string Truncate(string source, int maxLength)
        {
            if (string.IsNullOrEmpty(source) || maxLength <= 0)
            {
                return string.Empty;
            }

            return source.Length <= maxLength
                ? source
                : source.Substring(0, maxLength) + "...";
        }
    }
}
