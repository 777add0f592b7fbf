namespace RhinoBanana.Adapters.Web.Views.Services;

/// <summary>
/// Types of images that can be generated during view capture process.
/// </summary>
internal enum ViewCaptureImageKind
{
    Standard,
    LayerColorPreview,
    LayoutPreview
}

/// <summary>
/// Selects which Rhino active view source should be used for capture.
/// </summary>
[Flags]
internal enum ViewSelection
{
    None = 0,
    Window = 1 << 0,
    NamedView = 1 << 1,
    Layout = 1 << 2,
    Auto = Window | NamedView
}
