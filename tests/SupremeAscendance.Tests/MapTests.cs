using SupremeAscendance.Core.Maps;
using Xunit;

namespace SupremeAscendance.Tests;

public class MapTests
{
    internal static Map Generate(ulong seed, int territories = 40, int layers = 1) =>
        new MapGenerator().Generate(MapConfig.Default with { Seed = seed, TerritoryCount = territories, LayerCount = layers });

    private static IEnumerable<Group> Leaves(Group g) => g.Children.Count == 0 ? [g] : g.Children.SelectMany(Leaves);

    [Theory]
    [InlineData(1UL, 40, 1)]
    [InlineData(9UL, 30, 2)]
    public void GeneratedMapIsDeterministicConnectedAndFullyGrouped(ulong seed, int count, int layers)
    {
        var map = Generate(seed, count, layers);
        var again = Generate(seed, count, layers);
        Assert.Equal(count, map.Territories.Count);
        Assert.Equal(map.Territories.Select(t => (t.Position, string.Join(",", t.Neighbors))),
            again.Territories.Select(t => (t.Position, string.Join(",", t.Neighbors))));
        Assert.NotEqual(map.Territories.Select(t => t.Position), Generate(seed + 1, count, layers).Territories.Select(t => t.Position));

        // Connected, with symmetric adjacency.
        var seen = new HashSet<int> { 0 };
        var queue = new Queue<int>([0]);
        while (queue.Count > 0)
        {
            var t = queue.Dequeue();
            foreach (var n in map.Territories[t].Neighbors)
            {
                Assert.Contains(t, map.Territories[n].Neighbors);
                if (seen.Add(n)) queue.Enqueue(n);
            }
        }
        Assert.Equal(count, seen.Count);

        // Every territory sits in exactly one leaf group.
        var members = Leaves(map.Root).SelectMany(g => g.Members).OrderBy(m => m).ToList();
        Assert.Equal(Enumerable.Range(0, count), members);
        Assert.True(map.Root.Children.Count >= 2);
        Assert.Equal(layers, map.Territories.Select(t => t.Position.Layer).Distinct().Count());
    }

    [Fact]
    public void CellsTileTheSquareAndTheirEdgesGiveAdjacency()
    {
        (float X, float Y)[] sites = [(0.2f, 0.3f), (0.75f, 0.2f), (0.3f, 0.8f), (0.8f, 0.7f)];
        var cells = TerritoryCells.Tessellate(sites);

        Assert.Equal(4, cells.Count);
        // 3 lies inside the circle through 0, 1 and 2, so 0 and 3 share an edge and 1 and 2 do not.
        Assert.Equal(new[] { -1, 1, 2, 3 }, cells[0].EdgeNeighbors.Distinct().Order());
        Assert.Equal(new[] { -1, 0, 3 }, cells[1].EdgeNeighbors.Distinct().Order());
        // Every corner of a cell is at least as close to its own site as to any other.
        foreach (var cell in cells)
            Assert.All(cell.Polygon, p => Assert.Equal(cell.Site, TerritoryCells.CellAt(p.X, p.Y, sites.Select((q, i) => i == cell.Site ? q : (q.X + 1e-4f * (q.X - p.X), q.Y + 1e-4f * (q.Y - p.Y))).ToList())));

        Assert.Equal(3, TerritoryCells.CellAt(0.9f, 0.6f, sites));
        Assert.Equal(-1, TerritoryCells.CellAt(0.5f, 0.5f, []));

        // Even sites are one continent and odd ones another: each border is listed once.
        var borders = TerritoryCells.InterContinentBorders(cells, site => site % 2);
        Assert.Equal(new[] { (0, 1), (0, 3), (2, 3) }, borders.Order());
    }
}
