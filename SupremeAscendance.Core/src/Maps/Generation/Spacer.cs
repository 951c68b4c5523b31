namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// Nudges points apart until no two are closer than a minimum distance.
/// Moved points are clamped to the frame.
/// </summary>
internal static class Spacer
{
    private const double Margin = 0.03;

    /// <summary>
    /// Runs up to <paramref name="iterations"/> passes over
    /// <paramref name="points"/> in place. Each pass pushes any pair closer
    /// than <paramref name="minDistance"/> (normalized coords) apart by half
    /// the shortfall each. Stops early once a pass moves nothing. The result
    /// is deterministic for a given input order.
    /// </summary>
    public static void Enforce(
        List<(double X, double Y)> points,
        double minDistance,
        int iterations)
    {
        // Comparing squared distances avoids a square root for pairs already far enough apart.
        var minDist2 = minDistance * minDistance;
        for (var iter = 0; iter < iterations; iter++)
        {
            var moved = false;
            for (var i = 0; i < points.Count; i++)
            {
                // Each pair is checked once, and points move during the pass, so later pairs see
                // updated positions.
                for (var j = i + 1; j < points.Count; j++)
                {
                    var dx = points[j].X - points[i].X;
                    var dy = points[j].Y - points[i].Y;
                    var dist2 = (dx * dx) + (dy * dy);
                    if (dist2 >= minDist2)
                    {
                        continue;
                    }

                    var dist = Math.Sqrt(dist2);
                    double nx;
                    double ny;
                    if (dist < 1e-6)
                    {
                        // Coincident: separate along a deterministic angle
                        // derived from the index in golden-angle steps
                        // (≈137.5°) rather than from Random.
                        var angle = i * 2.39996;
                        nx = Math.Cos(angle);
                        ny = Math.Sin(angle);
                        dist = 0;
                    }
                    else
                    {
                        nx = dx / dist;
                        ny = dy / dist;
                    }

                    // Each point moves half the shortfall, so an unclamped pair ends exactly
                    // minDistance apart; clamping at the frame or later pushes can leave it short.
                    var pushEach = (minDistance - dist) * 0.5;
                    points[i] = (Clamp(points[i].X - (nx * pushEach)), Clamp(points[i].Y - (ny * pushEach)));
                    points[j] = (Clamp(points[j].X + (nx * pushEach)), Clamp(points[j].Y + (ny * pushEach)));
                    moved = true;
                }
            }

            // A pass with no moves means every pair met the distance, so further passes would
            // change nothing.
            if (!moved)
            {
                return;
            }
        }
    }

    private static double Clamp(double v) => Math.Clamp(v, Margin, 0.97);
}
