/*
 * Turns captured viewport data into PNG byte arrays with ImageSharp. A bitmap is locked as 32-bit
 * ARGB and copied row by row into a packed buffer. That buffer is loaded as Bgra32 pixels,
 * optionally cropped and saved as PNG. A depth capture is sampled nearest-neighbour onto the
 * target size, scaled to grey levels between the capture's minimum and maximum depth, cropped by
 * copying rows, and then encoded the same way. A text-only PNG is drawn at the configured
 * thumbnail size with a system UI font.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Rhino.Display;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using RhinoBanana.Services;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;

namespace RhinoBanana.Adapters.Web.Views.Services;

internal sealed class ImageEncodingService
{
    /// <summary>
    /// All the work happens in EncodeBitmapToPng, which returns an empty array when the width or
    /// height is not positive.
    /// </summary>
    internal byte[] EncodeBitmapToPngWithCrop(Bitmap bitmap, int width, int height, CropBox? crop) =>
        EncodeBitmapToPng(bitmap, width, height, crop);

    /// <summary>
    /// The image has the configured thumbnail text size and a solid background, with the text
    /// centred on both axes. The text wraps 8 pixels inside each side, so a width of 200 gives a
    /// wrapping length of 184.
    /// </summary>
    internal byte[] RenderTextPng(string text)
    {
        var thumbImage = AppConstantsProvider.Current.Internal.ViewsEndpoint.ThumbTextImage;
        var width = thumbImage.Width;
        var height = thumbImage.Height;
        using var image = new Image<Rgba32>(width, height);
        image.Mutate(ctx => ctx.Clear(Color.FromRgb(36, 36, 36)));
        // ResolveUiFont throws InvalidOperationException when no system font can be found.
        var font = ResolveUiFont(16f, FontStyle.Bold);
        var textOptions = new RichTextOptions(font)
        {
            Origin = new PointF(width / 2f, height / 2f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            WrappingLength = width - 16f,
            LineSpacing = 1f
        };
        image.Mutate(ctx => ctx.DrawText(textOptions, text, Color.White));
        using var ms = new MemoryStream();
        image.Save(ms, PngFormat.Instance);
        return ms.ToArray();
    }

    /// <summary>
    /// Near depths (close to minZ) come out dark and far depths come out light. Every output pixel
    /// is opaque.
    /// </summary>
    internal byte[] EncodeZBufferToPng(
        ZBufferCapture capture,
        int targetWidth,
        int targetHeight,
        int sourceWidth,
        int sourceHeight,
        CropBox? crop)
    {
        // Sizes below 1 are raised to 1, so the buffer length and the scale arithmetic never see
        // zero or negative dimensions.
        targetWidth = Math.Max(1, targetWidth);
        targetHeight = Math.Max(1, targetHeight);
        sourceWidth = Math.Max(1, sourceWidth);
        sourceHeight = Math.Max(1, sourceHeight);

        var minZ = capture.MinZ();
        var maxZ = capture.MaxZ();
        // When an extreme is not finite, the code falls back to a unit range starting at minZ, or
        // at 0, so normalisation never divides by zero or NaN.
        if (!IsFinite(minZ))
        {
            minZ = 0f;
        }
        if (!IsFinite(maxZ))
        {
            maxZ = minZ + 1f;
        }
        var range = maxZ - minZ;
        // For example, min 2 and max 2 give a range of 0, which is replaced by 1, so every finite
        // depth maps to 0 (black).
        if (!IsFinite(range) || range <= 0f)
        {
            range = 1f;
        }

        var pixel = new byte[targetWidth * targetHeight * 4];
        // The target's first and last pixels map onto the source's first and last pixels. With a
        // source 101 wide and a target 51 wide, scaleX is 2 and x=25 samples source column 50. A
        // 1-pixel target uses scale 0 and samples column 0.
        var scaleX = targetWidth > 1 ? (double)(sourceWidth - 1) / (targetWidth - 1) : 0.0;
        var scaleY = targetHeight > 1 ? (double)(sourceHeight - 1) / (targetHeight - 1) : 0.0;
        var offset = 0;

        for (var y = 0; y < targetHeight; y++)
        {
            var sourceY = targetHeight > 1 ? (int)Math.Round(y * scaleY) : 0;
            // The clamp keeps rounded indices inside the source even at the edges.
            sourceY = Clamp(sourceY, 0, sourceHeight - 1);

            for (var x = 0; x < targetWidth; x++)
            {
                var sourceX = targetWidth > 1 ? (int)Math.Round(x * scaleX) : 0;
                sourceX = Clamp(sourceX, 0, sourceWidth - 1);

                var depth = capture.ZValueAt(sourceX, sourceY);
                // A depth that is not finite is treated as the farthest value, so it renders
                // white.
                if (!IsFinite(depth))
                {
                    depth = maxZ;
                }

                // For example, minZ 10, range 20 and depth 15 give 0.25, and 0.25 × 255 = 63.75
                // rounds to grey 64.
                var normalized = (depth - minZ) / range;
                if (normalized < 0f)
                {
                    normalized = 0f;
                }
                else if (normalized > 1f)
                {
                    normalized = 1f;
                }

                // B, G and R get the same value and alpha is 255, matching the Bgra32 layout used
                // when the pixels are loaded.
                var value = (byte)Math.Round(normalized * 255f);
                pixel[offset++] = value;
                pixel[offset++] = value;
                pixel[offset++] = value;
                pixel[offset++] = 255;
            }
        }

        if (crop.HasValue)
        {
            var rect = crop.Value;
            // Only the crop size is checked here, so X+Width and Y+Height must lie within the
            // target image.
            if (rect.Width > 0 && rect.Height > 0 && rect.Width <= targetWidth && rect.Height <= targetHeight)
            {
                var rowBytes = rect.Width * 4;
                var cropped = new byte[rect.Width * rect.Height * 4];
                for (var row = 0; row < rect.Height; row++)
                {
                    // For example, with a target width of 100 and a crop at X 10, Y 5, row 0
                    // starts at byte (5×100+10)×4 = 2040.
                    var srcIndex = ((row + rect.Y) * targetWidth + rect.X) * 4;
                    Buffer.BlockCopy(pixel, srcIndex, cropped, row * rowBytes, rowBytes);
                }

                pixel = cropped;
                // The dimensions are updated so they match the cropped buffer's length when
                // LoadPixelData reads it.
                targetWidth = rect.Width;
                targetHeight = rect.Height;
            }
        }

        using var image = Image.LoadPixelData<Bgra32>(pixel, targetWidth, targetHeight);
        using var stream = new MemoryStream();
        image.Save(stream, PngFormat.Instance);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads only the top-left width×height region of the bitmap. The caller keeps ownership of the
    /// bitmap, and it is not disposed here.
    /// </summary>
    private static byte[] EncodeBitmapToPng(Bitmap bitmap, int width, int height, CropBox? crop)
    {
        if (width <= 0 || height <= 0)
        {
            return Array.Empty<byte>();
        }

        var rect = new Rectangle(0, 0, width, height);
        Bitmap? sourceConverted = null;
        Bitmap source = bitmap;
        BitmapData? sourceData = null;

        try
        {
            try
            {
                // If locking in 32bpp ARGB fails, a converted clone of the region is locked
                // instead. The clone is disposed in the finally block.
                sourceData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }
            catch
            {
                sourceConverted = bitmap.Clone(rect, PixelFormat.Format32bppArgb);
                source = sourceConverted;
                sourceData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }

            // The stride can include row padding, so rows are copied one at a time into a tightly
            // packed buffer.
            var stride = sourceData.Stride;
            var bytesPerPixel = AppConstantsProvider.Current.Internal.ViewsEndpoint.BitmapBytesPerPixel;
            var buffer = new byte[width * height * bytesPerPixel];
            for (var y = 0; y < height; y++)
            {
                var sourceRow = IntPtr.Add(sourceData.Scan0, y * stride);
                Marshal.Copy(sourceRow, buffer, y * width * bytesPerPixel, width * bytesPerPixel);
            }

            // In memory, 32bpp ARGB pixels are stored as B, G, R, A, which is why the copied
            // buffer loads directly as Bgra32.
            using var image = Image.LoadPixelData<Bgra32>(buffer, width, height);

            if (crop.HasValue)
            {
                var cropValue = crop.Value;
                // ImageSharp's Crop requires the rectangle to lie inside the image; only the size
                // is checked here.
                if (cropValue.Width > 0 && cropValue.Height > 0)
                {
                    var cropRect = new SixLabors.ImageSharp.Rectangle(
                        cropValue.X,
                        cropValue.Y,
                        cropValue.Width,
                        cropValue.Height);

                    image.Mutate(ctx => ctx.Crop(cropRect));
                }
            }

            using var stream = new MemoryStream();
            image.Save(stream, PngFormat.Instance);
            return stream.ToArray();
        }
        finally
        {
            // Unlocks whichever bitmap was actually locked, which is the clone when the fallback
            // ran.
            if (sourceData != null && source != null)
            {
                source.UnlockBits(sourceData);
            }

            sourceConverted?.Dispose();
        }
    }

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }

    /// <summary>
    /// Tries the preferred families in order, then the first installed family of any name, and
    /// throws only when none exists.
    /// </summary>
    private static Font ResolveUiFont(float size, FontStyle style)
    {
        string[] preferredFamilies =
        {
            "SF Pro Display", "San Francisco", "Segoe UI", "Helvetica Neue", "Helvetica", "Arial"
        };

        foreach (var family in preferredFamilies)
        {
            if (SystemFonts.TryGet(family, out var fontFamily))
            {
                return fontFamily.CreateFont(size, style);
            }
        }

        foreach (var family in SystemFonts.Collection.Families)
        {
            return family.CreateFont(size, style);
        }

        throw new InvalidOperationException("Unable to resolve a system font for text rendering.");
    }
    
}
