using Godot;
using System.Collections.Generic;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.View;

namespace SupremeAscendance.Game;

/// <summary>
/// Draws one frame of the board + HUD from the core game state. The core decides nothing about colours
/// or pixels — <c>BoardView</c> produces the picture and this turns it into Godot drawing calls.
/// </summary>
public sealed class BoardRenderer
{
    /// <summary>
    /// Owners index this palette modulo its length, so a seventh player reuses the first colour and
    /// any seat number is a valid index.
    /// </summary>
    private static readonly Color[] PlayerPalette =
        { new("4f83cc"), new("cc6c4f"), new("74b567"), new("be9646"), new("9e6ec4"), new("56b2b0") };
    private static readonly Color IntraEdge = new("3a4151");
    private static readonly Color BorderEdge = new("c98f4f");
    private static readonly Color Background = new("0f1117");
    private static readonly Color TextColor = new("e8ebf2");
    private static readonly Color HintColor = new("8c93a3");
    private static readonly Color SelectColor = new("ffd54a");
    private static readonly Color BattleColor = new("d35454");
    private static readonly Color RegionBorder = new("232838");

    /// <summary>
    /// A territory's centre on screen, projected through the layout's board region.
    /// </summary>
    public static Vector2 ScreenPos(GameState state, int id, ScreenLayout layout)
    {
        var at = state.Map.Territories[id].Position;
        var p = layout.Board.Project(at.X, at.Y);
        return new Vector2(p.X, p.Y);
    }

    /// <summary>The territory sites in id order, in the map's own normalised coordinates — what the
    /// cell tessellation is seeded from.</summary>
    public static IReadOnlyList<(float X, float Y)> Sites(GameState state)
    {
        // Indexed by territory id, so a cell's Site from the tessellation maps straight back to a
        // territory and its owner.
        var sites = new (float X, float Y)[state.Map.Territories.Count];
        for (var i = 0; i < sites.Length; i++)
        {
            var p = state.Map.Territories[i].Position;
            sites[i] = (p.X, p.Y);
        }

        return sites;
    }

    private static readonly Color CellEdge = new("707b94");
    private static readonly Color ContinentLine = new("8b95b5");

    /// <summary>A cell polygon in board pixels.</summary>
    private static Vector2[] Project(IReadOnlyList<(float X, float Y)> polygon, ScreenLayout layout)
    {
        var points = new Vector2[polygon.Count];
        for (var i = 0; i < polygon.Count; i++)
        {
            var p = layout.Board.Project(polygon[i].X, polygon[i].Y);
            points[i] = new Vector2(p.X, p.Y);
        }

        return points;
    }

