/*
 * Decides whether a parsed capture target still exists, using flags that say which kinds of view
 * were found. An empty Kind skips the check and passes with an empty code. Otherwise both the
 * result and the stale code follow the flag for the request's selection.
 */
namespace RhinoBanana.Adapters.Web.Views.Services;

internal readonly record struct CaptureTargetExistence(
    bool HasModelView,
    bool HasSavedView,
    bool HasLayout);

internal static class CaptureTargetRequestValidator
{
    internal const string StaleTargetCode = "stale_capture_target";
    internal const string MissingTargetMessage = "Requested capture target no longer exists. Refresh capture targets and choose another view.";

    internal static bool TryValidate(
        CaptureTargetRequest request,
        CaptureTargetExistence existence,
        out string errorCode)
    {
        if (string.IsNullOrWhiteSpace(request.Kind))
        {
            errorCode = string.Empty;
            return true;
        }

        // Flags are tested Layout first, then NamedView, then Window. A selection holding several
        // uses the first match, and one holding none counts as missing.
        var exists = request.ViewSelection switch
        {
            var selection when selection.HasFlag(ViewSelection.Layout) => existence.HasLayout,
            var selection when selection.HasFlag(ViewSelection.NamedView) => existence.HasSavedView,
            var selection when selection.HasFlag(ViewSelection.Window) => existence.HasModelView,
            _                                                         => false
        };

        errorCode = exists
                        ? string.Empty
                        : StaleTargetCode;
        return exists;
    }
}
