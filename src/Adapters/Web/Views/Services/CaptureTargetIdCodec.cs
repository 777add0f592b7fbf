/*
 * Builds and parses capture target ids of the form kind:escaped-name. The name is percent-escaped
 * with Uri.EscapeDataString, so a colon inside it cannot be mistaken for the separator. Parsing
 * accepts several case-insensitive aliases for each kind and maps the three known kinds to a
 * ViewSelection. Any other kind makes TryParse fail.
 */
using System.Diagnostics.CodeAnalysis;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal static class CaptureTargetIdCodec
{
    internal const string ModelViewKind = "modelView";
    internal const string SavedViewKind = "savedView";
    internal const string LayoutKind = "layout";

    internal static string CreateModelViewId(string viewName) =>
        Create(ModelViewKind, viewName);

    internal static string CreateSavedViewId(string viewName) =>
        Create(SavedViewKind, viewName);

    internal static string CreateLayoutId(string viewName) =>
        Create(LayoutKind, viewName);

    /// <summary>
    /// Both parts are trimmed and null becomes empty. The kind is not checked or lowercased here,
    /// so ("modelView", " Top View ") gives "modelView:Top%20View".
    /// </summary>
    internal static string Create(string kind, string viewName)
    {
        var normalizedKind = (kind ?? string.Empty).Trim();
        var normalizedName = (viewName ?? string.Empty).Trim();
        return normalizedKind + ":" + Uri.EscapeDataString(normalizedName);
    }

    /// <summary>
    /// Splits at the first colon, unescapes the name and normalises the kind. For example, "
    /// savedView:Front%20Left" gives viewName "Front Left", kind "savedView", selection NamedView
    /// and true. ":x" and "x:" fail because the colon sits at an end.
    /// </summary>
    internal static bool TryParse(
        string? targetId,
        [NotNullWhen(true)] out string? viewName,
        out ViewSelection selection,
        out string kind)
    {
        viewName = null;
        selection = ViewSelection.Auto;
        kind = string.Empty;

        var value = (targetId ?? string.Empty).Trim();
        if (value.Length == 0)
            return false;

        var separatorIndex = value.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex >= value.Length - 1)
            return false;

        var prefix = value[..separatorIndex].Trim();
        var encodedName = value[(separatorIndex + 1)..];
        if (prefix.Length == 0 || encodedName.Length == 0)
            return false;

        // If unescaping throws, the encoded text is kept as the name.
        try
        {
            viewName = Uri.UnescapeDataString(encodedName);
        }
        catch
        {
            viewName = encodedName;
        }

        if (string.IsNullOrWhiteSpace(viewName))
        {
            viewName = null;
            return false;
        }

        kind = NormalizeKind(prefix);
        selection = kind switch
        {
            ModelViewKind => ViewSelection.Window,
            SavedViewKind => ViewSelection.NamedView,
            LayoutKind => ViewSelection.Layout,
            _             => ViewSelection.Auto
        };

        // An unknown kind returns false even though viewName and kind already hold their parsed
        // values.
        return selection != ViewSelection.Auto;
    }

    /// <summary>
    /// Lowercases the prefix and matches aliases, so "Window", "viewport" and "modelView" all
    /// become modelView. Text that matches no alias is returned lowercased.
    /// </summary>
    private static string NormalizeKind(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "modelview" or "model-view" or "view" or "window" or "viewport"
                => ModelViewKind,
            "savedview" or "namedview" or "saved-view" or "named-view" or "named"
                => SavedViewKind,
            "pageview" or "page-view" or LayoutKind or "page"
                => LayoutKind,
            var kind => kind
        };
    }
}