    public void Draw(CanvasItem canvas, GameState? state, int? selection, int lastFrom, int lastTo,
        int defLoss, int atkLoss, bool captured, string message, int mySeat, bool online)
    {
        // A CanvasItem's own viewport size — the real play area — not the root viewport's.
        var viewport = canvas.GetViewportRect().Size;
        // Cleared every frame before anything else; with no game state the frame is this plain
        // background and nothing more.
        canvas.DrawRect(new Rect2(Vector2.Zero, viewport), Background);
        if (state == null)
        {
            return;
        }

        // Regions ride the same layout as controls and hit-testing: the header, the board and the controls.
        var layout = ScreenLayout.For(viewport.X, viewport.Y);
        foreach (var bounds in new[] { layout.Header, layout.Board, layout.Controls })
        {
            canvas.DrawRect(new Rect2(new Vector2(bounds.X, bounds.Y), new Vector2(bounds.Width, bounds.Height)), RegionBorder, filled: false, width: 2f);
        }

        var boardWidth = layout.Board.Width;
        var view = new BoardView(state);
        // Dot, font and line sizes all scale with the board width, so the picture keeps its
        // proportions at any resolution.
        var dot = boardWidth * 0.02f;
        var fontSize = (int)(boardWidth * 0.044f);
        // Never thinner than 2 pixels, so edges stay visible on a small board.
        var lineW = Mathf.Max(2f, boardWidth * 0.0045f);
        var font = ThemeDB.FallbackFont;

        // Each cell in its owner's faded colour, with a bold line on every edge that separates two
        // continents.
        foreach (var cell in TerritoryCells.Tessellate(Sites(state)))
        {
            // A cell with fewer than three corners has no area and cannot be filled, so it is
            // skipped.
            if (cell.Polygon.Count >= 3)
            {
                var polygon = Project(cell.Polygon, layout);
                // The fill uses the owner's colour at 30% opacity, so the cell tints the board
                // while the solid owner dot stays distinct.
                var owner = PlayerPalette[state.Territories[cell.Site].Owner % PlayerPalette.Length];
                canvas.DrawColoredPolygon(polygon, new Color(owner, 0.3f));
                for (var i = 0; i < polygon.Length; i++)
                {
                    // EdgeNeighbors is indexed by edge, where edge i runs from corner i to corner
                    // i+1 and wraps to corner 0 at the end; a negative entry is an outer edge with
                    // no neighbour.
                    var neighbor = cell.EdgeNeighbors[i];
                    if (neighbor >= 0 && view.ContinentOf(cell.Site) != view.ContinentOf(neighbor))
                    {
                        canvas.DrawLine(polygon[i], polygon[(i + 1) % polygon.Length], ContinentLine, lineW * 1.4f);
                    }
                }
            }
        }

        // Adjacency lines are drawn after the cells so they sit on top; links that cross between
        // continents are thicker and in the border colour.
        foreach (var (a, b) in view.Edges)
        {
            var crossing = view.ContinentOf(a) != view.ContinentOf(b);
            canvas.DrawLine(ScreenPos(state, a, layout), ScreenPos(state, b, layout), crossing ? BorderEdge : CellEdge, crossing ? lineW * 1.2f : lineW * 0.55f);
        }

        foreach (var territory in view.Territories)
        {
            var center = ScreenPos(state, territory.Id, layout);

            // Selection wins over the battle highlight: a selected territory that also took part
            // in the last battle shows only the selection ring.
            if (territory.Id == selection)
            {
                canvas.DrawCircle(center, dot * 1.7f, SelectColor);
            }
            else if (territory.Id == lastFrom || territory.Id == lastTo)
            {
                canvas.DrawCircle(center, dot * 1.5f, BattleColor);
            }

            // The owner dot is drawn over the ring, so the ring shows only as a band from dot to
            // 1.7 or 1.5 times its radius.
            canvas.DrawCircle(center, dot, PlayerPalette[territory.Owner % PlayerPalette.Length]);

            var label = territory.Armies.ToString();
            var labelSize = font.GetStringSize(label, HorizontalAlignment.Left, -1, fontSize);
            // The label is centred horizontally by half its measured width; 0.34 of its height
            // drops the baseline so the digits sit about mid-dot.
            canvas.DrawString(font, center + new Vector2(-labelSize.X * 0.5f, labelSize.Y * 0.34f), label,
                HorizontalAlignment.Left, -1, fontSize, TextColor);
        }

        // The HUD starts 4% of the viewport width in from the left edge.
        DrawHud(canvas, view, layout, viewport.X * 0.04f, lastFrom, lastTo, defLoss, atkLoss, captured, message, mySeat, online, font);
        // The banner is drawn last so its veil covers the board and the HUD.
        DrawBanner(canvas, view, layout, mySeat, online, font, viewport);
    }

    /// <summary>
    /// The concluded state, drawn over the whole frame: a veil, the verdict and how to go on.
    /// </summary>
    private static void DrawBanner(CanvasItem canvas, BoardView view, ScreenLayout layout, int mySeat, bool online,
        Font font, Vector2 viewport)
    {
        if (!view.IsOver)
        {
            return;
        }

        // A veil over the finished board, then the verdict and the way back.
        canvas.DrawRect(new Rect2(Vector2.Zero, viewport), new Color(0.04f, 0.05f, 0.08f, 0.66f));

        string verdict;
        Color verdictColor;
        // A drawn game has no winner, so Winner is read only on the other branch.
        if (view.Drawn)
        {
            verdict = "Stalemate — a draw";
            verdictColor = HintColor;
        }
        else
        {
            var won = view.Winner!.Value;
            // Seats are zero-based and shown one-based, so seat 0 reads as "Player 1".
            verdict = won == mySeat ? "Victory!" : $"Defeat — Player {won + 1} wins";
            verdictColor = PlayerPalette[won % PlayerPalette.Length];
        }

        var boardWidth = layout.Board.Width;
        var verdictSize = (int)(boardWidth * 0.08f);
        var sub = online ? "Tap Lobby to return" : "Press R or New map to play again";
        var subSize = (int)(boardWidth * 0.032f);
        var width = font.GetStringSize(verdict, HorizontalAlignment.Left, -1, verdictSize).X;
        // The sub-line sits one verdict font size below the verdict; both are centred by half the
        // spare width, e.g. a 300-pixel verdict on a 1000-pixel view starts at x = 350.
        var center = viewport.Y * 0.46f;
        canvas.DrawString(font, new Vector2((viewport.X - width) * 0.5f, center), verdict,
            HorizontalAlignment.Left, -1, verdictSize, verdictColor);
        var subWidth = font.GetStringSize(sub, HorizontalAlignment.Left, -1, subSize).X;
        canvas.DrawString(font, new Vector2((viewport.X - subWidth) * 0.5f, center + verdictSize), sub,
            HorizontalAlignment.Left, -1, subSize, HintColor);
    }

