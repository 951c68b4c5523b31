using SupremeAscendance.Core.Maps.Generation;

namespace SupremeAscendance.Core.Maps;

/// <summary>
/// Generates a layered map. Per layer: scatter seeded random points on the unit square → Lloyd relax → enforce minimum
/// spacing → tessellate Voronoi cells clipped to the square (Maps/TerritoryCells) and take their shared edges as
/// adjacency → raise degrees to <c>MinDegree</c> and prune toward <c>MaxDegree</c> → merge layers → link adjacent layers
/// with vertical edges → build groupings → thin chokepoints down to <c>BorderLinks</c> → assign group bonuses.
/// </summary>
public sealed class MapGenerator : IMapGenerator
{
    private const int TargetLeafSize = 4;
    private const int RelaxIterations = 5;
    private const int SpacingIterations = 40;
    private const int VerticalLinkSpacing = 6; // a vertical link every ~N same-index sites between adjacent layers

    public Map Generate(MapConfig config)
    {
        // Deterministic: same seed+options → identical map. The one seeded Rng is the only source of randomness.
        var rng = new Rng(config.Seed);
        // Earlier layers take the remainder: 10 territories over 3 layers split 4, 3, 3.
        var layerSizes = SplitCount(config.TerritoryCount, config.LayerCount);
        var adj = NewAdjacency(config.TerritoryCount);
        var positions = new Position[config.TerritoryCount];
        var offsets = new (int Offset, int Count)[config.LayerCount];
        var offset = 0;

        for (var layer = 0; layer < layerSizes.Length; layer++)
        {
            var count = layerSizes[layer];
            // Each layer draws 2×count doubles from the shared Rng in layer order, so reordering
            // or adding draws here shifts every later layer's points.
            var relaxed = LloydRelaxer.Relax(Scatter(rng, count), RelaxIterations);
            // Spacing shrinks with layer size: 100 sites gives 0.45 / √100 = 0.045 on the unit
            // square.
            Spacer.Enforce(relaxed, MinSpacing(count), SpacingIterations);
            var local = CellAdjacency(relaxed);
            // Raise before pruning: the prune treats MinDegree as a floor, whereas bridges added
            // after it could leave sites above MaxDegree.
            AdjacencyShaper.EnforceMinDegree(local, relaxed, config.MinDegree);
            AdjacencyShaper.PruneToMaxDegree(local, config.MaxDegree, config.MinDegree);
            // Local indices become global by adding offset; X/Y stay per-layer, so sites of
            // different layers overlap and only Layer separates them.
            MergeLayer(adj, positions, relaxed, local, offset, layer);
            offsets[layer] = (offset, count);
            offset += count;
        }

        // Only consecutive layers are linked, so layer k reaches layer k+2 only through k+1.
        for (var layer = 0; layer + 1 < config.LayerCount; layer++) LinkLayers(adj, positions, offsets[layer], offsets[layer + 1]);

        // Groupings see the full graph, vertical links included; thinning then edits adj, so
        // bonuses are assigned on the thinned adjacency.
        var grouping = GroupingBuilder.Build(config.TerritoryCount, adj, config.GroupingDepth, TargetLeafSize);
        ChokepointThinner.Thin(adj, positions, grouping, config.BorderLinks, config.MinDegree);
        grouping = GroupBonusAssigner.Assign(grouping, adj);

        var territories = BuildTerritories(positions, adj);
        return new Map(config.Seed, config, territories, grouping, config.LayerCount);
    }

    private static int[] SplitCount(int total, int layers)
    {
        var sizes = new int[layers];
        var baseSize = total / layers;
        var extra = total % layers;
        for (var layer = 0; layer < layers; layer++) sizes[layer] = baseSize + (layer < extra ? 1 : 0);
        return sizes;
    }

    private static List<SortedSet<int>> NewAdjacency(int n)
    {
        var adj = new List<SortedSet<int>>(n);
        for (var index = 0; index < n; index++) adj.Add(new SortedSet<int>());
        return adj;
    }

    private static double MinSpacing(int count) => 0.45 / Math.Sqrt(count);

