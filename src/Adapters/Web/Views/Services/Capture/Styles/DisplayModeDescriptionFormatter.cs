/*
 * Formats a display mode for log labels as English name, slash, local name, space, id. A null mode
 * gives "none", and null names become empty text.
 */
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;

internal static class DisplayModeDescriptionFormatter
{
    internal static string Describe(DisplayModeDescription? mode)
    {
        if (mode is null)
            return "none";
        var englishName = mode.EnglishName ?? string.Empty;
        var localName = mode.LocalName ?? string.Empty;
        return $"{englishName}/{localName} {mode.Id}";
    }
}
