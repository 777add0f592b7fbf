// Replacement for SixLabors.ImageSharp.Drawing (not served: paid licence): only what RhinoBanana calls.
using System.Numerics;
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Receives glyph outlines from SixLabors.Fonts' TextRenderer and keeps them as closed polygons of
/// straight edges (curves flattened), in image pixel coordinates.
/// </summary>
internal sealed class GlyphOutlineCollector : IGlyphRenderer
{
    private const int CurveSegments = 8;

    private Vector2 start;
    private Vector2 current;
    private bool open;

    internal readonly record struct Edge(Vector2 From, Vector2 To);

    internal List<Edge> Edges { get; } = new();

    public void BeginText(in FontRectangle bounds)
    {
    }

    public void EndText()
    {
    }

    public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

    public void EndGlyph() => Close();

    public void BeginFigure()
    {
    }

    public void EndFigure() => Close();

    public void MoveTo(Vector2 point)
    {
        Close();
        start = current = point;
        open = true;
    }

    public void LineTo(Vector2 point)
    {
        Add(point);
    }

    public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
    {
        var p0 = current;
        for (var i = 1; i <= CurveSegments; i++)
        {
            var t = i / (float)CurveSegments;
            var u = 1 - t;
            Add(u * u * p0 + 2 * u * t * secondControlPoint + t * t * point);
        }
    }

    public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
    {
        var p0 = current;
        for (var i = 1; i <= CurveSegments; i++)
        {
            var t = i / (float)CurveSegments;
            var u = 1 - t;
            Add(u * u * u * p0 + 3 * u * u * t * secondControlPoint + 3 * u * t * t * thirdControlPoint + t * t * t * point);
        }
    }

    /// <summary>
    /// No text decorations are drawn in this stub, unlike ImageSharp.Drawing, which draws the
    /// underlines, overlines and strikeouts that its text runs ask for.
    /// </summary>
    public TextDecorations EnabledDecorations() => TextDecorations.None;

    public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
    {
    }

    private void Add(Vector2 point)
    {
        if (!open)
        {
            start = current;
            open = true;
        }

        if (point != current)
        {
            Edges.Add(new Edge(current, point));
        }

        current = point;
    }

    private void Close()
    {
        if (open && current != start)
        {
            Edges.Add(new Edge(current, start));
        }

        current = start;
        open = false;
    }
}
