/*
 * Pairs a cloned, overridden attribute set with a label naming its source mode.
 */
using Rhino.Display;
using RhinoBanana.Adapters.Web.Views.Services.Capture;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles;

internal sealed record CaptureDisplayStyleProfile(
    DisplayPipelineAttributes Attributes,
    string SourceLabel
);
