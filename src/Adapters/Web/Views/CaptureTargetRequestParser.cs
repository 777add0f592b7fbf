using RhinoBanana.Adapters.Web;
using RhinoBanana.Adapters.Web.Views.Services;

namespace RhinoBanana.Adapters.Web.Views;

internal static class CaptureTargetRequestParser
{
    private static readonly ViewCaptureInputParser InputParser = new();

    /// <summary>
    /// When a targetId is given it takes precedence and must parse; otherwise name and type are
    /// optional and the method always succeeds, leaving the kind empty.
    /// </summary>
    internal static bool TryParse(
        string rawPath,
        out CaptureTargetRequest request,
        out string error)
    {
        if (QueryStringParser.TryGet(rawPath, "targetId", out var targetIdRaw))
        {
            if (!CaptureTargetIdCodec.TryParse(targetIdRaw, out var name, out var view, out var kind))
            {
                request = default;
                error = "Invalid capture target id.";
                return false;
            }

            request = new CaptureTargetRequest(name, view, kind);
            error = string.Empty;
            return true;
        }

        var viewName = QueryStringParser.TryGet(rawPath, "name", out var nameRaw) ? nameRaw : null;
        var viewSelection = InputParser.ParseViewSelection(
            QueryStringParser.TryGet(rawPath, "type", out var typeRaw) ? typeRaw : null);

        request = new CaptureTargetRequest(viewName, viewSelection, string.Empty);
        error = string.Empty;
        return true;
    }
}
