namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// Lloyd relaxation. Every point moves to the average of the circumcenters
/// of its Delaunay triangles, which approximates the centroid of its
/// Voronoi cell. This makes the cells come out with roughly equal areas.
/// Moved points are clamped to the frame.
///
/// <para>Determinism: the triangulation is deterministic on its input,
/// and the update touches each point once — no iteration order can
/// influence the output.</para>
/// </summary>
internal static class LloydRelaxer
{
    // Mirrors Spacer.Margin; kept in-class so the two files stay decoupled.
    private const double Margin = 0.03;

    /// <summary>
    /// Runs <paramref name="iterations"/> relaxation passes, clamping
    /// moved points to the [Margin, 0.97] frame.
    /// </summary>
    public static List<(double X, double Y)> Relax(
        IReadOnlyList<(double X, double Y)> input,
        int iterations)
    {
        var points = input.ToList();
        // Below three points there is no triangle to relax against.
        if (points.Count < 3)
        {
            return points;
        }

        for (var iter = 0; iter < iterations; iter++)
        {
            var sumX = new double[points.Count];
            var sumY = new double[points.Count];
            var count = new int[points.Count];

            foreach (var (a, b, c) in DelaunayTriangulator.Triangles(points))
            {
                var cc = Circumcenter(points[a], points[b], points[c]);
                if (cc is null)
                {
                    // These triangles add nothing, and a point touching only such triangles keeps
                    // its position.
                    continue; // degenerate / near-collinear triangle
                }

                Accumulate(sumX, sumY, count, a, cc.Value.X, cc.Value.Y);
                Accumulate(sumX, sumY, count, b, cc.Value.X, cc.Value.Y);
                Accumulate(sumX, sumY, count, c, cc.Value.X, cc.Value.Y);
            }

            var next = new List<(double X, double Y)>(points.Count);
            for (var i = 0; i < points.Count; i++)
            {
                // All points move together from the previous pass's positions, so update order
                // cannot bias the result.
                next.Add(count[i] > 0
                    ? (Clamp(sumX[i] / count[i]), Clamp(sumY[i] / count[i]))
                    : points[i]);
            }

            points = next;
        }

        return points;
    }

    private static void Accumulate(
        double[] sumX,
        double[] sumY,
        int[] count,
        int v,
        double x,
        double y)
    {
        sumX[v] += x;
        sumY[v] += y;
        count[v]++;
    }

    /// <summary>Circumcenter of triangle (a, b, c); null if its area is
    /// near zero (a thin sliver of points, which Lloyd merely skips).</summary>
    private static (double X, double Y)? Circumcenter(
        (double X, double Y) a,
        (double X, double Y) b,
        (double X, double Y) c)
    {
        var d = 2 * ((a.X * (b.Y - c.Y)) + (b.X * (c.Y - a.Y)) + (c.X * (a.Y - b.Y)));
        // d is twice the signed triangle area; dividing by a near-zero value would send the centre
        // far off.
        if (Math.Abs(d) < 1e-12)
        {
            return null;
        }

        var ax2 = (a.X * a.X) + (a.Y * a.Y);
        var bx2 = (b.X * b.X) + (b.Y * b.Y);
        var cx2 = (c.X * c.X) + (c.Y * c.Y);
        var ux = ((ax2 * (b.Y - c.Y)) + (bx2 * (c.Y - a.Y)) + (cx2 * (a.Y - b.Y))) / d;
        var uy = ((ax2 * (c.X - b.X)) + (bx2 * (a.X - c.X)) + (cx2 * (b.X - a.X))) / d;

        return (ux, uy);
    }

    private static double Clamp(double v) => Math.Clamp(v, Margin, 0.97);
}
