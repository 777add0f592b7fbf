/*
 * Reads and writes the saved-prompt list as one JSON string through an IPromptStorageBackend,
 * reporting each outcome as a result object instead of throwing. Reading goes from the backend's
 * raw string into PromptStorageSerializer.TryReadPrompts. That first sanitises known optional
 * fields in the raw JSON tree, then deserializes and runs
 * PromptPayloadNormalizer.NormalizePrompts, which also sorts and caps the list. Writing serializes
 * the list and hands the string to the backend. An empty list is stored as an empty string, which
 * reads back as a successful empty list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

/// <summary>
/// On failure, Prompts holds an empty list rather than null, so callers can use it without a null
/// check.
/// </summary>
internal sealed class PromptStorageReadResult
{
    internal bool Success { get; set; }
    internal List<SavedPromptPayload> Prompts { get; set; } = new List<SavedPromptPayload>();
    internal string Error { get; set; } = string.Empty;
}

internal sealed class PromptStorageWriteResult
{
    internal bool Success { get; set; }
    internal string Error { get; set; } = string.Empty;
}

internal sealed class PromptStorageRepository
{
    private readonly IPromptStorageBackend _backend;

    internal PromptStorageRepository(IPromptStorageBackend backend)
    {
        _backend = backend ?? throw new ArgumentNullException("backend");
    }

    internal string StorageKey => _backend.StorageKey;

    internal PromptStorageReadResult ReadPrompts()
    {
        // A backend read failure comes back with the backend's message, or a generic message when
        // that is null.
        if (!_backend.TryReadRawPrompts(out string raw, out string readError))
        {
            return new PromptStorageReadResult
            {
                Success = false,
                Error = readError ?? "Unable to read prompt storage.",
                Prompts = new List<SavedPromptPayload>()
            };
        }

        // A parse failure comes back as a failed read with an empty list; nothing is partly
        // recovered.
        PromptStorageSerializer.PromptReadResult result = PromptStorageSerializer.TryReadPrompts(raw);
        if (!result.Success)
        {
            return new PromptStorageReadResult
            {
                Success = false,
                Error = result.Error,
                Prompts = new List<SavedPromptPayload>()
            };
        }

        return new PromptStorageReadResult
        {
            Success = true,
            Prompts = result.Prompts,
            Error = string.Empty
        };
    }

    /// <summary>
    /// The list is written as given. Nothing here normalises, sorts or caps it, and any exception
    /// from serializing or the backend becomes a failed result carrying the exception message.
    /// </summary>
    internal PromptStorageWriteResult WritePrompts(List<SavedPromptPayload> prompts)
    {
        try
        {
            // An empty list is written as an empty string rather than "[]". TryReadPrompts treats
            // a blank string as a successful empty read, so the round trip still works.
            string serializedValue = prompts.Count > 0
                ? PromptStorageSerializer.SerializePrompts(prompts)
                : string.Empty;
            _backend.WriteRawPrompts(serializedValue);
            return new PromptStorageWriteResult { Success = true, Error = string.Empty };
        }
        catch (Exception ex)
        {
            return new PromptStorageWriteResult { Success = false, Error = ex.Message };
        }
    }
}

internal static class PromptStorageSerializer
{
    /// <summary>
    /// The same message is returned for every parse failure, whether the JSON is malformed or only
    /// has the wrong shape.
    /// </summary>
    private const string CorruptStorageError = "Saved prompts data is invalid JSON. Please repair or clear prompt storage before saving.";

    internal sealed class PromptReadResult
    {
        internal bool Success { get; set; }
        internal List<SavedPromptPayload> Prompts { get; set; } = new List<SavedPromptPayload>();
        internal string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// A null, empty or whitespace string is a successful read with no prompts, not an error.
    /// </summary>
    internal static PromptReadResult TryReadPrompts(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new PromptReadResult { Success = true, Prompts = new List<SavedPromptPayload>() };
        }

        try
        {
            // Sanitising first drops malformed optional fields, so one bad value does not make the
            // whole list fail to deserialize.
            List<SavedPromptPayload> parsed = JsonSerializer.Deserialize<List<SavedPromptPayload>>(SanitizeV2PromptMetadata(raw));
            return new PromptReadResult { Success = true, Prompts = PromptPayloadNormalizer.NormalizePrompts(parsed) };
        }
        catch
        {
            return new PromptReadResult { Success = false, Error = CorruptStorageError, Prompts = new List<SavedPromptPayload>() };
        }
    }

    /// <summary>
    /// Hides the difference between empty and unreadable storage: both give an empty list.
    /// </summary>
    internal static List<SavedPromptPayload> ReadPrompts(string raw)
    {
        return TryReadPrompts(raw).Prompts;
    }

    internal static string SerializePrompts(IEnumerable<SavedPromptPayload> prompts)
    {
        return JsonSerializer.Serialize(prompts);
    }

    /// <summary>
    /// Works on a mutable JSON tree. A root that is not an array is returned unchanged for the
    /// deserializer to handle. Entries that are not objects, or whose "data" is not an object, are
    /// left untouched.
    /// </summary>
    private static string SanitizeV2PromptMetadata(string raw)
    {
        JsonNode root = JsonNode.Parse(raw);
        if (root is not JsonArray entries)
        {
            return raw;
        }

        foreach (JsonNode entryNode in entries)
        {
            if (entryNode is not JsonObject entry)
            {
                continue;
            }

            if (entry["data"] is not JsonObject data)
            {
                continue;
            }

            SanitizePredefinedPresetRef(data);
            SanitizePredefinedPresetSnapshot(data);
            SanitizeStringProperty(data, "sourceCommunityPromptId");
            SanitizeBooleanProperty(data, "sourceCommunityPromptDeleted");
        }

        // The edited tree is written back to a string so the typed deserializer reads the cleaned
        // values.
        return root.ToJsonString();
    }

    /// <summary>
    /// Applies the same rules as NormalizePredefinedPresetRef, but on the raw JSON, before typed
    /// deserialization. A missing, null or non-object value is removed, and an accepted one is
    /// replaced by a new object holding only "kind" and, for "named", the trimmed "presetId".
    /// </summary>
    private static void SanitizePredefinedPresetRef(JsonObject data)
    {
        if (data["predefinedPresetRef"] is not JsonObject source)
        {
            data.Remove("predefinedPresetRef");
            return;
        }

        if (!TryGetString(source, "kind", out string kind))
        {
            data.Remove("predefinedPresetRef");
            return;
        }

        if (kind == "default")
        {
            data["predefinedPresetRef"] = new JsonObject { ["kind"] = "default" };
            return;
        }

        if (kind != "named" || !TryGetString(source, "presetId", out string presetId))
        {
            data.Remove("predefinedPresetRef");
            return;
        }

        string normalizedPresetId = presetId.Trim();
        if (normalizedPresetId.Length == 0)
        {
            data.Remove("predefinedPresetRef");
            return;
        }

        JsonObject namedRef = new JsonObject
        {
            ["kind"] = "named",
            ["presetId"] = normalizedPresetId
        };
        data["predefinedPresetRef"] = namedRef;
    }

    /// <summary>
    /// Builds a new object from the five known fields only. If none survives, the property is
    /// removed. For example, {"title": 5} is removed entirely, while {"title": null} is kept and
    /// later dropped by the normaliser because all its fields are null.
    /// </summary>
    private static void SanitizePredefinedPresetSnapshot(JsonObject data)
    {
        if (data["predefinedPresetSnapshot"] is not JsonObject source)
        {
            data.Remove("predefinedPresetSnapshot");
            return;
        }

        JsonObject target = new JsonObject();
        CopyStringOrNull(source, target, "title");
        CopyStringOrNull(source, target, "systemPrompt");
        CopyStringOrNull(source, target, "colorByLayerPrompt");
        CopyStringOrNull(source, target, "renderPreviewPrompt");
        CopyStringOrNull(source, target, "depthMapPrompt");
        if (target.Count == 0)
        {
            data.Remove("predefinedPresetSnapshot");
            return;
        }

        data["predefinedPresetSnapshot"] = target;
    }

    /// <summary>
    /// A JSON null is not a JsonValue, so an explicit null is removed along with numbers, objects
    /// and other non-string values.
    /// </summary>
    private static void SanitizeStringProperty(JsonObject data, string propertyName)
    {
        if (!data.TryGetPropertyValue(propertyName, out JsonNode valueNode))
        {
            return;
        }

        if (valueNode is JsonValue jsonValue && jsonValue.TryGetValue<string>(out _))
        {
            return;
        }

        data.Remove(propertyName);
    }

    /// <summary>
    /// Only real JSON booleans are kept; a string such as "true" is removed rather than converted.
    /// </summary>
    private static void SanitizeBooleanProperty(JsonObject data, string propertyName)
    {
        if (!data.TryGetPropertyValue(propertyName, out JsonNode valueNode))
        {
            return;
        }

        if (valueNode is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out _))
        {
            return;
        }

        data.Remove(propertyName);
    }

    /// <summary>
    /// Absent fields are skipped and explicit nulls are copied as null. String values are copied,
    /// and any other value kind is silently left out.
    /// </summary>
    private static void CopyStringOrNull(JsonObject source, JsonObject target, string propertyName)
    {
        if (!source.TryGetPropertyValue(propertyName, out JsonNode valueNode))
        {
            return;
        }

        if (valueNode == null)
        {
            target[propertyName] = null;
            return;
        }

        if (valueNode is JsonValue value && value.TryGetValue<string>(out string text))
        {
            target[propertyName] = text;
        }
    }

    /// <summary>
    /// On failure the out value is an empty string, never null, so callers can use it without a
    /// null check.
    /// </summary>
    private static bool TryGetString(JsonObject source, string propertyName, out string value)
    {
        value = string.Empty;
        if (source.TryGetPropertyValue(propertyName, out JsonNode valueNode)
            && valueNode is JsonValue jsonValue
            && jsonValue.TryGetValue<string>(out string text)
            && text != null)
        {
            value = text;
            return true;
        }

        return false;
    }
}
