/*
 * Parses a user's constants JSON and lays it over a fresh copy of the built-in defaults through
 * the recursive Merge. The merged tree is then deserialized into AppConstants with
 * case-insensitive names. TryLoadMerged returns false with a message for a root that is not an
 * object, a value whose kind clashes with the default, and parse or conversion errors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Domain.Models;

namespace RhinoBanana.Domain.Contracts;

/// <summary>
/// Reads a user's constants file: its values are laid over the built-in defaults, so a file may
/// hold only the keys it changes. A value whose JSON kind differs from the default's is rejected.
/// </summary>
internal static class AppConstantsContractLoader
{
    internal static bool TryLoadMerged(string json, out AppConstants constants, out string? error)
    {
        constants = null!;
        try
        {
            // A root array, a scalar or a literal null fails here. Text that isn't JSON at all
            // throws instead and lands in the catch.
            if (JsonNode.Parse(json) is not JsonObject file)
            {
                error = "The constants file must hold a JSON object.";
                return false;
            }

            // The defaults are parsed anew on each call, so merging into them never alters the
            // shared text.
            var merged = (JsonObject)JsonNode.Parse(AppContracts.AppConstantsDefaultsJson)!;
            error = Merge(merged, file, "");
            if (error != null)
            {
                return false;
            }

            constants = merged.Deserialize<AppConstants>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            return constants != null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string? Merge(JsonObject target, JsonObject source, string path)
    {
        foreach (var (key, value) in source.ToArray())
        {
            var keyPath = path + "/" + key;
            var current = target[key];
            if (current is JsonObject currentObject && value is JsonObject valueObject)
            {
                var error = Merge(currentObject, valueObject, keyPath);
                if (error != null)
                {
                    return error;
                }

                continue;
            }

            // The kind check is skipped for keys absent from the defaults and for null on either
            // side. True and false count as one kind, so a default of false accepts true. Example:
            // a default of 5 overridden by "5" under key x gives "/x: expected Number, got
            // String."
            if (current != null && value != null && current.GetValueKind() != value.GetValueKind()
                && !(IsBoolean(current) && IsBoolean(value)))
            {
                return $"{keyPath}: expected {current.GetValueKind()}, got {value.GetValueKind()}.";
            }

            // The value is cloned because a JsonNode can belong to only one parent. An explicit
            // JSON null overwrites the default.
            target[key] = value?.DeepClone();
        }

        return null;
    }

    private static bool IsBoolean(JsonNode node) => node.GetValueKind() is JsonValueKind.True or JsonValueKind.False;
}
