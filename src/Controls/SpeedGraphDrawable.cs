/*
 * Plots recent download and upload throughput as a small line chart over a three-line grid. Draw
 * always paints the grid, then, only when Active, picks one vertical ceiling from both series and
 * passes each to DrawSeries, which spaces samples evenly across the width and strokes them, with a
 * translucent fill under download.
 */
using Microsoft.Maui.Graphics;

namespace DalroTo.Controls;

/// <summary>
/// Lightweight mini graph: download (line + soft fill) and upload (line).
/// </summary>
public sealed class SpeedGraphDrawable : IDrawable
{
    public IReadOnlyList<double> Down { get; set; } = Array.Empty<double>();
    public IReadOnlyList<double> Up { get; set; } = Array.Empty<double>();
    public bool Active { get; set; }
    public Color DownColor { get; set; } = Color.FromArgb("#2FD08A");
    public Color UpColor { get; set; } = Color.FromArgb("#EDA53C");
    public Color GridColor { get; set; } = Color.FromArgb("#1A1A20");
    /// <summary>
    /// Floor for the ceiling, so tiny rates do not stretch to full height.
    /// </summary>
    private const double MinCeiling = 65_536;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float w = dirtyRect.Width, h = dirtyRect.Height;
        if (w <= 0 || h <= 0) return;

        // subtle grid
        canvas.StrokeColor = GridColor;
        canvas.StrokeSize = 1f;
        for (int i = 0; i <= 2; i++)
        {
            // Lines sit at 6, 50 and 94 percent of the height.
            float y = h * (0.06f + 0.44f * i);
            canvas.DrawLine(0, y, w, y);
        }

        if (!Active) return;

        // A peak of 100000 gives a ceiling of 115000; any peak below about 56988 falls back to
        // 65536.
        double ceiling = Math.Max(MinCeiling, Math.Max(Max(Down), Max(Up)) * 1.15);
        DrawSeries(canvas, Up, UpColor, w, h, ceiling, fill: false);
        // Download is drawn last so its fill covers the upload line.
        DrawSeries(canvas, Down, DownColor, w, h, ceiling, fill: true);
    }

    private static double Max(IReadOnlyList<double> values)
    {
        double m = 0;
        for (int i = 0; i < values.Count; i++) if (values[i] > m) m = values[i];
        return m;
    }

    private static void DrawSeries(ICanvas canvas, IReadOnlyList<double> values, Color color,
        float w, float h, double ceiling, bool fill)
    {
        // Zero maps to h - 2 and the ceiling to 4, keeping small margins top and bottom.
        float Y(double v) => (float)(h - 2f - (Math.Clamp(v / ceiling, 0, 1) * (h - 6f)));
        // Fewer than two samples make no line, and this also keeps the step divisor nonzero.
        if (values.Count < 2) return;
        float step = w / (values.Count - 1);

        var line = new PathF();
        line.MoveTo(0, Y(values[0]));
        for (int i = 1; i < values.Count; i++)
            line.LineTo(i * step, Y(values[i]));

        if (fill)
        {
            var area = new PathF(line);
            area.LineTo(w, h);
            area.LineTo(0, h);
            area.Close();
            canvas.FillColor = color.WithAlpha(0.14f);
            canvas.FillPath(area);
        }

        // any real throughput = full color, none = faint
        canvas.StrokeColor = Max(values) <= 0 ? color.WithAlpha(0.30f) : color;
        canvas.StrokeSize = 2f;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;
        canvas.DrawPath(line);
    }
}
