/*
 * Turns loosely typed request values into a view selection and an aspect ratio. Input it does not
 * recognise maps to Auto or to null; it never throws.
 */
using System;
using System.Globalization;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed class ViewCaptureInputParser
{
    /// <summary>
    /// Matching is trimmed and case-insensitive. For example, " Page-View " gives Layout and "foo"
    /// gives Auto.
    /// </summary>
    internal ViewSelection ParseViewSelection(string? typeValue)
    {
        var normalized = (typeValue ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return ViewSelection.Auto;
        }

        return normalized.ToLowerInvariant() switch
        {
            "window" or "viewport" or "view" => ViewSelection.Window,
            "named" or "namedview" or "named-view" => ViewSelection.NamedView,
            "layout" or "pageview" or "page" or "page-view" => ViewSelection.Layout,
            _ => ViewSelection.Auto
        };
    }

    /// <summary>
    /// Accepts "W:H" with invariant-culture numbers, so "16:9" gives 1.777… and "1.5:1" gives 1.5.
    /// A missing side such as ":9" or "16:" gives null, as does a value that is not positive or not
    /// finite.
    /// </summary>
    internal double? ParseAspectRatio(string? value)
    {
        if (value == null)
        {
            return null;
        }

        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // The split happens at the first colon, so for "4:3:2" the height text is "3:2", which
        // fails to parse and gives null.
        var separator = trimmed.IndexOf(':');
        if (separator <= 0 || separator >= trimmed.Length - 1)
        {
            return null;
        }

        var widthText = trimmed[..separator];
        var heightText = trimmed[(separator + 1)..];
        if (!double.TryParse(widthText, NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
        {
            return null;
        }

        if (!double.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
        {
            return null;
        }

        if (!ViewCaptureSupport.IsFinite(width) || !ViewCaptureSupport.IsFinite(height) || width <= 0 || height <= 0)
        {
            return null;
        }

        return width / height;
    }
}
