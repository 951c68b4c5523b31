namespace SupremeAscendance.Core.View;

/// <summary>
/// Device independent screen regions. Kept pure (no UI types) so the
/// portrait / landscape geometry can be computed and tested without a UI.
/// </summary>
public readonly record struct ScreenLayout(LayoutRect Header, LayoutRect Board, LayoutRect Controls)
{
    private const float HeaderFraction = 0.09f;
    /// <summary>
    /// Controls take this share of height in portrait but of width in landscape.
    /// </summary>
    private const float ControlsFraction = 0.20f;

    /// <summary>
    /// Portrait: header on top, a square war board in the middle, controls
    /// along the bottom.
    /// Landscape: header strip on top, a square board on the left, the
    /// controls stacked on the right.
    /// </summary>
    public static ScreenLayout For(float width, float height)
        => width > height ? Landscape(width, height) : Portrait(width, height);

    /// <summary>
    /// Square screens also come here, since landscape needs width strictly greater than height.
    /// </summary>
    private static ScreenLayout Portrait(float width, float height)
    {
        var header = height * HeaderFraction;
        var controlsH = height * ControlsFraction;
        var mid = height - header - controlsH;
        // For 400x800 the header is 72, controls 160 and mid 568, giving a 400 square board at (0,
        // 156).
        var square = Math.Max(0f, Math.Min(width, mid));
        var x = (width - square) * 0.5f;
        var y = header + ((mid - square) * 0.5f);
        return new ScreenLayout(
            new LayoutRect(0, 0, width, header),
            new LayoutRect(x, y, square, square),
            new LayoutRect(0, height - controlsH, width, controlsH));
    }

    private static ScreenLayout Landscape(float width, float height)
    {
        var header = height * HeaderFraction;
        var below = height - header;
        var right = width * ControlsFraction;
        var left = width - right;
        // For 1000x500 the header is 45, below 455 and left 800, giving a 455 square board at
        // (172.5, 45).
        var square = Math.Max(0f, Math.Min(below, left));
        var x = (left - square) * 0.5f;
        var y = header + ((below - square) * 0.5f);
        return new ScreenLayout(
            new LayoutRect(0, 0, width, header),
            new LayoutRect(x, y, square, square),
            new LayoutRect(left, header, right, below));
    }
}
