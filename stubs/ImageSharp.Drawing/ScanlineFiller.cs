// Replacement for SixLabors.ImageSharp.Drawing (not served: paid licence): only what RhinoBanana calls.
namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Nonzero-winding scanline fill of straight-edged polygons, with a few sub-scanlines per pixel row
/// and exact horizontal span coverage for antialiasing.
/// </summary>
internal static class ScanlineFiller
{
    /// <summary>
    /// Each pixel row is sampled at a fixed four sub-rows here, unlike ImageSharp, whose
    /// GraphicsOptions.AntialiasSubpixelDepth sets that depth, with a default of 16.
    /// </summary>
    private const int SubRows = 4;

    internal static void Fill(
        IReadOnlyList<GlyphOutlineCollector.Edge> edges,
        Rectangle area,
        Action<int, int, float> blend)
    {
        if (edges.Count == 0 || area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        var sorted = edges.Where(e => e.From.Y != e.To.Y).OrderBy(e => Math.Min(e.From.Y, e.To.Y)).ToList();
        var active = new List<GlyphOutlineCollector.Edge>();
        var crossings = new List<(float X, int Winding)>();
        var coverage = new float[area.Width];
        var next = 0;

        for (var y = area.Top; y < area.Bottom; y++)
        {
            Array.Clear(coverage);
            var touched = false;
            for (var s = 0; s < SubRows; s++)
            {
                var sy = y + (s + 0.5f) / SubRows;
                while (next < sorted.Count && Math.Min(sorted[next].From.Y, sorted[next].To.Y) <= sy)
                {
                    active.Add(sorted[next++]);
                }

                active.RemoveAll(e => Math.Max(e.From.Y, e.To.Y) <= sy);
                crossings.Clear();
                foreach (var e in active)
                {
                    var x = e.From.X + (sy - e.From.Y) * (e.To.X - e.From.X) / (e.To.Y - e.From.Y);
                    crossings.Add((x, e.To.Y > e.From.Y ? 1 : -1));
                }

                crossings.Sort((a, b) => a.X.CompareTo(b.X));
                var winding = 0;
                for (var i = 0; i < crossings.Count - 1; i++)
                {
                    winding += crossings[i].Winding;
                    if (winding != 0)
                    {
                        touched |= AddSpan(coverage, crossings[i].X - area.Left, crossings[i + 1].X - area.Left);
                    }
                }
            }

            if (!touched)
            {
                continue;
            }

            for (var i = 0; i < coverage.Length; i++)
            {
                if (coverage[i] > 0f)
                {
                    blend(area.Left + i, y, Math.Min(1f, coverage[i]));
                }
            }
        }
    }

    private static bool AddSpan(float[] coverage, float from, float to)
    {
        from = Math.Max(0f, from);
        to = Math.Min(coverage.Length, to);
        if (to <= from)
        {
            return false;
        }

        for (var px = (int)from; px < to; px++)
        {
            coverage[px] += (Math.Min(px + 1, to) - Math.Max(px, from)) / SubRows;
        }

        return true;
    }
}
