using Microsoft.Maui.Graphics;

namespace DalroTo.Controls;

/// <summary>Connection-ring graphics: thin track, comet arc (sweep, or spinner while busy), reactive glow.</summary>
public sealed class RingDrawable : IDrawable
{
    /// <summary>0..1 arc fill.</summary>
    public float Progress { get; set; }
    /// <summary>Sweep head angle in degrees (radar sweep and spinner head).</summary>
    public float SweepAngle { get; set; }
    /// <summary>Connecting comet (looping sweep).</summary>
    public bool Spinning { get; set; }
    /// <summary>0..1 soft glow intensity.</summary>
    public float Glow { get; set; }
    public Color ArcColor { get; set; } = Color.FromArgb("#C2410C");
    public Color TrackColor { get; set; } = Color.FromArgb("#1A1A20");
    /// <summary>Faint radar sweep + guide circles inside ring.</summary>
    public bool ShowRadar { get; set; } = true;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float size = Math.Min(dirtyRect.Width, dirtyRect.Height);
        float cx = dirtyRect.Center.X, cy = dirtyRect.Center.Y;
        // Both values derive from the shorter side. For size 200: stroke = 7 and r = 100 − 12.6 =
        // 87.4, so the glow circle at r + 8.75 = 96.15 still fits inside 100.
        float stroke = size * 0.035f;
        float r = size / 2f - stroke * 1.8f;

        // ── reactive glow behind track/arc ──
        if (Glow > 0.001f)
        {
            // Alpha runs from 0.10 at Glow 0 to 0.32 at Glow 1.
            canvas.StrokeColor = ArcColor.WithAlpha(0.10f + 0.22f * Glow);
            canvas.StrokeSize = stroke * 0.5f;
            canvas.DrawCircle(cx, cy, r + stroke * 1.25f);
        }

        if (ShowRadar)
        {
            // ── radar: faint guide circles + fading sweep trail (no background fill) ──
            float rr = r - stroke * 1.4f;
            canvas.StrokeColor = TrackColor.WithAlpha(0.5f);
            canvas.StrokeSize = 1f;
            foreach (var f in new[] { 0.32f, 0.6f, 0.86f })
                canvas.DrawCircle(cx, cy, rr * f);

            canvas.SaveState();
            float a0 = SweepAngle * MathF.PI / 180f;
            const int trail = 14;
            for (int k = 0; k < trail; k++)
            {
                // The 14 lines sit 0.1 rad apart, trailing about 1.3 rad behind the head, and
                // alpha drops from 0.5 toward 0.036. Sin is subtracted because screen y grows
                // downward.
                float aa = a0 - k * 0.1f;
                float af = 0.5f * (1f - k / (float)trail);
                canvas.StrokeColor = ArcColor.WithAlpha(af);
                canvas.StrokeSize = 2f;
                canvas.DrawLine(cx, cy, cx + MathF.Cos(aa) * rr, cy - MathF.Sin(aa) * rr);
            }

            canvas.RestoreState();
        }

        // ── track (hollow; inner fill is the main background) ──
        canvas.StrokeColor = TrackColor;
        canvas.StrokeSize = stroke;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.DrawCircle(cx, cy, r);

        // The progress arc is hidden while spinning. Values at or below 0.001 draw nothing.
        if (Progress > 0.001f && !Spinning)
        {
            float start = 90f;
            // The arc starts at the top (90). For Progress 0.25 the end is 0, giving a quarter
            // running clockwise to the right side.
            float end = 90f - Math.Clamp(Progress, 0f, 1f) * 360f;
            canvas.StrokeColor = ArcColor;
            canvas.StrokeSize = stroke;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.DrawArc(cx - r, cy - r, r * 2, r * 2, start, end, clockwise: true, closed: false);
        }

        if (Spinning)
        {
            canvas.StrokeSize = stroke;
            canvas.StrokeLineCap = LineCap.Round;
            // SweepAngle = head position in DrawArc coords (90 = top, clockwise+).
            // Segments fade away behind the head.
            const int segments = 4;
            const float span = 18f;
            float arcLen = 20f;
            for (int i = 0; i < segments; i++)
            {
                // Each segment is 20° long and starts 18° behind the previous one, so neighbours
                // overlap by 2°. Alpha falls 1, 0.75, 0.5, 0.25.
                float start = SweepAngle - i * span;
                canvas.StrokeColor = ArcColor.WithAlpha(1f - i / (float)segments);
                canvas.DrawArc(cx - r, cy - r, r * 2, r * 2, start, start - arcLen, clockwise: true, closed: false);
            }
        }
    }
}
