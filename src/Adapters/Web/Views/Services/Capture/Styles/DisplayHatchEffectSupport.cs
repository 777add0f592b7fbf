/*
 * Reaches DisplayPipelineAttributes members through reflection, so capture styling runs whether or
 * not the loaded Rhino build exposes them. Three Lazy values are built once. They hold the
 * SetDiagonalHatchEffect method if found, a case-sensitive map of all public writable bool
 * properties, and the subset whose names contain "hatch" in any case. DisableHatchRelatedEffects
 * invokes the method with two zero floats and sets each hatch bool to false. TrySetBoolProperty
 * sets one named bool. Lookup misses and reflection or setter exceptions are swallowed.
 */
using System.Reflection;
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;

internal static class DisplayHatchEffectSupport
{
    private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
    private static readonly Lazy<MethodInfo?> SetDiagonalHatchEffectMethod = new(() =>
    {
        try {
            // GetMethod throws AmbiguousMatchException when several public overloads share this
            // name; that case is caught and treated as absent.
            return typeof(DisplayPipelineAttributes).GetMethod("SetDiagonalHatchEffect", PublicInstance);
        }
        catch {
            return null;
        }
    });
    private static readonly Lazy<IReadOnlyDictionary<string, PropertyInfo>> BoolPropertyLookup = new(() =>
    {
        try {
            return typeof(DisplayPipelineAttributes)
                .GetProperties(PublicInstance)
                .Where(p => p.CanWrite && p.PropertyType == typeof(bool))
                .ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);
        }
        catch {
            return new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
        }
    });
    private static readonly Lazy<IReadOnlyList<PropertyInfo>> HatchBoolProperties = new(() =>
    {
        try {
            return BoolPropertyLookup.Value.Values
                .Where(p => p.Name.IndexOf("hatch", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();
        }
        catch {
            return Array.Empty<PropertyInfo>();
        }
    });

    internal static void DisableDiagonalHatchEffect(DisplayPipelineAttributes attributes)
    {
        var method = SetDiagonalHatchEffectMethod.Value;
        if (method is null)
            return;

        try {
            // Both arguments are passed as 0; a parameter count or type mismatch makes Invoke
            // throw, which is caught.
            method.Invoke(attributes, new object[] { 0.0f, 0.0f });
        }
        catch {
            // Ignore reflection failures when this Rhino build does not expose the method callable this way.
        }
    }

    internal static void DisableHatchRelatedEffects(DisplayPipelineAttributes attributes)
    {
        DisableDiagonalHatchEffect(attributes);
        foreach (var prop in HatchBoolProperties.Value) {
            try {
                prop.SetValue(attributes, false);
            }
            catch {
                // Ignore read-only or unsupported properties.
            }
        }
    }

    internal static void TrySetBoolProperty(DisplayPipelineAttributes attributes, string propertyName, bool value)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return;

        // Lookup is exact and case-sensitive, so a misspelled or differently cased name is skipped
        // silently.
        if (!BoolPropertyLookup.Value.TryGetValue(propertyName, out var prop))
            return;

        try {
            prop.SetValue(attributes, value);
        }
        catch {
            // Ignore properties we cannot set on this SDK version.
        }
    }
}
