namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// Local (same-layer) edge-degree shaping, run BEFORE vertical-link wiring: every site is first raised to the minimum
/// degree by bridging to its nearest sites, then the most-connected sites are pruned toward the maximum degree without
/// dropping any site below the floor and without splitting the layer.
/// </summary>
internal static class AdjacencyShaper
{
    /// <summary>
    /// For any site below <paramref name="minDegree"/>, bridge to the nearest NOT-YET-adjacent sites (lower index on
    /// ties) until the site reaches the floor.
    /// </summary>
    public static void EnforceMinDegree(List<SortedSet<int>> adj, IReadOnlyList<(double X, double Y)> pts, int minDegree)
    {
        var n = adj.Count;
        for (var u = 0; u < n; u++)
        {
            // Bridges are added to both ends, so earlier sites may already have lifted this one to
            // the floor.
            if (adj[u].Count >= minDegree) continue;

            // Bridges may push v above MaxDegree; the prune run afterwards deals with that. With
            // fewer than minDegree other sites the floor cannot be reached.
            foreach (var v in Enumerable.Range(0, n).Where(v => v != u && !adj[u].Contains(v)).OrderBy(v => Dist2(pts[u], pts[v])).ThenBy(v => v))
            {
                if (adj[u].Count >= minDegree) break;
                adj[u].Add(v);
                adj[v].Add(u);
            }
        }
    }

    /// <summary>
    /// Trim the most-connected sites back toward <paramref name="maxDegree"/> while preserving the minDegree floor.
    /// Each removal is guarded by a connectivity check (<see cref="DisconnectsIfRemoved"/>) so the layer cannot
    /// fragment; when no edge of a site can be removed safely, the prune stops on that site.
    /// </summary>
    public static void PruneToMaxDegree(List<SortedSet<int>> adj, int maxDegree, int minDegree)
    {
        var n = adj.Count;
        // OrderByDescending buffers on first enumeration, so the visiting order uses degrees from
        // before any removal.
        foreach (var u in Enumerable.Range(0, n).OrderByDescending(u => adj[u].Count).ThenBy(u => u))
        {
            var guard = true;
            while (adj[u].Count > maxDegree && guard)
            {
                // Stays false after a pass with no safe removal, leaving this site above
                // maxDegree.
                guard = false;
                foreach (var v in adj[u].OrderByDescending(v => adj[v].Count).ThenBy(v => v).ToList())
                {
                    // Both ends must stay above the floor so each keeps at least minDegree after
                    // removal.
                    if (adj[u].Count <= minDegree || adj[v].Count <= minDegree) continue;
                    if (DisconnectsIfRemoved(adj, u, v)) continue;

                    adj[u].Remove(v);
                    adj[v].Remove(u);
                    guard = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns <see langword="true"/> if removing the edge <c>(u,v)</c> would leave <c>v</c> unreachable from <c>u</c>,
    /// computed by a single depth-first search from <c>u</c> that never crosses the <c>(u,v)</c> edge. O(V+E) per check.
    /// </summary>
    private static bool DisconnectsIfRemoved(List<SortedSet<int>> adj, int u, int v)
    {
        var visited = new HashSet<int>() { u };
        var stack = new Stack<int>();
        stack.Push(u);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            foreach (var next in adj[cur])
            {
                if (cur == u && next == v) continue;
                if (cur == v && next == u) continue;
                // Reached v without the removed edge, so that edge is not a bridge.
                if (next == v) return false;
                if (visited.Add(next)) stack.Push(next);
            }
        }
        return true;
    }

    private static double Dist2((double X, double Y) a, (double X, double Y) b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }
}
