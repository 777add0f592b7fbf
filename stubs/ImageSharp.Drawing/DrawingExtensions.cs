// Replacement for SixLabors.ImageSharp.Drawing (not served: paid licence): only what RhinoBanana calls.
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing.Processing;

public static class DrawingExtensions
{
    /// <summary>Replaces every pixel with <paramref name="color"/>.</summary>
    public static IImageProcessingContext Clear(this IImageProcessingContext source, Color color) =>
        source.ApplyProcessor(new ClearProcessor(color));

    /// <summary>Lays out <paramref name="text"/> with SixLabors.Fonts and fills the glyph outlines with <paramref name="color"/>.</summary>
    public static IImageProcessingContext DrawText(
        this IImageProcessingContext source,
        RichTextOptions textOptions,
        string text,
        Color color)
    {
        var outlines = new GlyphOutlineCollector();
        TextRenderer.RenderTextTo(outlines, text, textOptions);
        return source.ApplyProcessor(new FillProcessor(outlines.Edges, color));
    }

    private abstract class FrameProcessor : IImageProcessor
    {
        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(
            Configuration configuration,
            Image<TPixel> source,
            Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel> =>
            new Runner<TPixel>(this, source, sourceRectangle);

        protected abstract void Apply<TPixel>(ImageFrame<TPixel> frame, Rectangle area)
            where TPixel : unmanaged, IPixel<TPixel>;

        private sealed class Runner<TPixel>(FrameProcessor owner, Image<TPixel> image, Rectangle area)
            : IImageProcessor<TPixel>
            where TPixel : unmanaged, IPixel<TPixel>
        {
            public void Execute()
            {
                var bounds = Rectangle.Intersect(area, new Rectangle(0, 0, image.Width, image.Height));
                foreach (ImageFrame<TPixel> frame in image.Frames)
                {
                    owner.Apply(frame, bounds);
                }
            }

            public void Dispose()
            {
            }
        }
    }

    private sealed class ClearProcessor(Color color) : FrameProcessor
    {
        protected override void Apply<TPixel>(ImageFrame<TPixel> frame, Rectangle area)
        {
            // Fills the rectangle directly, ignoring the drawing options set on the processing
            // context, which ImageSharp.Drawing's Clear applies.
            var pixel = color.ToPixel<TPixel>();
            frame.ProcessPixelRows(rows =>
            {
                for (var y = area.Top; y < area.Bottom; y++)
                {
                    rows.GetRowSpan(y).Slice(area.Left, area.Width).Fill(pixel);
                }
            });
        }
    }

    private sealed class FillProcessor(IReadOnlyList<GlyphOutlineCollector.Edge> edges, Color color) : FrameProcessor
    {
        protected override void Apply<TPixel>(ImageFrame<TPixel> frame, Rectangle area)
        {
            // Blending is always plain source-over with the coverage scaling the ink's alpha.
            // ImageSharp.Drawing instead follows the graphics options set on the processing
            // context, such as the blend mode and antialiasing, which this stub ignores.
            var ink = color.ToPixel<Rgba32>().ToVector4();
            ScanlineFiller.Fill(edges, area, (x, y, coverage) =>
            {
                var a = ink.W * coverage;
                var dst = frame[x, y].ToVector4();
                var outA = a + dst.W * (1 - a);
                var rgb = outA > 0 ? (ink * a + dst * dst.W * (1 - a)) / outA : ink;
                rgb.W = outA;
                var pixel = default(TPixel);
                pixel.FromVector4(rgb);
                frame[x, y] = pixel;
            });
        }
    }
}
