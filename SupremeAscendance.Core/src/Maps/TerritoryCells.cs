namespace SupremeAscendance.Core.Maps;

/// <summary>
/// Voronoi territory cells over the normalized map square. Each site's cell is the intersection of its
/// perpendicular-bisector halfplanes against every other site and the square, boundary-tracked: every polyline edge is
/// labeled with the site index it borders (another cell's site, or <c>-1</c> for the square's frame) — so a cell's
/// polygon carries the adjacency it implies.
///
/// <para>The clip is N×N over the sites; it runs once at generation time, never per frame.</para>
/// </summary>
public static class TerritoryCells
{
    /// <summary>Tessellate every site into its clipped cell.</summary>
    public static IReadOnlyList<TerritoryCell> Tessellate(IReadOnlyList<(float X, float Y)> sites)
    {
        var cells = new List<TerritoryCell>(sites.Count);
        for (var site = 0; site < sites.Count; site++) cells.Add(BuildCell(site, sites));

        return cells;
    }

    /// <summary>Index of the site nearest to the point (lower index on ties) — for hit-tests / assignment.</summary>
    public static int CellAt(float x, float y, IReadOnlyList<(float X, float Y)> sites)
    {
        // Returns -1 when sites is empty; strict < keeps the lower index on ties.
        var best = -1;
        var bestD2 = float.MaxValue;
        for (var index = 0; index < sites.Count; index++)
        {
            var d2 = D2((x, y), sites[index]);
            if (d2 < bestD2) { bestD2 = d2; best = index; }
        }

        return best;
    }

    /// <summary>
    /// Every unordered pair of ADJACENT cells whose <c>continentOf</c> differs — the polygon edges along which
    /// continent borders run.
    /// </summary>
    public static IReadOnlyList<(int A, int B)> InterContinentBorders(IReadOnlyList<TerritoryCell> cells, Func<int, int> continentOf)
    {
        // Pairs are stored as (min, max), so a border seen from both of its cells counts once.
        var pairs = new HashSet<(int A, int B)>();
        foreach (var cell in cells)
            foreach (var neighbor in cell.EdgeNeighbors)
            {
                if (neighbor < 0) continue;

                if (continentOf(cell.Site) != continentOf(neighbor)) pairs.Add((Math.Min(cell.Site, neighbor), Math.Max(cell.Site, neighbor)));
            }

        return pairs.ToList();
    }

    private static TerritoryCell BuildCell(int site, IReadOnlyList<(float X, float Y)> sites)
    {
        // Closed-ring polygon representation: `polyline` and `neighbors` are parallel by index — `neighbors[i]` labels
        // the edge from `polyline[i]` to `polyline[(i+1) % n]`. Starts as the unit square, every frame edge tagged -1.
        var polyline = new List<(float X, float Y)>() { (0, 0), (1, 0), (1, 1), (0, 1) };
        var neighbors = new List<int>() { -1, -1, -1, -1 };
        var mine = sites[site];

        // Stops once the cell has clipped away to nothing; further bisectors cannot add area back.
        for (var other = 0; other < sites.Count && polyline.Count > 0; other++)
        {
            if (other == site) continue;
            ClipByBisector(polyline, neighbors, mine, sites[other], other);
        }

        return new TerritoryCell(site, polyline, neighbors);
    }

    /// <summary>
    /// Sutherland–Hodgman half-plane clip of the running polygon against the perpendicular bisector of (site, other),
    /// keeping the site-side (signed distance ≤ 0). Every kept vertex keeps the tag of the edge it starts; a crossing
    /// that leaves the kept side starts an edge along the bisector and carries the other site's index, a crossing that
    /// re-enters carries the tag of the original edge it lies on.
    /// </summary>
    private static void ClipByBisector(List<(float X, float Y)> poly, List<int> neighbors, (float X, float Y) s, (float X, float Y) o, int tag)
    {
        var n = poly.Count;
        // Clipping a convex polygon by one line adds at most one vertex.
        var newPoly = new List<(float X, float Y)>(n + 1);
        var newNeighbors = new List<int>(n + 1);

        for (var index = 0; index < n; index++)
        {
            var a = poly[index];
            var b = poly[(index + 1) % n];
            var neighborTag = neighbors[index];
            // Signed test: ≤ 0 means the point is at least as close to s as to o, so points on the
            // bisector stay. Duplicate sites give 0 everywhere and never cut each other.
            var da = D2(a, s) - D2(a, o);
            var db = D2(b, s) - D2(b, o);
            var aKeep = da <= 0;
            var bKeep = db <= 0;

            if (aKeep)
            {
                newPoly.Add(a);
                newNeighbors.Add(neighborTag);
                if (!bKeep)
                {
                    // The squared terms cancel, so da − db varies linearly along the edge and t =
                    // da / (da − db) lands on the bisector; here da ≤ 0 < db, so t is in [0, 1).
                    newPoly.Add(Lerp(a, b, da / (da - db)));
                    newNeighbors.Add(tag);
                }

                continue;
            }

            if (bKeep)
            {
                // Re-entry: da > 0 ≥ db, so t is in (0, 1], and the rest of the original edge
                // keeps its tag.
                newPoly.Add(Lerp(a, b, da / (da - db)));
                newNeighbors.Add(neighborTag);
            }
        }

        // Written back in place so the caller's lists carry the clipped cell.
        poly.Clear();
        poly.AddRange(newPoly);
        neighbors.Clear();
        neighbors.AddRange(newNeighbors);
    }

    private static float D2((float X, float Y) a, (float X, float Y) b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private static (float X, float Y) Lerp((float X, float Y) a, (float X, float Y) b, float t) => (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
}
