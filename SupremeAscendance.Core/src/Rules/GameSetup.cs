/*
 * Builds the opening GameState from a map, a seat count, a seed and rules. Territory ids are
 * shuffled with a seeded Fisher-Yates pass and dealt round-robin, one army each. An optional
 * turn-order bonus gives extra armies per alliance. The same inputs always produce the same setup,
 * and the seed also becomes the initial CombatRng. The first seat's reinforcements are computed on
 * the finished state.
 */
using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.Rules;

public static class GameSetup
{
    public static GameState Create(
        Map map,
        int players,
        ulong seed,
        RulesConfig config,
        IReadOnlyList<int>? alliances = null)
    {
        if (players < 2) throw new ArgumentOutOfRangeException(nameof(players), "need at least 2 players");
        if (alliances is not null && alliances.Count != players)
            throw new ArgumentException("alliances must have one entry per player", nameof(alliances));

        var count = map.Territories.Count;

        // Shuffle the territory ids deterministically, then deal them round-robin.
        var order = Enumerable.Range(0, count).ToArray();
        var rng = new Rng(seed);
        // Fisher-Yates: j is drawn from 0 to i inclusive, so each permutation is reachable.
        for (var i = count - 1; i > 0; i--)
        {
            var j = (int)(rng.NextULong() % (ulong)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }

        var territories = new TerritoryState[count];
        for (var i = 0; i < count; i++)
        {
            var id = order[i];
            // Shuffled position i goes to seat i % players; e.g. 10 territories and 3 seats give
            // seat 0 four territories and seats 1 and 2 three each.
            territories[id] = new TerritoryState(id, i % players, 1);
        }

        // Without an alliance list, each seat forms its own alliance numbered by its seat index.
        var seatAlliance = Enumerable.Range(0, players).Select(p => alliances?[p] ?? p).ToArray();

        ApplyTurnOrderBonus(territories, players, config.TurnOrderBonus, seatAlliance);

        var playerStates = Enumerable.Range(0, players)
            .Select(p => new PlayerState(p, false, new AllianceId(seatAlliance[p])))
            .ToArray();

        var state = new GameState(
            map,
            config,
            playerStates,
            territories,
            CurrentPlayer: 0,
            Phase: Phase.Reinforce,
            Turn: 1,
            PendingReinforcements: 0,
            FortifyUsed: false,
            CombatRng: seed,
            Winner: null,
            Drawn: false,
            LastCaptureTurn: 0);

        // Seat 0 starts, so its pool is computed from the fully built state.
        return state with { PendingReinforcements = Reinforcement.Compute(state, 0) };
    }

    private static void ApplyTurnOrderBonus(TerritoryState[] territories, int players, int bonusPerSeat, int[] seatAlliance)
    {
        if (bonusPerSeat <= 0) return;

        // Alliances that appear later in seat order receive more extra armies.
        var distinctAlliances = new Dictionary<int, int>();
        // Ranks alliances by first appearance in seat order, e.g. [5,5,2] maps 5 to rank 0 and 2
        // to rank 1; rank 0 gets no bonus.
        foreach (var alliance in seatAlliance)
            if (!distinctAlliances.ContainsKey(alliance)) distinctAlliances[alliance] = distinctAlliances.Count;

        // Collect each alliance's territories in territory order.
        var perAlliance = new Dictionary<int, List<int>>();
        // The array is indexed by id, so each alliance's list is in ascending id order.
        foreach (var t in territories)
        {
            var a = seatAlliance[t.Owner];
            if (!perAlliance.TryGetValue(a, out var list)) perAlliance[a] = list = new List<int>();
            list.Add(t.TerritoryId);
        }

        foreach (var (alliance, ids) in perAlliance)
        {
            // Bonus armies are rank times bonusPerSeat, handed out one at a time, cycling through
            // the alliance's territories. For example, 3 extra over 2 territories gives +2 and +1.
            var extra = distinctAlliances[alliance] * bonusPerSeat;
            for (var i = 0; i < extra && ids.Count > 0; i++)
            {
                var idx = ids[i % ids.Count];
                territories[idx] = territories[idx] with { Armies = territories[idx].Armies + 1 };
            }
        }
    }
}
