namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// Builds the nested grouping tree over the graph.
///
/// <para>Partitioning grows regions from farthest-point seeds. Each
/// branching level picks spread-out seeds along the graph. Every other node
/// is then claimed by its graph-nearest seed, level by level. Nodes are only
/// ever claimed across adjacency, so every subtree is connected.</para>
/// </summary>
internal static class GroupingBuilder
{
    /// <summary>
    /// Partitions nodes 0..count-1 into a tree of at most
    /// <paramref name="depth"/> levels, aiming for leaves of about
    /// <paramref name="targetLeafSize"/> nodes.
    /// </summary>
    public static Group Build(
        int count,
        IReadOnlyList<SortedSet<int>> adj,
        int depth,
        int targetLeafSize)
    {
        var ids = Enumerable.Range(0, count).ToList();
        var nextId = 0;
        return BuildNode(ids, adj, depth, targetLeafSize, ref nextId);
    }

    private static Group BuildNode(
        List<int> ids,
        IReadOnlyList<SortedSet<int>> adj,
        int depth,
        int targetLeafSize,
        ref int nextId)
    {
        var id = nextId++;
        // Depth exhausted or a single node: stop splitting.
        if (depth <= 0 || ids.Count < 2)
        {
            return Leaf(id, ids);
        }

        // How many children to part into: as many as is needed so that
        // each leaf ends up near targetLeafSize. Clamped to [2, size]
        // and recomputed against the depth remaining.
        var k = Branching(ids.Count, depth, targetLeafSize);
        var parts = Partition(ids, adj, k);
        // Partition can return fewer parts than asked when seeds run out, so one part means no
        // useful split.
        if (parts.Count < 2)
        {
            return Leaf(id, ids);
        }

        var children = new List<Group>(parts.Count);
        foreach (var part in parts)
        {
            // nextId is shared by reference so ids come out unique in pre-order: a parent's id is
            // always lower than its children's.
            children.Add(BuildNode(part, adj, depth - 1, targetLeafSize, ref nextId));
        }

        return new Group(id, 0, children, Array.Empty<int>());
    }

    private static Group Leaf(int id, List<int> ids)
    {
        return new Group(id, 0, Array.Empty<Group>(), ids.ToArray());
    }

    /// <summary>
    /// Children at this level: enough branches that the next level down
    /// can reach <paramref name="targetLeafSize"/> in <paramref name="depth"/>
    /// levels. Computed from this current node's size and the remaining
    /// depth.
    /// </summary>
    private static int Branching(int size, int depth, int targetLeafSize)
    {
        // Example: size 64, target 4, depth 2 gives ratio 16, square root 4, so 4 children.
        var ratio = Math.Max(1.0, (double)size / targetLeafSize);
        var k = (int)Math.Round(Math.Pow(ratio, 1.0 / depth));
        // At least 2 children so each level splits; at most size so no empty seed is needed.
        return Math.Clamp(k, 2, size);
    }

    /// <summary>Multi-source BFS partition of <paramref name="ids"/> into
    /// <paramref name="k"/> connected cells.</summary>
    private static List<List<int>> Partition(
        List<int> ids,
        IReadOnlyList<SortedSet<int>> adj,
        int k)
    {
        var set = new HashSet<int>(ids);
        var seeds = ChooseSeeds(ids, adj, set, k);

        var assign = new Dictionary<int, int>();
        var queue = new Queue<int>();
        for (var i = 0; i < seeds.Count; i++)
        {
            assign[seeds[i]] = i;
            queue.Enqueue(seeds[i]);
        }

        while (queue.Count > 0)
        {
            var a = queue.Dequeue();
            foreach (var n in adj[a])
            {
                if (!set.Contains(n) || assign.ContainsKey(n))
                {
                    continue;
                }

                // A node takes the part of whichever seed's BFS reached it first, so parts stay
                // connected through adjacency inside this group.
                assign[n] = assign[a];
                queue.Enqueue(n);
            }
        }

        var parts = new List<List<int>>();
        for (var i = 0; i < seeds.Count; i++)
        {
            parts.Add(new List<int>());
        }

        foreach (var id in ids)
        {
            // Assumes every id was reached; a node unreachable from any seed within this group
            // would throw here.
            parts[assign[id]].Add(id);
        }

        return parts.Where(p => p.Count > 0).ToList();
    }

    /// <summary>Farthest-point sampling along the graph metric.</summary>
    private static List<int> ChooseSeeds(
        List<int> ids,
        IReadOnlyList<SortedSet<int>> adj,
        HashSet<int> set,
        int k)
    {
        // Starting from the smallest id makes seed choice deterministic.
        var seeds = new List<int> { ids.Min() };
        while (seeds.Count < k)
        {
            var dist = Distances(seeds, adj, set);
            var best = -1;
            var bestDist = 0;
            foreach (var id in ids)
            {
                // Strict greater-than keeps the lowest-ordered id on ties; nodes unreachable from
                // seeds are absent from dist and would throw here.
                if (dist[id] > bestDist)
                {
                    bestDist = dist[id];
                    best = id;
                }
            }

            // Every remaining node is already a seed, so fewer than k seeds are returned.
            if (best < 0)
            {
                break;
            }

            seeds.Add(best);
        }

        return seeds;
    }

    private static Dictionary<int, int> Distances(
        List<int> seeds,
        IReadOnlyList<SortedSet<int>> adj,
        HashSet<int> set)
    {
        var dist = new Dictionary<int, int>();
        var queue = new Queue<int>();
        foreach (var s in seeds)
        {
            dist[s] = 0;
            queue.Enqueue(s);
        }

        while (queue.Count > 0)
        {
            var a = queue.Dequeue();
            foreach (var n in adj[a])
            {
                if (!set.Contains(n) || dist.ContainsKey(n))
                {
                    continue;
                }

                dist[n] = dist[a] + 1;
                queue.Enqueue(n);
            }
        }

        return dist;
    }
}
