namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// Thins the adjacency graph after node creation, so that neighbouring
/// regions are not all directly connected.
///
/// <para>The thinned graph keeps a few "arteries" between sub-regions that
/// share a border. It also keeps a minimum degree, so no region is isolated.</para>
/// </summary>
internal static class ChokepointThinner
{
    /// <summary>
    /// Removes edges between sibling groups that exceed the per-boundary
    /// keep count. The shortest edges of each boundary are kept.
    /// </summary>
    public static void Thin(
        List<SortedSet<int>> adj,
        Position[] positions,
        Group root,
        int borderLinks,
        int minDegree)
    {
        // A borderLinks of zero or less still keeps one edge per boundary, so sibling groups that
        // touch always stay linked.
        ThinNode(root, adj, positions, Math.Max(1, borderLinks), minDegree);
    }

    private static void ThinNode(
        Group g,
        List<SortedSet<int>> adj,
        Position[] positions,
        int keep,
        int minDegree)
    {
        // Only edges between two children of this group are thinned here; edges inside a child are
        // handled when recursion reaches that child.
        if (g.Children.Count > 0)
        {
            // Map each node to the child group that owns it.
            var owner = new Dictionary<int, int>();
            for (var i = 0; i < g.Children.Count; i++)
            {
                foreach (var m in Members(g.Children[i]))
                {
                    owner[m] = i;
                }
            }

            // Collect boundary edges (node pairs) per child-pair boundary.
            var boundaries =
                new Dictionary<(int, int), List<(int, int)>>();
            foreach (var (a, oa) in owner)
            {
                foreach (var b in adj[a])
                {
                    // Requiring b > a visits each undirected edge once, and a neighbour outside
                    // this group or in the same child is not a boundary edge.
                    if (b <= a || !owner.TryGetValue(b, out var ob) || oa == ob)
                    {
                        continue;
                    }

                    if (positions[a].Layer != positions[b].Layer)
                    {
                        continue; // never thin across layers
                    }

                    var key = oa < ob ? (oa, ob) : (ob, oa);
                    if (!boundaries.TryGetValue(key, out var list))
                    {
                        boundaries[key] = list = new List<(int, int)>();
                    }

                    list.Add((a, b));
                }
            }

            // Boundaries are handled in key order and edges sorted with index tie-breaks, so a
            // given graph always thins the same way; dictionary order alone would give no such
            // guarantee.
            foreach (var boundary in boundaries.OrderBy(e => e.Key))
            {
                var edges = boundary.Value
                    .OrderBy(e => Dist2(positions[e.Item1], positions[e.Item2]))
                    .ThenBy(e => e.Item1)
                    .ThenBy(e => e.Item2)
                    .ToList();

                // Keep the shortest edges as arteries, thin out the rest.
                for (var i = keep; i < edges.Count; i++)
                {
                    var (a, b) = edges[i];
                    // Degrees are checked at removal time, so edges dropped earlier can protect
                    // later ones; which edges survive depends on the processing order.
                    if (adj[a].Count <= minDegree || adj[b].Count <= minDegree)
                    {
                        continue; // never drop below the minimum degree
                    }

                    // Both directions are removed so the adjacency lists stay symmetric.
                    adj[a].Remove(b);
                    adj[b].Remove(a);
                }
            }
        }

        foreach (var child in g.Children)
        {
            ThinNode(child, adj, positions, keep, minDegree);
        }
    }

    private static IEnumerable<int> Members(Group g)
    {
        if (g.Children.Count == 0)
        {
            foreach (var m in g.Members)
            {
                yield return m;
            }

            yield break;
        }

        foreach (var c in g.Children)
        {
            foreach (var m in Members(c))
            {
                yield return m;
            }
        }
    }

    private static double Dist2(Position a, Position b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return (dx * dx) + (dy * dy);
    }
}
