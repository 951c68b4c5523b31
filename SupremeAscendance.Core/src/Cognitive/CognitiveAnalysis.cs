using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// The scoring engine behind <see cref="ICognitiveStatistics"/>: replays a match's log through the
/// rules engine and reads each seat's decisions as it goes. Read-only over the match.
/// </summary>
public static class CognitiveAnalysis
{
    /// <summary>Scores a plain log: no arrival times, so Timing is null and only the quality slope is measured.</summary>
    public static IReadOnlyList<CognitiveProfile> Analyze(Map map, RulesConfig config, int players, ulong seed,
        IReadOnlyList<Command> log, IReadOnlyList<int>? alliances = null)
        => Score(map, config, players, seed, log.Select(c => (c, (long?)null, (ulong?)null)), alliances, timed: false);

    /// <summary>
    /// Scores the server's stamped log. Each command rolls from its own entry's seed, as it did when
    /// the server answered it, and the arrival times give each seat's think time per turn.
    /// </summary>
    public static IReadOnlyList<CognitiveProfile> Analyze(Map map, RulesConfig config, int players, ulong seed,
        IReadOnlyList<StampedCommand> log, IReadOnlyList<int>? alliances = null)
        => Score(map, config, players, seed, log.Select(e => (e.Command, (long?)e.ReceivedAtMs, (ulong?)e.CombatSeed)), alliances, timed: true);

    private static IReadOnlyList<CognitiveProfile> Score(Map map, RulesConfig config, int players, ulong seed,
        IEnumerable<(Command Command, long? AtMs, ulong? CombatSeed)> log, IReadOnlyList<int>? alliances, bool timed)
    {
        var engine = new GameEngine();
        var state = GameSetup.Create(map, players, seed, config, alliances);
        var region = TopLevelRegions(map);
        var seats = Enumerable.Range(0, players).Select(_ => new SeatTally()).ToArray();
        long? previousAt = null;
        var timedTurn = -1;

        foreach (var (command, atMs, combatSeed) in log)
        {
            var before = combatSeed is { } s ? state with { CombatRng = s } : state;
            var result = engine.Reduce(before, command);
            // The log keeps what the player tried; a rejected command changed nothing, so it is skipped.
            if (!result.Accepted) continue;

            var seat = before.CurrentPlayer;
            var tally = seats[seat];
            // A turn's think time runs from the entry before it to the seat's first command of that turn.
            if (atMs is { } at && before.Turn != timedTurn)
            {
                if (previousAt is { } prev) tally.ThinkMs.Add(at - prev);
                timedTurn = before.Turn;
            }

            switch (command)
            {
                case Attack a:
                    var duel = Combat.DuelWinProbability(config.DieSides, Combat.DefenderModifier(map, config, a.From, a.To));
                    tally.AttackOdds.Add(Combat.EngagementWinProbability(a.Commit, before.Territories[a.To].Armies, duel));
                    if (result.State.Territories[a.To].Owner == seat)
                        tally.Captures.Add(InFavouredRegion(before, region, seat, a.To) ? 1 : 0);
                    break;
                case PlaceArmies p:
                    var guarded = GuardedChokepoints(before, region, seat);
                    // Only a seat that holds a chokepoint facing an enemy has a blockade to make.
                    if (guarded.Count > 0) tally.Placements.Add(guarded.Contains(p.Territory) ? 1 : 0);
                    break;
            }

            previousAt = atMs ?? previousAt;
            state = result.State;
        }

        return seats.Select(t => new CognitiveProfile(
            Share(t.AttackOdds),
            Share(t.Placements),
            Share(t.Captures),
            timed ? new TimingProfile(t.ThinkMs.Count, Median(t.ThinkMs)) : null,
            new FatigueProfile(Slope(t.AttackOdds), timed ? Slope(t.ThinkMs.Select(ms => (double)ms).ToList()) : null))).ToList();
    }

    private sealed class SeatTally
    {
        public List<double> AttackOdds { get; } = new();
        public List<double> Placements { get; } = new();
        public List<double> Captures { get; } = new();
        public List<long> ThinkMs { get; } = new();
    }

    /// <summary>
    /// The index of the root's child each territory lies in. A root without children is one region,
    /// so such a map has no chokepoints.
    /// </summary>
    private static int[] TopLevelRegions(Map map)
    {
        var region = new int[map.Territories.Count];
        for (var i = 0; i < map.Root.Children.Count; i++)
            foreach (var m in Reinforcement.Members(map.Root.Children[i])) region[m] = i;
        return region;
    }

    /// <summary>The seat's chokepoints (a neighbour in another region) that border an enemy alliance.</summary>
    private static HashSet<int> GuardedChokepoints(GameState s, int[] region, int seat)
    {
        var alliance = s.Players[seat].Alliance;
        var guarded = new HashSet<int>();
        foreach (var t in s.Territories.Where(t => t.Owner == seat))
        {
            var neighbors = s.Map.Territories[t.TerritoryId].Neighbors;
            if (neighbors.Any(n => region[n] != region[t.TerritoryId])
                && neighbors.Any(n => s.Players[s.Territories[n].Owner].Alliance != alliance))
                guarded.Add(t.TerritoryId);
        }

        return guarded;
    }

    /// <summary>
    /// True when the target lies in a region where the seat's alliance held the largest share before
    /// the capture. For example, holding 3 of 4 in one region and 1 of 5 in another favours the first.
    /// </summary>
    private static bool InFavouredRegion(GameState s, int[] region, int seat, int target)
    {
        var alliance = s.Players[seat].Alliance;
        var held = new Dictionary<int, (int Mine, int All)>();
        foreach (var t in s.Territories)
        {
            var (mine, all) = held.GetValueOrDefault(region[t.TerritoryId]);
            held[region[t.TerritoryId]] = (mine + (s.Players[t.Owner].Alliance == alliance ? 1 : 0), all + 1);
        }

        var best = held.Values.Max(h => (double)h.Mine / h.All);
        var (m, a) = held[region[target]];
        return (double)m / a >= best;
    }

    /// <summary>The mean of the observations, or NA without any.</summary>
    private static DomainScore Share(List<double> values) =>
        values.Count == 0 ? DomainScore.NA : DomainScore.Of(values.Average(), values.Count);

    private static double Median(List<long> values)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        // An even count takes the mean of the middle two: 100, 200, 300, 400 gives 250.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>
    /// The least-squares slope of the values over their order 0, 1, 2 …, or null with fewer than two.
    /// For example, 0.9, 0.7, 0.5 gives -0.2.
    /// </summary>
    private static double? Slope(IReadOnlyList<double> ys)
    {
        if (ys.Count < 2) return null;
        var meanX = (ys.Count - 1) / 2.0;
        var meanY = ys.Average();
        double num = 0, den = 0;
        for (var x = 0; x < ys.Count; x++)
        {
            num += (x - meanX) * (ys[x] - meanY);
            den += (x - meanX) * (x - meanX);
        }

        return num / den;
    }
}
