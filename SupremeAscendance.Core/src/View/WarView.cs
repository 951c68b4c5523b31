/*
 * Exposes a war's per-node state for the view layer. Of builds it from a WarState and keeps only
 * each queue's length. The lookup methods index the ownership, queue-count and pressure lists by
 * node id. Nodes combines those values with map positions and contestability.
 */
using SupremeAscendance.Core.War;

namespace SupremeAscendance.Core.View;

public sealed class WarView
{
    private readonly Maps.Map _map;
    private readonly IReadOnlyList<Faction> _ownership;
    private readonly IReadOnlyList<int> _queued;
    private readonly IReadOnlyList<int> _pressure;

    public WarView(Maps.Map map, IReadOnlyList<Faction> ownership, IReadOnlyList<int> queued, IReadOnlyList<int> pressure, Faction? winner)
    {
        _map = map; _ownership = ownership; _queued = queued; _pressure = pressure; Winner = winner;
    }

    public static WarView Of(WarState w) =>
        new WarView(w.Map, w.Ownership, w.Queues.Select(q => q.Count).ToList(), w.Pressure, w.Winner);

    public Faction? Winner { get; }
    public int NodeCount => _ownership.Count;
    public Faction FactionAt(int node) => _ownership[node];
    public int QueuedAt(int node) => _queued[node];
    public int PressureAt(int node) => _pressure[node];

    /// <summary>
    /// A node is contestable only when the AI owns it and at least one neighbour belongs to the
    /// human.
    /// </summary>
    public bool IsContestable(int node) =>
        _ownership[node] == Faction.Ai && _map.Territories[node].Neighbors.Any(nb => _ownership[nb] == Faction.Human);

    public IReadOnlyList<WarNodeView> Nodes =>
        Enumerable.Range(0, _ownership.Count).Select(n =>
            { var p = _map.Territories[n].Position; return new WarNodeView(n, p.X, p.Y, p.Layer, _ownership[n], _queued[n], _pressure[n], IsContestable(n)); }).ToList();

    public IReadOnlyList<(int A, int B)> Edges
    {
        get
        {
            // Each link is added only from its lower-id end, so a link stored in both neighbour
            // lists appears once, with A < B.
            var seen = new List<(int, int)>();
            foreach (var t in _map.Territories)
                foreach (var nb in t.Neighbors)
                    if (nb > t.Id) seen.Add((t.Id, nb));
            return seen;
        }
    }
}
