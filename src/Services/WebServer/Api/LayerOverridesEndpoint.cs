/*
 * Reads and writes per-layer override phrases and layer hint settings, stored as JSON in a string
 * entry of the active Rhino document. A GET returns the overrides and layerHints parsed from the
 * stored entry, or empty maps when nothing is stored or no document is open. A POST reads a
 * size-limited body, normalizes both maps, stores them, and echoes the normalized maps with
 * success set to true. Both kinds of document access run inside RhinoApp.InvokeOnUiThread and are
 * bridged back through a TaskCompletionSource. ParseStoredPayload reads the stored text and also
 * accepts a flat layer-to-phrase dictionary.
 */
using System.Text.Json;
using RhinoBanana.Domain.Contracts.Generated;
using System.Text.Json.Serialization;
using Rhino;

namespace RhinoBanana.Services.WebServer.Api;

internal sealed class LayerOverridesEndpoint : IApiEndpoint
{
    /// <summary>
    /// Uses an exact, case-insensitive comparison with the route rather than a prefix match.
    /// </summary>
    public bool Matches(HttpRequest request)
        => string.Equals(request.Path, AppConstantsProvider.Current.WebServer.Api.Routes.DocLayerOverrides, StringComparison.OrdinalIgnoreCase);

    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (request.IsGet)
        {
            try
            {
                byte[] json = await GetLayerOverridesJsonAsync(token).ConfigureAwait(false);
                await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
            }

            return;
        }

        if (request.IsPost)
        {
            try
            {
                int maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
                // The body read is capped at MaxInboundBytes from configuration.
                byte[] body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
                // A JSON null body gives a null payload, so both maps arrive as null and normalize
                // to empty, which clears the stored entry.
                var payload = JsonSerializer.Deserialize<SetLayerOverridesRequest>(body);
                var overrides = payload?.Overrides;
                var layerHints = payload?.LayerHints;
                byte[] json = await SetLayerOverridesJsonAsync(overrides, layerHints, token).ConfigureAwait(false);
                await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
            }

            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
            .ConfigureAwait(false);
    }

    private static Task<byte[]> GetLayerOverridesJsonAsync(CancellationToken token)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                // The defaults are empty maps, so a missing document or an empty entry still
                // serializes as {"overrides":{},"layerHints":{}}.
                var overrides = new Dictionary<string, string>();
                var layerHints = new Dictionary<string, LayerHintConfig>();

