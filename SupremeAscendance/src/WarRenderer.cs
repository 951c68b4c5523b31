/*
 * Paints the war screen from scratch on each call: a background fill, then, when a view is given,
 * the edges, the nodes and a header status line. Every size scales from the board width or header
 * height that ScreenLayout computes, so the map keeps its proportions at any viewport size. A
 * node's screen position comes from projecting its X and Y through the board rectangle. The queued
 * node, hosting flag and head count all arrive as arguments, and no instance state is kept between
 * calls.
 */
using Godot;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.View;
using SupremeAscendance.Core.War;

/// <summary>
/// Draws the war map. Owns only display state (which nodes can currently be
/// queued, where the pointer is); all of the truth is handed in.
/// </summary>
public sealed class WarRenderer
{
    private static readonly Color HumanColor = new("4f83cc");
    private static readonly Color AiColor = new("cc6c4f");
    private static readonly Color Frontier = new("ffd54a");
    private static readonly Color Edge = new("3a4151");
    private static readonly Color Background = new("0f1117");
    private static readonly Color TextColor = new("e8ebf2");
    private static readonly Color PressureColor = new("d35454");

    public void Draw(CanvasItem canvas, WarView view, int myQueuedNode, bool iHostMyNode, int present)
    {
        Vector2 size = canvas.GetViewportRect().Size;
        canvas.DrawRect(new Rect2(Vector2.Zero, size), Background);
        // A null view still clears the screen, so an empty background shows until there is
        // something to draw.
        if (view == null) return;

        var layout = ScreenLayout.For(size.X, size.Y);
        LayoutRect board = layout.Board;
        float boardW = board.Width;
        float nodeRadius = boardW * 0.021f;
        int nodeTextSize = (int)(boardW * 0.030f);
        int pressureTextSize = (int)(boardW * 0.020f);
        float edgeWidth = Mathf.Max(2, boardW * 0.0045f);
        Font font = ThemeDB.FallbackFont;

        var nodes = view.Nodes;
        // Looks nodes up by position in view.Nodes, so this relies on each node's Id equalling its
        // index there; edge endpoints are used the same way.
        Vector2 Pos(int id)
        {
            (float px, float py) = board.Project(nodes[id].X, nodes[id].Y);
            return new Vector2(px, py);
        }

        foreach ((int a, int b) in view.Edges)
            canvas.DrawLine(Pos(a), Pos(b), Edge, edgeWidth);

        foreach (var node in nodes)
        {
            Vector2 p = Pos(node.Id);
            // The player's own queued node gets a filled gold disc and other contestable nodes get
            // a gold ring; the node circle drawn next covers the centre of either.
            if (node.Id == myQueuedNode)
                canvas.DrawCircle(p, nodeRadius * 1.8f, Frontier);
            else if (node.Contestable)
                canvas.DrawArc(p, nodeRadius * 1.5f, 0, Mathf.Tau, 28, Frontier, edgeWidth * 1.3f);

            canvas.DrawCircle(p, nodeRadius,
                node.Faction == Faction.Human ? HumanColor : AiColor);

            if (node.Queued > 0)
            {
                string label = node.Queued.ToString();
                Vector2 textSize = font.GetStringSize(label,
                    HorizontalAlignment.Left, -1, nodeTextSize);
                // Shifts left by half the text width to centre it horizontally, and down by about
                // a third of its height to bring the baseline near the middle of the circle.
                canvas.DrawString(font, p + new Vector2(-textSize.X * 0.5f, textSize.Y * 0.34f),
                    label, HorizontalAlignment.Left, -1, nodeTextSize, TextColor);
            }
            if (node.Pressure > 0)
                canvas.DrawString(font, p + new Vector2(nodeRadius, -nodeRadius),
                    $"⚔{node.Pressure}", HorizontalAlignment.Left, -1, pressureTextSize, PressureColor);
        }

        LayoutRect header = layout.Header;
        int statusTextSize = (int)(header.Height * 0.34f);
        // A winner outranks queue state. A negative myQueuedNode means nothing is queued.
        string status = view.Winner is Faction w
            ? (w == Faction.Human ? "The humans have won the war!" : "The AI has overrun the war.")
            : myQueuedNode >= 0
                ? (iHostMyNode ? "Tap your node again to start the battle." : "Queued — waiting for the host to start.")
                : "Tap a glowing frontier node to queue.";
        canvas.DrawMultilineString(font,
            new Vector2(size.X * 0.04f, header.Y + header.Height * 0.5f),
            status, HorizontalAlignment.Left, size.X * 0.92f, statusTextSize, -1, TextColor);

        // For example, present 5 with queued counts summing to 3 gives "5 in war · 2 not queued",
        // right-aligned in a span that starts at mid-screen.
        if (present > 0 && view.Winner is null)
        {
            int queued = 0;
            foreach (var n in nodes) queued += n.Queued;
            int countTextSize = (int)(header.Height * 0.28f);
            canvas.DrawString(font,
                new Vector2(size.X * 0.5f, header.Y + header.Height * 0.5f),
                $"{present} in war · {present - queued} not queued",
                HorizontalAlignment.Right, size.X * 0.46f, countTextSize, TextColor);
        }
    }
}
