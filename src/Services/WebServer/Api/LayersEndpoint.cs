/*
 * Lists the layers of the active document that hold at least one live object, with their id, full
 * path, color and whether they have a render material. The response also reports whether any such
 * layer lacks a material and includes a background color. The layer walk runs on the Rhino UI
 * thread and hands its JSON back through a TaskCompletionSource. The background color is read
 * once, when the type is first used, from the SolidColor entry of a Shaded.ini preset beside the
 * assembly, with white as the fallback.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using SDPath = System.IO.Path;

namespace RhinoBanana.Services.WebServer.Api;

internal sealed class LayersEndpoint : IApiEndpoint
{
    private const string DisplayModePresetFolder = "display-modes";
    private const string ShadedPresetFile = "Shaded.ini";

    /// <summary>
    /// The static initializer runs once per process, so later edits to the preset file are not
    /// picked up.
    /// </summary>
    private static readonly string BackgroundColorHex = LoadBackgroundColorHex();

    public bool Matches(HttpRequest request) =>
        string.Equals(request.Path, AppConstantsProvider.Current.WebServer.Api.Routes.Layers, StringComparison.OrdinalIgnoreCase);

    public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "")
                .ConfigureAwait(false);
            return;
        }

        try
        {
            byte[] json = await GetLayersJsonAsync(token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", json, "application/json; charset=utf-8")
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
        }
    }

    private static Task<byte[]> GetLayersJsonAsync(CancellationToken token)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var layers = new List<object>();
                bool hasMapWithoutMaterial = false;
                if (doc is not null)
                {
                    foreach (Layer layer in doc.Layers)
                    {
                        // Deleted layers are skipped, as are layers whose full path or trimmed
                        // leaf name is blank.
                        if (layer is null || layer.IsDeleted) continue;
                        string fullPath = layer.FullPath ?? layer.Name ?? string.Empty;
                        string leaf = (layer.Name ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(leaf)) continue;

                        bool hasObjects = false;
                        try
                        {
                            // Any exception during the object lookup leaves hasObjects false, so
                            // that layer is omitted rather than failing the whole list.
                            var objs = doc.Objects.FindByLayer(layer);
                            if (objs is not null)
                            {
                                for (int i = 0; i < objs.Length; i++)
                                {
                                    var rh = objs[i];
                                    if (rh is not null && !rh.IsDeleted) { hasObjects = true; break; }
                                }
                            }
                        }
                        catch { }

                        if (!hasObjects) continue; // only layers currently having geometry

                        var col = layer.Color;
                        // The layer color is written as uppercase #RRGGBB; for example R=255,
                        // G=128, B=0 gives "#FF8000".
                        string hex = $"#{col.R:X2}{col.G:X2}{col.B:X2}";
                        // A layer counts as having a material if its render material index is set
                        // or, failing that, if RenderMaterial returns an object.
                        bool hasMaterial = layer.RenderMaterialIndex >= 0;
                        if (!hasMaterial)
                        {
                            try { hasMaterial = layer.RenderMaterial is not null; }
                            catch { }
                        }
                        if (!hasMaterial)
                        {
                            // The flag is set before the name filter, so a "Default" or "Layer 01"
                            // layer with objects but no material still raises it even though that
                            // layer is not listed.
                            hasMapWithoutMaterial = true;
                        }
                        // Excludes the leaf name "Default" and "Layer 01" through "Layer 09";
                        // names such as "Layer 00" or "Layer 10" are kept.
                        if (!string.Equals(leaf, "Default", StringComparison.OrdinalIgnoreCase)
                            && !Regex.IsMatch(leaf, "^Layer 0[1-9]$", RegexOptions.IgnoreCase))
                        {
                            // Use layer ID instead of name to handle duplicate layer names
                            string layerId = layer.Id.ToString();
                            layers.Add(new { id = layerId, name = fullPath, color = hex, hasMaterial });
                        }
                    }
                }

                string json = JsonSerializer.Serialize(new { layers, hasMapWithoutMaterial, bgHex = BackgroundColorHex });
                tcs.SetResult(System.Text.Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    private static string LoadBackgroundColorHex()
    {
        string? presetPath = ResolvePresetFilePath();

        if (string.IsNullOrEmpty(presetPath))
        {
            return "#ffffff";
        }

        try
        {
            foreach (string line in File.ReadLines(presetPath))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                string trimmed = line.Trim();
                if (!trimmed.StartsWith("SolidColor=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int equalsIndex = trimmed.IndexOf('=');
                if (equalsIndex < 0 || equalsIndex >= trimmed.Length - 1)
                {
                    continue;
                }

                string colorValue = trimmed.Substring(equalsIndex + 1).Trim();
                if (string.IsNullOrEmpty(colorValue))
                {
                    continue;
                }

                // Expects comma-separated components, such as "SolidColor=40,50,60", which gives
                // "#28323C".
                string[] components = colorValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the first SolidColor line with a value is used. Too few components, or
                // components that are not bytes, stop the scan and fall back to white instead of
                // trying later lines.
                if (components.Length < 3)
                {
                    break;
                }

                if (!byte.TryParse(components[0], out byte r) ||
                    !byte.TryParse(components[1], out byte g) ||
                    !byte.TryParse(components[2], out byte b))
                {
                    break;
                }

                // Any components after the third are ignored.
                return $"#{r:X2}{g:X2}{b:X2}";
            }
        }
        catch
        {
            // Ignore preset parsing errors
        }

        return "#ffffff";
    }

    private static string? ResolvePresetFilePath()
    {
        // The preset is expected at display-modes/Shaded.ini next to the assembly. A missing
        // directory or file returns null, and the caller then uses white.
        string? assemblyDir = SDPath.GetDirectoryName(typeof(LayersEndpoint).Assembly.Location);
        if (string.IsNullOrEmpty(assemblyDir))
        {
            return null;
        }

        string presetPath = SDPath.Combine(
            assemblyDir,
            DisplayModePresetFolder,
            ShadedPresetFile);
        return File.Exists(presetPath) ? presetPath : null;
    }
}