                var doc = RhinoDoc.ActiveDoc;
                if (doc is not null)
                {
                    string key = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.LayerOverrides;
                    string raw = doc.Strings.GetValue(key) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        var payload = ParseStoredPayload(raw);
                        overrides = payload.Overrides ?? new Dictionary<string, string>();
                        layerHints = payload.LayerHints ?? new Dictionary<string, LayerHintConfig>();
                    }
                }

                // Anonymous property names become the JSON keys unchanged, so the response uses
                // the same "overrides" and "layerHints" keys as the request contract.
                string json = JsonSerializer.Serialize(new
                {
                    overrides = overrides,
                    layerHints = layerHints
                });
                tcs.SetResult(System.Text.Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    private static Task<byte[]> SetLayerOverridesJsonAsync(
        Dictionary<string, string>? overrides,
        Dictionary<string, LayerHintConfig>? layerHints,
        CancellationToken token)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                // No open document is reported as success=false inside a 200 body rather than as
                // an exception, so the client receives a readable message.
                if (doc is null)
                {
                    string errorJson = JsonSerializer.Serialize(new
                    {
                        success = false,
                        error = "No active Rhino document."
                    });
                    tcs.SetResult(System.Text.Encoding.UTF8.GetBytes(errorJson));
                    return;
                }

                var normalizedOverrides = NormalizeOverrides(overrides);
                var normalizedLayerHints = NormalizeLayerHints(layerHints);

                string key = RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.LayerOverrides;
                var payload = new LayerOverridesPayload
                {
                    Overrides = normalizedOverrides,
                    LayerHints = normalizedLayerHints
                };
                // When both normalized maps are empty, the entry is written as an empty string
                // rather than as JSON. GET then treats it as nothing stored.
                string rawPayload = normalizedOverrides.Count > 0 || normalizedLayerHints.Count > 0
                    ? JsonSerializer.Serialize(payload)
                    : string.Empty;
                doc.Strings.SetString(key, rawPayload);

                string json = JsonSerializer.Serialize(new
                {
                    success = true,
                    overrides = normalizedOverrides,
                    layerHints = normalizedLayerHints
                });
                tcs.SetResult(System.Text.Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Keys and values are trimmed, and entries whose layer or phrase is blank after trimming are
    /// dropped. Trimming can make two keys collide, such as "Walls" and " Walls "; the later one in
    /// enumeration order wins.
    /// </summary>
    private static Dictionary<string, string> NormalizeOverrides(Dictionary<string, string>? input)
    {
        var normalized = new Dictionary<string, string>();
        if (input is null)
        {
            return normalized;
        }

        foreach (var kvp in input)
        {
            string layer = (kvp.Key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(layer))
            {
                continue;
            }

            string phrase = (kvp.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(phrase))
            {
                continue;
            }

            normalized[layer] = phrase;
        }

        return normalized;
    }

    private static Dictionary<string, LayerHintConfig> NormalizeLayerHints(Dictionary<string, LayerHintConfig>? input)
    {
        var normalized = new Dictionary<string, LayerHintConfig>();
        if (input is null) return normalized;

        foreach (var kvp in input)
        {
            string layer = (kvp.Key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(layer)) continue;

            // A null hint config defaults to Include = true and the mode "geometrically".
            bool include = kvp.Value?.Include ?? true;
            string mode = NormalizeHintMode(kvp.Value?.Mode);
            normalized[layer] = new LayerHintConfig
            {
                Include = include,
                Mode = mode
            };
        }

        return normalized;
    }

    /// <summary>
    /// Any value other than "regionally" in any letter case, including null, maps to
    /// "geometrically", so normalized modes are one of exactly two lowercase strings.
    /// </summary>
    private static string NormalizeHintMode(string? value)
    {
        if (string.Equals(value, "regionally", StringComparison.OrdinalIgnoreCase))
        {
            return "regionally";
        }

        return "geometrically";
    }

    private static LayerOverridesPayload ParseStoredPayload(string raw)
    {
        var empty = new LayerOverridesPayload
        {
            Overrides = new Dictionary<string, string>(),
            LayerHints = new Dictionary<string, LayerHintConfig>()
        };

        if (string.IsNullOrWhiteSpace(raw))
        {
            return empty;
        }

        try
        {
            var payload = JsonSerializer.Deserialize<LayerOverridesPayload>(raw);
            // The typed parse counts only if at least one of the two maps is present. A flat map
            // such as {"Walls":"brick"} deserializes here with both maps null, because unknown
            // keys are ignored, and so falls through.
            if (payload?.Overrides is not null || payload?.LayerHints is not null)
            {
                return new LayerOverridesPayload
                {
                    Overrides = NormalizeOverrides(payload?.Overrides),
                    LayerHints = NormalizeLayerHints(payload?.LayerHints)
                };
            }
        }
        catch
        {
            // Continue to legacy parsing below.
        }

        // Legacy format support: plain string dictionary.
        try
        {
            // The fallback reads the text as a flat layer-to-phrase map with no hints. If that
            // also fails, the empty payload is returned, so malformed stored text never makes GET
            // fail.
            var legacyOverrides = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
            return new LayerOverridesPayload
            {
                Overrides = NormalizeOverrides(legacyOverrides),
                LayerHints = new Dictionary<string, LayerHintConfig>()
            };
        }
        catch
        {
            return empty;
        }
    }

    /// <summary>
    /// Shape of the POST body; JsonPropertyName fixes the camelCase keys.
    /// </summary>
    private sealed class SetLayerOverridesRequest
    {
        [JsonPropertyName("overrides")]
        public Dictionary<string, string>? Overrides { get; set; }

        [JsonPropertyName("layerHints")]
        public Dictionary<string, LayerHintConfig>? LayerHints { get; set; }
    }

    /// <summary>
    /// Shape of the stored document entry; it uses the same keys as the request, so both serialize
    /// the same way.
    /// </summary>
    private sealed class LayerOverridesPayload
    {
        [JsonPropertyName("overrides")]
        public Dictionary<string, string>? Overrides { get; set; }

        [JsonPropertyName("layerHints")]
        public Dictionary<string, LayerHintConfig>? LayerHints { get; set; }
    }
}
