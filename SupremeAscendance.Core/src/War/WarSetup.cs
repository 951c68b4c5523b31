using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.War;

// Builds the opening war state: a generated map plus the AI holding
// everything except a connected beachhead of Beachhead nodes.
public static class WarSetup
{
    public static WarState Create(ulong seed, WarConfig config)
    {
        var map = new MapGenerator().Generate(config.MapConfig with { Seed = seed });
        var n = map.Territories.Count;
        // At least one human node and one AI node are needed, or the game would open already won.
        if (config.Beachhead < 1 || config.Beachhead >= n)
        {
            throw new ArgumentOutOfRangeException(nameof(config), "beachhead must be between 1 and node count - 1");
        }

        // The map and beachhead both derive from the same seed, so one seed fixes the whole
        // opening.
        var beachhead = ConnectedBeachhead(map, config.Beachhead, seed);
        var ownership = new Faction[n];
        for (var i = 0; i < n; i++)
        {
            ownership[i] = beachhead.Contains(i) ? Faction.Human : Faction.Ai;
        }

        var queues = new NodeQueue[n];
        Array.Fill(queues, NodeQueue.Empty);
        return new WarState(map, config, seed, ownership, queues, new int[n], null);
    }

    // BFS growth from a seed-chosen node — always connected, and the same
    // (map, size, seed) always yields the same set.
    private static HashSet<int> ConnectedBeachhead(Map map, int size, ulong seed)
    {
        var rng = new Rng(seed);
        // The modulo has a slight bias toward low indices when the count doesn't divide 2^64; it
        // is deterministic either way.
        var start = (int)(rng.NextULong() % (ulong)map.Territories.Count);
        var owned = new HashSet<int> { start };
        var frontier = new Queue<int>();
        frontier.Enqueue(start);
        // If the start's connected component is smaller than size, the loop ends early and the
        // beachhead comes out smaller than requested.
        while (owned.Count < size && frontier.Count > 0)
        {
            var node = frontier.Dequeue();
            foreach (var nb in map.Territories[node].Neighbors)
            {
                // Stops mid-neighbour list so the set never exceeds size.
                if (owned.Count >= size)
                {
                    break;
                }

                if (owned.Add(nb))
                {
                    frontier.Enqueue(nb);
                }
            }
        }

        return owned;
    }
}
