/*
 * Cleans saved-prompt payloads into one consistent shape. NormalizePrompts runs each entry through
 * NormalizePrompt, drops nulls, then hands the list to SortAndLimit, which puts the newest first
 * and caps the count. NormalizePrompt builds a new payload rather than editing its input. It fills
 * defaults, gives GUID ids to entries that lack one, and derives a title from the prompt text when
 * no title is given. It passes images, the preset reference and the preset snapshot to their own
 * helpers. The only state the helpers share is the compiled whitespace regex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

internal static class PromptPayloadNormalizer
{
    /// <summary>
    /// Upper bound applied by SortAndLimit after sorting, so only the 100 newest entries by SavedAt
    /// survive.
    /// </summary>
    internal const int MaxSavedPrompts = 100;

    /// <summary>
    /// Matches any run of whitespace, including newlines and tabs, so a run can be collapsed to one
    /// space; it is compiled once and reused by every call.
    /// </summary>
    private static readonly Regex CollapseWhitespace = new Regex("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// A null collection gives an empty list, and null items are dropped because NormalizePrompt
    /// returns null for them.
    /// </summary>
    internal static List<SavedPromptPayload> NormalizePrompts(IEnumerable<SavedPromptPayload> input)
    {
        List<SavedPromptPayload> normalized = new List<SavedPromptPayload>();
        if (input == null)
        {
            return normalized;
        }

        foreach (SavedPromptPayload item in input)
        {
            SavedPromptPayload normalizedPrompt = NormalizePrompt(item);
            if (normalizedPrompt != null)
            {
                normalized.Add(normalizedPrompt);
            }
        }

        return SortAndLimit(normalized);
    }

    internal static SavedPromptPayload NormalizePrompt(SavedPromptPayload input)
    {
        if (input == null)
        {
            return null;
        }

        // A missing Data block is treated as empty, so every field below falls back to its
        // default.
        Domain.Contracts.Generated.PromptDataPayload inputData = input.Data ?? new Domain.Contracts.Generated.PromptDataPayload();
        string text = inputData.Text ?? string.Empty;
        string promptType = NormalizePromptType(inputData.PromptType);
        bool includeMatPreview = inputData.IncludeMatPreview ?? false;
        // Only the rendered-preview flag defaults to true; the other three flags default to false.
        bool includeRenderedPreview = inputData.IncludeRenderedPreview ?? true;
        bool includeDepthMap = inputData.IncludeDepthMap ?? false;
        bool includeCameraInfo = inputData.IncludeCameraInfo ?? false;
        // The top-level SavedAt wins over the one inside Data, and the chosen value is written to
        // both places so they always match.
        string savedAt = NormalizeSavedAt(input.SavedAt ?? inputData.SavedAt);
        // A blank or whitespace id counts as missing, so every normalisation of such a prompt
        // gives it a different new GUID.
        string id = (input.Id ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            id = Guid.NewGuid().ToString();
        }

        string title = NormalizeTitle(input.Title, text);
        List<PromptImagePayload> images = NormalizeImages(inputData.Images);
        return new SavedPromptPayload
        {
            Id = id,
            Title = title,
            SavedAt = savedAt,
            Data = new Domain.Contracts.Generated.PromptDataPayload
            {
                Text = text,
                PromptType = promptType,
                IncludeMatPreview = includeMatPreview,
                IncludeRenderedPreview = includeRenderedPreview,
                IncludeDepthMap = includeDepthMap,
                IncludeCameraInfo = includeCameraInfo,
                SavedAt = savedAt,
                Images = images,
                PredefinedPresetRef = NormalizePredefinedPresetRef(inputData.PredefinedPresetRef),
                PredefinedPresetSnapshot = NormalizePredefinedPresetSnapshot(inputData.PredefinedPresetSnapshot),
                SourceCommunityPromptId = inputData.SourceCommunityPromptId,
                SourceCommunityPromptDeleted = inputData.SourceCommunityPromptDeleted
            }
        };
    }

    /// <summary>
    /// Sorts the caller's list in place, descending by ordinal comparison of the SavedAt strings,
    /// with null treated as empty so it sorts last. This matches time order only when the values
    /// share a sortable format, such as the round-trip format from NormalizeSavedAt. Within the cap
    /// the same list instance is returned; above it, a new list of the first 100 is returned.
    /// </summary>
    internal static List<SavedPromptPayload> SortAndLimit(List<SavedPromptPayload> items)
    {
        items.Sort((a, b) => string.CompareOrdinal(b.SavedAt ?? string.Empty, a.SavedAt ?? string.Empty));
        return items.Count <= MaxSavedPrompts
            ? items
            : items.GetRange(0, MaxSavedPrompts);
    }

    /// <summary>
    /// Null images and images with neither a local nor a cloud path are skipped, so every kept
    /// image has at least one path.
    /// </summary>
    private static List<PromptImagePayload> NormalizeImages(IEnumerable<PromptImagePayload> input)
    {
        List<PromptImagePayload> normalized = new List<PromptImagePayload>();
        if (input == null)
        {
            return normalized;
        }

        foreach (PromptImagePayload item in input)
        {
            if (item == null)
            {
                continue;
            }

            string localPath = NormalizeImagePath(item.LocalPath);
            string cloudPath = NormalizeImagePath(item.CloudPath);
            if (string.IsNullOrWhiteSpace(localPath) && string.IsNullOrWhiteSpace(cloudPath))
            {
                continue;
            }

            string id = (item.Id ?? string.Empty).Trim();
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString();
            }

            // The prompt is trimmed but its inner whitespace is kept, unlike titles.
            string prompt = (item.Prompt ?? string.Empty).Trim();
            string mimeType = (item.MimeType ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                mimeType = "image/png";
            }

            string fileName = (item.FileName ?? string.Empty).Trim();
            // With no file name given, the last segment of the local path is used, or of the cloud
            // path if there is no local one; for example "renders/a/view.png" gives "view.png".
            // Any exception from Path.GetFileName leaves the name empty, and it is then stored as
            // null.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                string sourcePath = !string.IsNullOrWhiteSpace(localPath) ? localPath : cloudPath;
                try
                {
                    fileName = Path.GetFileName(sourcePath ?? string.Empty) ?? string.Empty;
                }
                catch
                {
                    fileName = string.Empty;
                }
            }

            // Null, zero or negative dimensions become null, so a stored size is always positive.
            double? width = item.Width > 0 ? item.Width : null;
            double? height = item.Height > 0 ? item.Height : null;

            // Blank strings are stored as null rather than empty, so absence has one
            // representation.
            normalized.Add(new PromptImagePayload
            {
                Id = id,
                Prompt = prompt,
                MimeType = mimeType,
                LocalPath = string.IsNullOrWhiteSpace(localPath) ? null : localPath,
                CloudPath = string.IsNullOrWhiteSpace(cloudPath) ? null : cloudPath,
                FileName = string.IsNullOrWhiteSpace(fileName) ? null : fileName,
                Width = width,
                Height = height
            });
        }

        return normalized;
    }

    /// <summary>
    /// Rebuilds the reference from scratch, so any extra properties are dropped. Only an object
    /// whose "kind" is the string "default", or "named" with a non-blank string "presetId",
    /// survives. Everything else becomes null, and a named id is trimmed.
    /// </summary>
    private static JsonElement? NormalizePredefinedPresetRef(JsonElement? input)
    {
        if (!input.HasValue || input.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        JsonElement value = input.Value;
        if (!value.TryGetProperty("kind", out JsonElement kindElement) || kindElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string kind = kindElement.GetString();
        if (kind == "default")
        {
            Dictionary<string, string> defaultRef = new Dictionary<string, string>
            {
                ["kind"] = "default"
            };
            return JsonSerializer.SerializeToElement(defaultRef);
        }

        if (kind != "named" || !value.TryGetProperty("presetId", out JsonElement presetIdElement) || presetIdElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string presetId = (presetIdElement.GetString() ?? string.Empty).Trim();
        if (presetId.Length == 0)
        {
            return null;
        }

        Dictionary<string, string> named = new Dictionary<string, string>
        {
            ["kind"] = "named",
            ["presetId"] = presetId
        };
        return JsonSerializer.SerializeToElement(named);
    }

    /// <summary>
    /// Returns null when all five fields are null. Otherwise it returns a new snapshot with the
    /// same five values; an empty string counts as present.
    /// </summary>
    private static PromptDataPayloadPredefinedPresetSnapshotPayload NormalizePredefinedPresetSnapshot(PromptDataPayloadPredefinedPresetSnapshotPayload input)
    {
        if (input == null)
        {
            return null;
        }

        if (input.Title == null &&
            input.SystemPrompt == null &&
            input.ColorByLayerPrompt == null &&
            input.RenderPreviewPrompt == null &&
            input.DepthMapPrompt == null)
        {
            return null;
        }

        return new PromptDataPayloadPredefinedPresetSnapshotPayload
        {
            Title = input.Title,
            SystemPrompt = input.SystemPrompt,
            ColorByLayerPrompt = input.ColorByLayerPrompt,
            RenderPreviewPrompt = input.RenderPreviewPrompt,
            DepthMapPrompt = input.DepthMapPrompt
        };
    }

    /// <summary>
    /// Trims and turns backslashes into forward slashes, so "  C:\img\a.png " becomes
    /// "C:/img/a.png"; blank input becomes an empty string, not null.
    /// </summary>
    private static string NormalizeImagePath(string input)
    {
        string normalized = (input ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            normalized = normalized.Replace('\\', '/');
        }

        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
    }

    /// <summary>
    /// A blank value is replaced by the current UTC time in round-trip "o" format. A non-blank
    /// value is returned as is, untrimmed.
    /// </summary>
    private static string NormalizeSavedAt(string value)
    {
        string normalized = value ?? string.Empty;
        return normalized.Trim().Length <= 0
            ? DateTime.UtcNow.ToString("o")
            : normalized;
    }

    /// <summary>
    /// "layout" matches in any case and with surrounding spaces; every other value, null included,
    /// becomes "viewport".
    /// </summary>
    private static string NormalizePromptType(string value)
    {
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == "layout"
            ? "layout"
            : "viewport";
    }

    /// <summary>
    /// An explicit title is collapsed and capped at 120 characters: a 150-character title keeps its
    /// first 117 characters plus "...", 120 in all. A blank title falls back to a title built from
    /// the prompt text.
    /// </summary>
    private static string NormalizeTitle(string rawTitle, string fallbackText)
    {
        string normalized = NormalizeWhitespace(rawTitle ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized.Length <= 120
                ? normalized
                : normalized.Substring(0, 117) + "...";
        }

        return TitleFrom(fallbackText);
    }

    /// <summary>
    /// Text-derived titles use a tighter cap of 40: the first 37 characters plus "...". Blank text
    /// gives "Untitled".
    /// </summary>
    private static string TitleFrom(string text)
    {
        string normalized = NormalizeWhitespace(text ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "Untitled";
        }

        return normalized.Length <= 40
            ? normalized
            : normalized.Substring(0, 37) + "...";
    }

    /// <summary>
    /// Trims, then collapses each inner whitespace run to one space, so " a \n\t b " becomes "a b".
    /// </summary>
    private static string NormalizeWhitespace(string input)
    {
        string normalized = (input ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return CollapseWhitespace.Replace(normalized, " ");
    }
}
