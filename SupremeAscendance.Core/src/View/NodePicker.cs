namespace SupremeAscendance.Core.View;

/// Picking a node by a press that landed near it rather than on it. Pure: no engine, no clock.
public static class NodePicker
{
    /// The smallest pick radius, whatever the board's width.
    public const float MinTargetRadius = 28f;

    /// Index of the nearest node within the larger of MinTargetRadius and `fraction` of the board's width;
    /// -1 if none is.
    public static int Nearest(float tapX, float tapY, IReadOnlyList<(float X, float Y)> nodes, float boardWidth, float fraction = .035f)
    {
        // For example, a 1000-wide board gives 35. A 400-wide board gives 14, which is raised to
        // 28.
        var radius = Math.Max(boardWidth * fraction, MinTargetRadius);
        // Squared distances avoid a square root. The strict < misses a node exactly on the radius,
        // and ties keep the lower index.
        var best = radius * radius;
        // An empty node list returns -1.
        var hit = -1;
        for (var i = 0; i < nodes.Count; i++)
        {
            var dx = tapX - nodes[i].X;
            var dy = tapY - nodes[i].Y;
            var d = dx * dx + dy * dy;
            if (d < best) { best = d; hit = i; }
        }
        return hit;
    }
}
