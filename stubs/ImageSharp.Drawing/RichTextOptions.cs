// Replacement for SixLabors.ImageSharp.Drawing (not served: paid licence): only what RhinoBanana calls.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Text layout options for <see cref="DrawingExtensions.DrawText"/>; the layout itself is SixLabors.Fonts'.
/// </summary>
public class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font)
        : base(font)
    {
    }
}
