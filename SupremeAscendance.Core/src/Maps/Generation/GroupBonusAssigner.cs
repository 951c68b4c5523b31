namespace SupremeAscendance.Core.Maps.Generation;

/// <summary>
/// Assigns the bonus to each region.
///
/// <para>The bonus is derived from the boundary: the number of adjacency
/// edges that leave the region, together with the region's size. A region
/// with no boundary edges gets no bonus.</para>
///
/// <para>Every group in the tree is assigned a bonus, including the root.</para>
/// </summary>
internal static class GroupBonusAssigner
{
    /// <summary>
    /// Example: 10 members with 5 boundary edges gives (10 + 5 + 3) / 6 = 3.
    /// </summary>
    private const int BonusDivisor = 6;

    /// <summary>
    /// Walks the grouping tree, setting each group's bonus to its deterministic boundary
    /// count. Returns a rebuilt tree; the groups are records so nothing is mutated in place.
    /// </summary>
    public static Group Assign(
        Group group,
        IReadOnlyList<SortedSet<int>> adj)
    {
        var members = new HashSet<int>(Members(group));
        var boundaryEdges = BoundaryEdges(members, adj);
        // Integer division can give zero for small regions, so any region with at least one
        // boundary edge is raised to a bonus of 1.
        var bonus = boundaryEdges == 0
            ? 0
            : Math.Max(1, (members.Count + boundaryEdges + 3) / BonusDivisor);

        // Children are assigned independently; the root usually has no outward edges and so gets a
        // bonus of 0.
        var assigned = group.Children.Select(c => Assign(c, adj)).ToArray();
        return group with { Bonus = bonus, Children = assigned };
    }

    /// <summary>Edges that leave <paramref name="members"/>: the crossable doors of the region.</summary>
    private static int BoundaryEdges(
        HashSet<int> members,
        IReadOnlyList<SortedSet<int>> adj)
    {
        var count = 0;
        foreach (var member in members)
        {
            foreach (var n in adj[member])
            {
                if (!members.Contains(n))
                {
                    // Each edge leaving the region is counted once from its inside end; two
                    // members sharing one outside neighbour count twice.
                    count += 1;
                }
            }
        }

        return count;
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
}
