/*
 * Parsed capture target: the view name, the selection it maps to and its kind.
 */
using RhinoBanana.Adapters.Web.Views.Services;

namespace RhinoBanana.Adapters.Web.Views;

internal readonly record struct CaptureTargetRequest(
    string ViewName,
    ViewSelection ViewSelection,
    string Kind);
