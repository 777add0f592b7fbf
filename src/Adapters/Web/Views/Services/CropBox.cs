/*
 * Immutable pixel rectangle, with origin X and Y plus width and height, used to crop captured
 * images before encoding.
 */
namespace RhinoBanana.Adapters.Web.Views.Services;

internal readonly struct CropBox
{
    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }

    public CropBox(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }
}
