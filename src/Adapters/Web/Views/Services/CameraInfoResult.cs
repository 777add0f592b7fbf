/*
 * Holds a viewport's 35 mm equivalent lens length, or null when unusable, and its projection mode.
 */
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed record CameraInfoResult(double? LensMm, bool IsPerspective);
