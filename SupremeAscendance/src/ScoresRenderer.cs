using System.Collections.Generic;
using Godot;
using SupremeAscendance.Core.Cognitive;

/// <summary>Draws one cognitive metric over game number: percentiles on a fixed 0–100
/// rail, fatigue slopes on their natural scale. Pure presentation — the numbers are already real
/// by the time they reach here; this never makes one up.</summary>
public sealed class ScoresRenderer
{
    private static readonly Color Panel = new("1b2040");
    private static readonly Color Steel = new("7090d8");
    private static readonly Color Gold = new("f5c542");
    private static readonly Color Ink = new("dfe4f5");
    private static readonly Color Mut = new("9aa3c4");
    private static readonly Color Band = new(0.44f, 0.50f, 0.78f, 0.16f);
    private static readonly Color Grid = new(1f, 1f, 1f, 0.07f);

    public void Draw(CanvasItem canvas, Rect2 area, IReadOnlyList<SeriesPoint> series,
                     float yMin, float yMax, (double low, double high)? band,
                     string title, string subtitle, string disclaimer, Font font)
    {
        canvas.DrawRect(area, Panel, true);
        // Text sizes scale with the panel height; for example a 600 px tall panel gives a 30 px
        // title and 20 px captions.
        int titleSize = (int)(area.Size.Y * 0.050f);
        int captionSize = (int)(area.Size.Y * 0.034f);

        canvas.DrawString(font, area.Position + new Vector2(24, titleSize + 14),
            title, HorizontalAlignment.Left, -1, titleSize, Ink);
        canvas.DrawString(font, area.Position + new Vector2(24, titleSize * 2 + 18),
            subtitle, HorizontalAlignment.Left, -1, captionSize, Mut);

        float left = area.Position.X + 56;
        float right = area.Position.X + area.Size.X - 24;
        float top = area.Position.Y + titleSize * 2 + 40;
        float bottom = area.Position.Y + area.Size.Y - 52;

        // This maps yMin to the bottom edge and yMax to the top edge, so yMax must differ from
        // yMin or the division yields a non-finite position.
        float Y(double v) => bottom - (float)((v - yMin) / (yMax - yMin)) * (bottom - top);
        // With five games the points fall at 0, 1/4, 2/4, 3/4 and all of the width; a single game
        // is centred.
        float X(int i) => series.Count > 1
            ? left + (right - left) * i / (series.Count - 1)
            : (left + right) / 2;

        // The expected band, drawn behind the line so a score can be read against
        // the reference's usual range rather than in isolation.
        if (band is var (low, high))
            canvas.DrawRect(new Rect2(left, Y(high), right - left, Y(low) - Y(high)), Band);

        // Three horizontal gridlines, just enough to read an absolute value.
        foreach (float v in new[] { yMin, (yMin + yMax) / 2, yMax })
        {
            float y = Y(v);
            canvas.DrawLine(new Vector2(left, y), new Vector2(right, y), Grid, 1f);
            canvas.DrawString(font, new Vector2(area.Position.X + 8, y + captionSize * 0.35f),
                v.ToString("G3"), HorizontalAlignment.Left, -1, captionSize, Mut);
        }

        // The line itself; a point with no value simply interrupts it.
        Vector2? previous = null;
        for (int i = 0; i < series.Count; i++)
        {
            // Resetting previous means no segment bridges the gap across a missing value.
            if (series[i].Value is not double v) { previous = null; continue; }
            var point = new Vector2(X(i), Y(v));
            if (previous is Vector2 p) canvas.DrawLine(p, point, Gold, 2.5f);
            canvas.DrawCircle(point, 4f, Gold);
            previous = point;
        }

        if (series.Count == 0)
            canvas.DrawString(font, new Vector2(left, (top + bottom) / 2),
                "No games yet — play to build your history.",
                HorizontalAlignment.Left, -1, captionSize, Mut);

        canvas.DrawString(font, area.Position + new Vector2(24, area.Size.Y - 18),
            disclaimer, HorizontalAlignment.Left, -1, (int)(area.Size.Y * 0.028f), Mut);
    }
}
