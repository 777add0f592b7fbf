/*
 * Copies the items of a JSON array into a new JsonElement array. An element that is not an array
 * yields an empty array instead of the exception that EnumerateArray would throw.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RhinoBanana.Adapters.Web;

internal static class JsonElementArrayExtensions
{
    internal static JsonElement[] EnumerateArrayToArray(this JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array)
            return Array.Empty<JsonElement>();

        return EnumerateArrayToArray(element.EnumerateArray());
    }

    internal static JsonElement[] EnumerateArrayToArray(this JsonElement.ArrayEnumerator enumerator)
    {
        var values = new List<JsonElement>();
        while (enumerator.MoveNext())
            values.Add(enumerator.Current);
        return values.ToArray();
    }
}
