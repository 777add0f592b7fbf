/*
 * Builds and caches one capture attribute profile per built-in mode, Shaded or Rendered. It also
 * deletes display modes that carry the capture preset names or two fixed ids. Resolve picks the
 * matching Lazy profile, and each profile build first forces the one-time cleanup. The build
 * clones the built-in mode's attributes and runs CaptureDisplayStyleOverrides on the clone.
 * Results, including null or a thrown exception, are cached by Lazy for the process lifetime.
 * Every failure reaches callers as null.
 */
using Rhino.Display;
using RhinoBanana.Adapters.Web.Views.Services.Capture;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;

internal static class CaptureDisplayStyleProvider
{
    private const string RenderedPresetName = "RhinoBanana Capture Rendered";
    private const string ShadedPresetName = "RhinoBanana Capture Shaded";
    private static readonly Guid LegacyRenderedModeId = new("49ffdfe2-d9a0-4007-91ac-d5868a4b3d9b");
    private static readonly Guid LegacyShadedModeId = new("7cebb6cc-3e60-4339-9736-6982ae5ff7e2");
    /// <summary>
    /// Shared by the public cleanup entry point and every profile build, so the deletions run at
    /// most once. The bool result carries no meaning.
    /// </summary>
    private static readonly Lazy<bool> LegacyCleanup = new(() => {
        CleanupLegacyCaptureModesCore();
        return true;
    });
    private static readonly Lazy<CaptureDisplayStyleProfile?> ShadedStyle = new(() =>
        CreateStyle(DisplayModeDescription.ShadedId, "Shaded", ShadedPresetName));
    private static readonly Lazy<CaptureDisplayStyleProfile?> RenderedStyle = new(() =>
        CreateStyle(DisplayModeDescription.RenderedId, "Rendered", RenderedPresetName));

    internal static void CleanupLegacyCaptureModes()
    {
        // Reading Value only forces the one-time cleanup; later calls return at once.
        _ = LegacyCleanup.Value;
    }

    internal static CaptureDisplayStyleProfile? Resolve(Guid modeId)
    {
        // Only the built-in Shaded and Rendered ids have profiles; any other id yields null
        // without touching any Lazy.
        if (modeId == DisplayModeDescription.ShadedId)
            return ResolveLazy(ShadedStyle);
        if (modeId == DisplayModeDescription.RenderedId)
            return ResolveLazy(RenderedStyle);
        return null;
    }

    private static CaptureDisplayStyleProfile? ResolveLazy(Lazy<CaptureDisplayStyleProfile?> lazyProfile)
    {
        try {
            // Cleanup is forced before the profile build. An exception from either Lazy is cached
            // and rethrown on later reads, and each read is turned into null here.
            _ = LegacyCleanup.Value;
            return lazyProfile.Value;
        }
        catch {
            return null;
        }
    }

    private static CaptureDisplayStyleProfile? CreateStyle(Guid builtInModeId, string fallbackModeName, string legacyPresetName)
    {
        // Deletes modes named after this mode's preset, skipping the built-in id so the source
        // mode survives.
        RemoveLegacyCaptureModes(legacyPresetName, builtInModeId);
        // If the id lookup returns null, a lookup by name follows, e.g. the Shaded id not found
        // leads to FindByName("Shaded").
        var builtInMode = ResolveBuiltInMode(builtInModeId, fallbackModeName);
        var profileAttributes = DisplayPipelineAttributesCloneSupport.Clone(builtInMode?.DisplayAttributes);
        // A null clone means no profile; the Lazy caches this null, so later Resolve calls for
        // this mode also return null.
        if (profileAttributes is null)
            return null;

        CaptureDisplayStyleOverrides.Apply(builtInModeId, profileAttributes);
        // Label is the formatter output followed by " builtin", e.g. "Shaded/<local name> <id>
        // builtin".
        var sourceLabel = $"{DisplayModeDescriptionFormatter.Describe(builtInMode)} builtin";

        return new CaptureDisplayStyleProfile(profileAttributes, sourceLabel);
    }

    private static DisplayModeDescription? ResolveBuiltInMode(Guid modeId, string fallbackModeName)
    {
        return DisplayModeDescription.GetDisplayMode(modeId)
            ?? DisplayModeDescription.FindByName(fallbackModeName);
    }

    private static void CleanupLegacyCaptureModesCore()
    {
        TryDeleteMode(LegacyRenderedModeId);
        TryDeleteMode(LegacyShadedModeId);
        // After the two fixed ids, modes are also matched by preset name, which catches such modes
        // under any other id.
        RemoveLegacyCaptureModes(RenderedPresetName, DisplayModeDescription.RenderedId);
        RemoveLegacyCaptureModes(ShadedPresetName, DisplayModeDescription.ShadedId);
    }

    private static void RemoveLegacyCaptureModes(string legacyPresetName, Guid builtInModeId)
    {
        try {
            var modes = DisplayModeDescription.GetDisplayModes();
            if (modes is null)
                return;

            foreach (var mode in modes) {
                // Null entries and the built-in mode are skipped, so a built-in whose name matches
                // a preset is kept.
                if (mode is null || mode.Id == builtInModeId) {
                    continue;
                }

                // Matches on either the English or the localized name, ignoring case; e.g. a mode
                // named "rhinobanana capture shaded" is deleted.
                if (!string.Equals(mode.EnglishName, legacyPresetName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(mode.LocalName, legacyPresetName, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                TryDeleteMode(mode.Id);
            }
        }
        catch {
            // Ignore cleanup failures and continue with capture.
        }
    }

    private static void TryDeleteMode(Guid modeId)
    {
        try {
            DisplayModeDescription.DeleteDisplayMode(modeId);
        }
        catch {
            // Ignore delete failures.
        }
    }
}
