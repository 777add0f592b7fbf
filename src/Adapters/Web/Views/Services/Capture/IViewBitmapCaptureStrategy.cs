namespace RhinoBanana.Adapters.Web.Views.Services.Capture;

/// <summary>
/// Strategy interface for different Rhino view capture methods and image types.
/// </summary>
internal interface IViewBitmapCaptureStrategy
{
    /// <summary>
    /// Each strategy serves one image kind.
    /// </summary>
    ViewCaptureImageKind Kind { get; }

    Task<byte[]> CaptureAsync(ViewCaptureRequest request);
}