    private static void DrawHud(CanvasItem canvas, BoardView view, ScreenLayout layout, float left,
        int lastFrom, int lastTo, int defLoss, int atkLoss, bool captured, string message,
        int mySeat, bool online, Font font)
    {
        // The header region: content and outlines live inside the header bounds.
        var band = layout.Header;
        var rowH = band.Height * 0.47f;
        // Two rows share the header, and the text is about half a row high: for a 100-pixel
        // header, rowH is 47 and fontSize is 24.
        var fontSize = (int)(rowH * 0.52f);
        var baseline = band.Y + band.Height * 0.04f;

        // Three groups: (1) whose turn and the board state, (2) the last engagement or a message,
        // (3) your team's seats at the right edge.
        var engagement = fontSize * 1.4f;
        var gap = band.Height * 0.8f;
        var mark = PlayerPalette[view.CurrentPlayer % PlayerPalette.Length];
        // The current seat is tagged "(you)" when it is this client; otherwise offline seats are
        // AI players, and online ones get no tag.
        var youTag = view.CurrentPlayer == mySeat ? " (you)" : online ? "" : " AI";
        var groupTop = band.Y + band.Height * 0.07f;
        var groupH = band.Height * 0.86f;
        var padX = fontSize * 0.6f;

        // A thin frame per group, inset from the band edges and wrapping exactly the group's content.
        void Outline(float x0, float x1)
        {
            // Each frame spans the same header height and is widened by padX on both sides of its
            // content.
            canvas.DrawRect(new Rect2(x0 - padX, groupTop, x1 - x0 + 2f * padX, groupH), GroupOutline, filled: false, width: 1.5f);
        }

        var x = left;

        // Turn, always visible.
        x += DrawTable(canvas, font, x, baseline, rowH, fontSize, new[]
        {
            ("Player", $"P{view.CurrentPlayer + 1}{youTag}", mark),
            ("Phase", view.Phase.ToString(), TextColor)
        }) + engagement;

        // Board state.
        x += DrawTable(canvas, font, x, baseline, rowH, fontSize, new[]
        {
            ("Turn", view.Turn.ToString(), TextColor),
            ("Reinf", view.PendingReinforcements.ToString(), TextColor)
        });
        // The first frame wraps both the turn table and the board-state table.
        Outline(left, x);
        var engagementStart = x + gap;

        // The last engagement. A message takes this group's place.
        x = engagementStart;
        // An empty message means there is none; a non-empty one replaces the battle summary.
        if (message.Length > 0)
        {
            canvas.DrawString(font, new Vector2(x, baseline + rowH * 0.72f), message,
                HorizontalAlignment.Left, -1, fontSize, BattleColor);
            Outline(engagementStart, x + font.GetStringSize(message, HorizontalAlignment.Left, -1, fontSize).X);
        }
        else if (lastFrom >= 0)
        {
            x += DrawTable(canvas, font, x, baseline, rowH, fontSize, new[]
            {
                ("Move", $"{lastFrom} → {lastTo}", TextColor),
                ("Result", captured ? "Captured" : "Clash", captured ? mark : TextColor)
            }) + engagement;
            x += DrawTable(canvas, font, x, baseline, rowH, fontSize, new[]
            {
                ("Defender", $"−{defLoss}", BattleColor),
                ("Attacker", $"−{atkLoss}", BattleColor)
            });
            Outline(engagementStart, x);
        }

        // Your team's seats, laid out from the right edge in, with a "your team" label to their left
        // when there is more than one member.
        var myTeam = view.AllianceOf(mySeat);
        var mates = new List<int>();
        for (var p = 0; p < view.PlayerCount; p++)
        {
            if (view.AllianceOf(p) == myTeam)
            {
                mates.Add(p);
            }
        }

        var badgeR = band.Height * 0.3f;
        var pitch = badgeR * 2.4f;
        var badgeY = band.Y + band.Height * 0.5f;
        var badgesRight = band.Right - band.Height * 0.3f;
        // Badges are placed from the right edge inward: firstBadgeX is the first badge's centre,
        // with each next one a pitch further right. With three mates, radius 30 and pitch 72, the
        // first centre is 174 pixels left of the rightmost one.
        var firstBadgeX = badgesRight - badgeR - (mates.Count - 1) * pitch;
        // With a single mate there is no label, and the frame starts at the badge's left edge.
        var youLabelX = firstBadgeX - badgeR;
        if (mates.Count > 1)
        {
            var teamFont = (int)(band.Height * 0.26f);
            var labelSize = font.GetStringSize("your team", HorizontalAlignment.Left, -1, teamFont);
            youLabelX = firstBadgeX - badgeR - badgeR * 0.6f - labelSize.X;
            canvas.DrawString(font, new Vector2(youLabelX, badgeY + labelSize.Y * 0.34f), "your team",
                HorizontalAlignment.Left, -1, teamFont, HintColor);
        }

        Outline(youLabelX, firstBadgeX + (mates.Count - 1) * pitch + badgeR);
        for (var i = 0; i < mates.Count; ++i)
        {
            var p = mates[i];
            var center = new Vector2(firstBadgeX + i * pitch, badgeY);
            canvas.DrawCircle(center, badgeR, PlayerPalette[p % PlayerPalette.Length]);
            if (p == mySeat)
            {
                // A ring at 1.3 times the badge radius marks this client's own seat among its
                // teammates.
                canvas.DrawArc(center, badgeR * 1.3f, 0f, Mathf.Tau, 28, TextColor, Mathf.Max(2f, badgeR * 0.16f));
            }

            var id = (p + 1).ToString();
            var idFont = (int)(badgeR * 1.1f);
            var idSize = font.GetStringSize(id, HorizontalAlignment.Left, -1, idFont);
            canvas.DrawString(font, center + new Vector2(-idSize.X * 0.5f, idSize.Y * 0.34f), id,
                HorizontalAlignment.Left, -1, idFont, TextColor);
        }
    }

