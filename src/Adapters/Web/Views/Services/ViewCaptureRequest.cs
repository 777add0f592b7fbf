/*
 * Parameters for one capture: target name, longest edge, selection, and optional aspect ratio and
 * display mode.
 */
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed record ViewCaptureRequest(string ViewName, int MaxEdge, ViewSelection ViewSelection, double? AspectRatio = null, Guid? DisplayModeId = null);
