/*
 * Computes a Delaunay triangulation of 2D points by Bowyer–Watson insertion. BuildTriangles starts
 * from one super-triangle and inserts each point in input order: it removes every triangle whose
 * circumcircle holds the point and joins the resulting cavity boundary to it. It then drops
 * triangles that use super vertices. Triangles returns that list as index tuples, and Triangulate
 * flattens it into normalized edges.
 */
namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// A small Bowyer–Watson Delaunay triangulation over 2D points.
/// </summary>
internal static class DelaunayTriangulator
{
    /// <summary>Distinct undirected edges (i &lt; j) of the triangulation.</summary>
    public static HashSet<(int A, int B)> Triangulate(
        IReadOnlyList<(double X, double Y)> points)
    {
        var edges = new HashSet<(int, int)>();
        var n = points.Count;
        // With fewer than three points no triangle exists, so two points yield the single edge
        // (0,1) and zero or one point an empty set.
        if (n < 3)
        {
            if (n == 2)
            {
                edges.Add((0, 1));
            }

            return edges;
        }

        foreach (var t in BuildTriangles(points))
        {
            AddEdge(edges, t.A, t.B);
            AddEdge(edges, t.B, t.C);
            AddEdge(edges, t.C, t.A);
        }

        return edges;
    }

    /// <summary>
    /// Real triangles (vertex indices), with the super-triangle removed.
    /// </summary>
    public static List<(int A, int B, int C)> Triangles(
        IReadOnlyList<(double X, double Y)> points)
    {
        return BuildTriangles(points).ConvertAll(t => (t.A, t.B, t.C));
    }

    private static List<Tri> BuildTriangles(IReadOnlyList<(double X, double Y)> points)
    {
        var n = points.Count;
        if (n < 3)
        {
            return new List<Tri>();
        }

        var pts = new List<Pt>(n + 3);
        foreach (var (x, y) in points)
        {
            pts.Add(new Pt(x, y));
        }

        // The super vertices take indices n, n+1 and n+2, so any index of n or more marks one.
        // Their fixed corners enclose only points lying inside that triangle.
        pts.Add(new Pt(-100, -100));
        pts.Add(new Pt(100, -100));
        pts.Add(new Pt(0, 100));

        var tris = new List<Tri> { new(n, n + 1, n + 2) };
        for (var i = 0; i < n; i++)
        {
            // Triangles whose circumcircle contains the new point.
            var bad = tris.Where(t => InCircumcircle(pts, t, pts[i])).ToList();

            // Cavity boundary: edges of bad triangles not shared with
            // another bad triangle.
            var boundary = CavityBoundary(bad);

            // Tri is a record struct, so Contains matches by vertex indices and removes every
            // triangle equal to a bad one.
            tris.RemoveAll(bad.Contains);

            foreach (var (a, b) in boundary)
            {
                // Each boundary edge joined to point i forms one new triangle, so a cavity with
                // three boundary edges yields three triangles.
                tris.Add(new Tri(a, b, i));
            }
        }

        // Drop triangles touching the super-triangle vertices.
        return tris.Where(t => t.A < n && t.B < n && t.C < n).ToList();
    }

    private static List<(int, int)> CavityBoundary(List<Tri> bad)
    {
        var boundary = new List<(int, int)>();
        foreach (var t in bad)
        {
            TryAddBoundaryEdge(boundary, bad, t, t.A, t.B);
            TryAddBoundaryEdge(boundary, bad, t, t.B, t.C);
            TryAddBoundaryEdge(boundary, bad, t, t.C, t.A);
        }

        return boundary;
    }

    private static void TryAddBoundaryEdge(
        List<(int, int)> boundary,
        List<Tri> bad,
        Tri self,
        int a,
        int b)
    {
        // Shared with another bad triangle => interior to the cavity.
        foreach (var other in bad)
        {
            if (other.Equals(self))
            {
                continue;
            }

            // Has ignores vertex order, so the edge matches in either direction.
            if (Has(other, a) && Has(other, b))
            {
                return;
            }
        }

        boundary.Add((a, b));
    }

    private static bool Has(Tri t, int v) => t.A == v || t.B == v || t.C == v;

    private static bool InCircumcircle(List<Pt> pts, Tri t, Pt p)
    {
        var (a, b, c) = (pts[t.A], pts[t.B], pts[t.C]);
        // orient is twice the signed area: positive when a, b, c run counter-clockwise, zero when
        // collinear.
        var orient = ((b.X - a.X) * (c.Y - a.Y)) - ((c.X - a.X) * (b.Y - a.Y));
        if (orient == 0)
        {
            return false; // degenerate triangle contains nothing
        }

        var ax = a.X - p.X;
        var ay = a.Y - p.Y;
        var bx = b.X - p.X;
        var by = b.Y - p.Y;
        var cx = c.X - p.X;
        var cy = c.Y - p.Y;

        var det = ((ax * ax) + (ay * ay)) * ((bx * cy) - (cx * by))
            - (((bx * bx) + (by * by)) * ((ax * cy) - (cx * ay)))
            + (((cx * cx) + (cy * cy)) * ((ax * by) - (bx * ay)));

        // counter-clockwise triangles -> positive det is inside
        return orient > 0 ? det > 0 : det < 0;
    }

    private static void AddEdge(HashSet<(int, int)> edges, int a, int b)
    {
        // Storing the smaller index first merges an edge reached from both adjacent triangles,
        // e.g. (5,2) and (2,5) both become (2,5).
        edges.Add(a < b ? (a, b) : (b, a));
    }

    private readonly record struct Pt(double X, double Y);

    private readonly record struct Tri(int A, int B, int C);
}
