/*
 * Converts a base color image's alpha channel into an opaque black-and-white PNG mask. Each
 * pixel's alpha is scaled by the clamped factor and compared with the clamped cutoff. Pixels at or
 * above the cutoff become white and the rest become black. Failures return false with an error
 * message, and every path logs its elapsed time.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Render;

namespace RhinoBanana.Adapters.Web;

internal static class ModelAssetAlphaMaskBuilder
{
    internal static bool TryBuildMaskPng(byte[] imageBytes, double alphaFactor, double alphaCutoff, out byte[] maskPng, out bool hasAlpha, out string error)
    {
        var totalWatch = ModelAssetInsertionLog.StartTimer();
        maskPng = null;
        hasAlpha = false;
        error = null;
        if (imageBytes == null || imageBytes.Length == 0)
        {
            error = "Base color image bytes are empty.";
            ModelAssetInsertionLog.DebugElapsed(totalWatch, "Alpha mask build failed (empty image)");
            return false;
        }

        // With factor 0.5 and cutoff 0.5, a pixel with A=255 gives alpha 0.5 and turns white,
        // while A=200 gives about 0.39 and turns black.
        var factor = Clamp01(alphaFactor);
        var cutoff = Clamp01(alphaCutoff);
        try
        {
            // The image is decoded into Rgba32 whatever its source format, and decode failures
            // reach the catch block.
            using var source = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(imageBytes);
            if (source.Width <= 0 || source.Height <= 0)
            {
                error = "Base color image has invalid dimensions.";
                ModelAssetInsertionLog.DebugElapsed(totalWatch, "Alpha mask build failed (invalid dimensions)");
                return false;
            }

            using var mask = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(source.Width, source.Height);
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    var sourcePixel = source[x, y];
                    var alpha = (sourcePixel.A / 255.0) * factor;
                    // hasAlpha tests the raw channel, not the scaled value, so it is independent
                    // of the factor and cutoff.
                    if (sourcePixel.A < 255)
                    {
                        hasAlpha = true;
                    }

                    // A cutoff of 0 makes every pixel white, because the scaled alpha is never
                    // negative.
                    var binary = (byte)(alpha >= cutoff ? 255 : 0);
                    // The mask is carried in RGB, and its own alpha is always fully opaque.
                    mask[x, y] = new SixLabors.ImageSharp.PixelFormats.Rgba32(binary, binary, binary, 255);
                }
            }

            using var target = new MemoryStream();
            mask.Save(target, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            maskPng = target.ToArray();
            ModelAssetInsertionLog.Debug(
                $"Alpha mask build summary width={source.Width} height={source.Height} hasAlpha={hasAlpha} bytes={maskPng.Length}.");
            ModelAssetInsertionLog.DebugElapsed(totalWatch, "Alpha mask build");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including a decode failure, becomes a false return with the message
            // attached.
            error = "Unable to build alpha mask texture: " + ex.Message;
            ModelAssetInsertionLog.DebugElapsed(totalWatch, "Alpha mask build failed (exception)");
            return false;
        }
    }

    private static double Clamp01(double value)
    {
        // NaN and both infinities map to 0, so positive infinity becomes 0 rather than 1.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }
        if (value < 0)
        {
            return 0;
        }
        if (value > 1)
        {
            return 1;
        }
        return value;
    }
}