    /// <summary>
    /// A label/value table: a dim keys column then a values column right after it, every row on the same
    /// key/value columns. Returns the table's width.
    /// </summary>
    private static float DrawTable(CanvasItem canvas, Font font, float x, float y, float rowH,
        int fontSize, (string Key, string Value, Color Color)[] rows)
    {
        float keyWidth = 0f;
        foreach (var row in rows)
        {
            keyWidth = Mathf.Max(keyWidth, font.GetStringSize(row.Key, HorizontalAlignment.Left, -1, fontSize).X);
        }

        // The values column starts after the widest key plus a gap, so every value lines up
        // regardless of key length.
        float valueX = x + keyWidth + fontSize * 0.9f;
        float valueWidth = 0f;
        for (var i = 0; i < rows.Length; ++i)
        {
            var baseline = y + i * rowH + rowH * 0.72f;
            canvas.DrawString(font, new Vector2(x, baseline), rows[i].Key, HorizontalAlignment.Left, -1, fontSize, HintColor);
            canvas.DrawString(font, new Vector2(valueX, baseline), rows[i].Value, HorizontalAlignment.Left, -1, fontSize, rows[i].Color);
            valueWidth = Mathf.Max(valueWidth, font.GetStringSize(rows[i].Value, HorizontalAlignment.Left, -1, fontSize).X);
        }

        // The width runs from x to the end of the widest value and is used to advance the next
        // group.
        return valueX + valueWidth - x;
    }

    private static readonly Color GroupOutline = new(0.62f, 0.68f, 0.86f, 0.22f);
}
