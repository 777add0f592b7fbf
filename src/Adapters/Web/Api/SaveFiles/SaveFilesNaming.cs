/*
 * Builds file names for saved images. SanitizePromptTitle reduces free text to a part usable in a
 * file name. BuildOutputFilePath joins a title, a timestamp and an extension, then picks the first
 * such name that is not already on disk.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    internal static class SaveFilesNaming
    {
        private const string PromptTitleFallback = "Prompt";

        internal static string BuildOutputFilePath(string outputDir, string extension, string promptTitle, DateTime timestamp)
        {
            // A blank extension becomes ".png", and a missing dot is added, so "jpg" gives ".jpg".
            var safeExtension = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
            if (!safeExtension.StartsWith(".", StringComparison.Ordinal))
            {
                safeExtension = "." + safeExtension;
            }

            var safePromptTitle = (promptTitle ?? string.Empty).Trim();
            // "RB " is added unless the title already starts with it in any case, so "rb Cat" is
            // not prefixed twice.
            var prefix = safePromptTitle.StartsWith("RB ", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : "RB ";
            // The name reads like "RB Cat <yyyy-MM-dd> <HH.mm.ss.fffffff>", with seven fraction
            // digits, so two saves rarely collide.
            var filenameBase = $"{prefix}{safePromptTitle} {timestamp:yyyy-MM-dd} {timestamp:HH.mm.ss.fffffff}";
            var path = Path.Combine(outputDir, filenameBase + safeExtension);
            if (!File.Exists(path))
            {
                return path;
            }

            // When the name is taken, " (2)", " (3)" and so on go before the extension until a
            // free name turns up.
            var counter = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(outputDir, $"{filenameBase} ({counter}){safeExtension}");
                counter++;
            }

            return path;
        }

        internal static string SanitizePromptTitle(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return PromptTitleFallback;
            }

            // Control characters, and characters invalid in file names on the current platform,
            // each become a hyphen.
            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(normalized.Length);
            foreach (var character in normalized)
            {
                if (char.IsControl(character) || Array.IndexOf(invalid, character) >= 0)
                {
                    builder.Append('-');
                    continue;
                }

                builder.Append(character);
            }

            // Runs of whitespace collapse to one space, and trailing dots and spaces are dropped.
            // On a platform where '/' is invalid, " a/b.. " becomes "a-b". A result that ends up
            // empty falls back to "Prompt".
            var safe = Regex.Replace(builder.ToString(), "\\s+", " ").Trim();
            safe = safe.TrimEnd('.', ' ');

            return safe.Length == 0 ? PromptTitleFallback : safe;
        }
    }
}
