/*
 * Bundles attributes, an optional source mode and a label for one capture.
 */
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;

internal sealed record CaptureDisplayTarget(
    DisplayPipelineAttributes Attributes,
    DisplayModeDescription? Mode,
    string Label
);