    private static List<(double X, double Y)> Scatter(Rng rng, int count)
    {
        var points = new List<(double X, double Y)>(count);
        for (var index = 0; index < count; index++) points.Add((rng.NextDouble(), rng.NextDouble()));

        return points;
    }

    /// <summary>
    /// Cell-edge-adjacency locals for one relaxed layer: Voronoi cells over the unit square, edges wherever two cells
    /// share a boundary.
    /// </summary>
    private static List<SortedSet<int>> CellAdjacency(IReadOnlyList<(double X, double Y)> points)
    {
        var sites = new (float X, float Y)[points.Count];
        for (var index = 0; index < sites.Length; index++) sites[index] = ((float)points[index].X, (float)points[index].Y);

        var adj = NewAdjacency(points.Count);
        foreach (var cell in TerritoryCells.Tessellate(sites))
            foreach (var neighbor in cell.EdgeNeighbors)
            {
                if (neighbor < 0) continue;
                // Both directions are added, so the result is symmetric even if float clipping
                // records a shared edge on one cell only.
                adj[cell.Site].Add(neighbor);
                adj[neighbor].Add(cell.Site);
            }

        return adj;
    }

    private static void MergeLayer(List<SortedSet<int>> adj, Position[] positions, IReadOnlyList<(double X, double Y)> points, List<SortedSet<int>> local, int offset, int layer)
    {
        for (var index = 0; index < points.Count; index++)
        {
            positions[offset + index] = new Position((float)points[index].X, (float)points[index].Y, layer);
            foreach (var neighbor in local[index]) adj[offset + index].Add(offset + neighbor);
        }
    }

    /// <summary>
    /// Connect two adjacent layers with a few vertical links, picking each target by spatial proximity and preferring
    /// a site in the lower layer not yet linked.
    /// </summary>
    private static void LinkLayers(List<SortedSet<int>> adj, Position[] positions, (int Offset, int Count) a, (int Offset, int Count) b)
    {
        // At least one link even for tiny layers; layers of 25 and 24 sites get 24 / 6 = 4.
        var linkCount = Math.Max(1, Math.Min(a.Count, b.Count) / VerticalLinkSpacing);
        var used = new HashSet<int>();

        for (var step = 0; step < linkCount; step++)
        {
            // Sources spread evenly by index, and the long cast keeps step × Count from
            // overflowing. Count 25 with 4 links picks offsets +0, +6, +12, +18.
            var srcIndex = a.Offset + (int)((long)step * a.Count / linkCount);
            var dstIndex = NearestInLayer(positions, srcIndex, b, used);
            if (dstIndex < 0) dstIndex = NearestInLayer(positions, srcIndex, b, new HashSet<int>()); // every site taken: accept the tie-up
            adj[srcIndex].Add(dstIndex);
            adj[dstIndex].Add(srcIndex);
            used.Add(dstIndex);
        }
    }

    /// <summary>
    /// Compares X/Y only, ignoring Layer; strict &lt; keeps the lower index on ties. Returns -1
    /// when every site is excluded.
    /// </summary>
    private static int NearestInLayer(Position[] positions, int src, (int Offset, int Count) layer, HashSet<int> exclude)
    {
        var s = positions[src];
        var best = -1;
        var bestD2 = double.MaxValue;
        for (var index = 0; index < layer.Count; index++)
        {
            var other = layer.Offset + index;
            if (exclude.Contains(other)) continue;
            double dx = positions[other].X - s.X;
            double dy = positions[other].Y - s.Y;
            var d2 = dx * dx + dy * dy;
            if (d2 < bestD2) { bestD2 = d2; best = other; }
        }

        return best;
    }

    private static IReadOnlyList<Territory> BuildTerritories(Position[] positions, List<SortedSet<int>> adj)
    {
        var territories = new List<Territory>(positions.Length);
        // Neighbors come out ascending because each adjacency set is sorted.
        for (var index = 0; index < positions.Length; index++) territories.Add(new Territory(index, positions[index], adj[index].ToArray()));

        return territories;
    }
}
