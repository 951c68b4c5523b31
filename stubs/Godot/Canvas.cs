// Stand-in for the Godot engine: CanvasItem and Node2D. Every draw call made in _Draw is kept as a
// DrawCommand until the next redraw, so the host can print what is on screen.
namespace Godot;

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    Fill,
}

/// <summary>One recorded draw call: its kind ("string", "circle", "rect", "line", "arc", "polygon"),
/// where (a string's position, a circle's or arc's centre, a shape's first point), its size (a radius,
/// a font size or a width), its text and its colour.</summary>
public sealed record DrawCommand(string Kind, Vector2 At, float Size, string Text, Color Color);

public class CanvasItem : Node
{
    private readonly List<DrawCommand> _drawn = new();
    private bool _redrawQueued;

    public bool Visible { get; set; } = true;

    /// <summary>What the last _Draw drew.</summary>
    public IReadOnlyList<DrawCommand> Drawn => _drawn;

    public virtual void _Draw()
    {
    }

    public void QueueRedraw() => _redrawQueued = true;

    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem { Visible: false })
            {
                return false;
            }
        }
        return IsInsideTree();
    }

    public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

    public Vector2 GetGlobalMousePosition() => GetViewport().GetMousePosition();

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) =>
        Record("rect", rect.Position, width, "", color);

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) =>
        Record("line", from, width, "", color);

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f,
        bool antialiased = false) =>
        Record("circle", position, radius, "", color);

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color,
        float width = -1f, bool antialiased = false) =>
        Record("arc", center, radius, "", color);

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1f, int fontSize = 16, Color? modulate = null) =>
        Record("string", pos, fontSize, text, modulate ?? new Color(1, 1, 1));

    public void DrawMultilineString(Font font, Vector2 pos, string text,
        HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1,
        Color? modulate = null) =>
        Record("string", pos, fontSize, text, modulate ?? new Color(1, 1, 1));

    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) =>
        Record("polygon", points.Length > 0 ? points[0] : Vector2.Zero, points.Length, "", color);

    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) =>
        Record("polygon", points.Length > 0 ? points[0] : Vector2.Zero, points.Length, "",
            colors.Length > 0 ? colors[0] : new Color(1, 1, 1));

    internal void RedrawIfQueued()
    {
        if (!_redrawQueued || !IsVisibleInTree())
        {
            return;
        }
        _redrawQueued = false;
        _drawn.Clear();
        _Draw();
    }

    private void Record(string kind, Vector2 at, float size, string text, Color color) =>
        _drawn.Add(new DrawCommand(kind, at, size, text, color));
}

public class Node2D : CanvasItem
{
}
