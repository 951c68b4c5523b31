using System.Linq;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Ai;

/// <summary>
/// Reads only the view. A broken policy should be able to lose a match, never corrupt one, so anything it tries
/// to leave behind is decided in <see cref="TurnDriver"/> instead.
/// </summary>
public interface IStrategy
{
    /// <summary>
    /// This name appears in the exceptions the drivers throw when a turn runs over or a command is
    /// rejected.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Called once per command, again and again within one turn, until the engine moves the turn
    /// on. Each call sees a fresh view.
    /// </summary>
    Command Decide(PlayerView view);
}

/// <summary>Places every reinforcement on the first territory it owns and never attacks.</summary>
public sealed class NaiveStrategy : IStrategy
{
    public string Name => "Naive";

    /// <summary>
    /// Fortify, and any phase after it, answers EndTurn, so this strategy never moves armies after
    /// attacking.
    /// </summary>
    public Command Decide(PlayerView view) => view.Phase switch
    {
        Phase.Reinforce when view.PendingReinforcements > 0
                        => new PlaceArmies(FirstOwned(view), view.PendingReinforcements),
        Phase.Reinforce => new EndReinforce(),
        Phase.Attack    => new EndAttack(),
        _               => new EndTurn(),
    };

    /// <summary>
    /// Falls back to territory 0 when the player owns nothing.
    /// </summary>
    static int FirstOwned(PlayerView view)
    {
        foreach (var t in view.Territories)
            if (t.Owner == view.CurrentPlayer)
                return t.TerritoryId;

        return 0;
    }
}

/// <summary>How the next action is chosen. Kept out of <see cref="SearchStrategy"/> so an algorithm that plans rather than filters can be added without touching a single personality.</summary>
public enum SearchKind
{
    /// <summary>Picks the candidate that scores best on one ply, with no chance to answer.</summary>
    Greedy,

    /// <summary>Tries each candidate along many random games and keeps the one that wins most often.</summary>
    MonteCarlo,
}

/// <summary>How a move is arrived at. One implementation per <see cref="SearchKind"/>.</summary>
internal interface ISearch
{
    Command Choose(PlayerView view, SearchStrategy personality, AiConfig config);
}

internal static class Search
{
    /// <summary>
    /// Any value other than MonteCarlo, including undeclared ones, gets the greedy search.
    /// </summary>
    public static ISearch For(AiConfig config) => config.Search switch
    {
        SearchKind.MonteCarlo => MonteCarloSearch.Instance,
        _ => GreedySearch.Instance,
    };
}

/// <summary>The answer each personality was until it learned to plan: whatever the argument liked most, with no second thought.</summary>
internal sealed class GreedySearch : ISearch
{
    public static readonly GreedySearch Instance = new();

    public Command Choose(PlayerView view, SearchStrategy personality, AiConfig config)
    {
        var b = new Board(view);
        var candidates = SearchStrategy.Candidates(view, b).ToList();

        // Candidates must yield at least one command, or this indexing throws. Starting below
        // every finite score means the first finite score always replaces it.
        var best = candidates[0];
        var bestScore = double.NegativeInfinity;

        foreach (var c in candidates)
        {
            var score = personality.ScoreMove(b, c);

            // Strictly greater: a tied score keeps the one enumerated ahead of it, so equal scores still resolve the same way twice.
            if (score > bestScore)
            {
                bestScore = score;
                best = c;
            }
        }

        return best;
    }
}

/// <summary>Looks past the decision itself, by playing the match out from every candidate and keeping the one that wins most often. A score can say an attack looks good; a playout can say it loses two exchanges later.</summary>
internal sealed class MonteCarloSearch : ISearch
{
    public static readonly MonteCarloSearch Instance = new();
    static readonly GameEngine Engine = new();

    /// <summary>
    /// Values are averages of Evaluate, where one territory of margin is worth 1. A challenger must
    /// beat the prior by more than half a territory: against a prior of 3.0, a 3.4 does not
    /// displace it and a 3.6 does.
    /// </summary>
    const double DeviationMargin = 0.5;

    public Command Choose(PlayerView view, SearchStrategy personality, AiConfig config)
    {
        var board = new Board(view);
        var candidates = SearchStrategy.Candidates(view, board).ToList();

        // One candidate leaves no alternative to simulate, and a rollout would only spend the game's time choosing between one action and itself.
        if (candidates.Count == 1)
            return candidates[0];

        var me = view.CurrentPlayer;
        var policies = RolloutPolicies(view, personality, me);
        var baseSeed = RolloutSeed(view);

        // The budget that used to size the rollouts is spent across the candidates instead, so adding a move to a phase's enumeration makes that decision shallower rather than slower.
        var rollouts = Math.Clamp(
            config.WorkCap / Math.Max(1, candidates.Count * Math.Max(1, config.Horizon)), 1, config.Rollouts);

        // The greedy score is kept as a prior: a playout that cannot distinguish two candidates should fall back on what the personality already liked, not on enumeration order.
        var greedy = GreedySearch.Instance.Choose(view, personality, AiConfig.Default);
        var greedyIndex = Math.Max(0, candidates.IndexOf(greedy));
        var best = greedy;
        var bestValue = RolloutValue(view, candidates[greedyIndex], greedyIndex, policies, personality, me, config.Horizon, rollouts, baseSeed);

        for (var i = 0; i < candidates.Count; i++)
        {
            // The greedy candidate was already measured above. A candidate the view cannot
            // simulate is never rolled out.
            if (i == greedyIndex || view.Simulate(candidates[i]) == null)
                continue;

            var value = RolloutValue(view, candidates[i], i, policies, personality, me, config.Horizon, rollouts, baseSeed);

            // Strictly greater: a candidate has to show a measurable edge to displace the greedy prior. Below the margin the noise across candidates is larger than the edge being measured for any of them.
            if (value > bestValue + DeviationMargin)
            {
                bestValue = value;
                best = candidates[i];
            }
        }

        return best;
    }

    static double RolloutValue(
        PlayerView view, Command candidate, int candidateIndex, IStrategy[] policies, SearchStrategy personality,
        int me, int horizon, int rollouts, ulong baseSeed)
    {
        var sum = 0.0;
        var played = 0;

        for (var r = 0; r < rollouts; r++)
        {
            // The rollout's dice come from the position, the candidate, and the rollout index; none of them is this machine's clock.
            var rolloutStart = view.State with { CombatRng = Mix(baseSeed, (ulong)candidateIndex, (ulong)r) };
            var result = Engine.Reduce(rolloutStart, candidate);
            // A rejected rollout adds nothing. If every rollout is rejected, the value is negative
            // infinity, which never beats the current best.
            if (!result.Accepted)
                continue;

            var finish = Playout.RunFrom(result.State, policies, horizon);
            sum += personality.Evaluate(PlayerView.Of(finish), me);
            played++;
        }

        return played > 0 ? sum / played : double.NegativeInfinity;
    }

    /// <summary>The searching seat plays its own personality without search, so a rollout does not search again; every other seat plays the aggressive personality.</summary>
    static IStrategy[] RolloutPolicies(PlayerView view, SearchStrategy personality, int me)
    {
        var unsearched = personality.WithConfig(AiConfig.Default);
        var vanilla = new AggressiveStrategy();

        // Rollouts replay every seat, so the array is sized by players and indexed by seat.
        var policies = new IStrategy[view.Players.Count];
        for (var p = 0; p < policies.Length; p++)
            policies[p] = p == me ? unsearched : vanilla;
        return policies;
    }

    static ulong RolloutSeed(PlayerView view)
    {
        // These are the FNV-1a 64-bit offset basis and prime, folded one whole value at a time
        // rather than byte by byte.
        var h = 1469598103934665603UL;

        void Add(ulong value) => h = (h ^ value) * 1099511628211UL;

        Add(view.Map.Config.Seed);
        Add((ulong)view.Turn);
        Add((ulong)view.CurrentPlayer);
        Add((ulong)view.Phase);
        Add((ulong)view.PendingReinforcements);
        foreach (var t in view.Territories)
        {
            // Cast through uint so each value folds in as 32 bits without sign extension.
            Add((uint)t.Owner);
            Add((uint)t.Armies);
        }
        // Zero is replaced by 1, so this seed is never zero.
        return h == 0 ? 1UL : h;
    }

    static ulong Mix(ulong seed, ulong candidate, ulong rollout)
    {
        // Candidate and rollout index each shift the hash, so different pairs under one seed give
        // different dice unless the hash collides.
        var h = (seed ^ candidate) * 1099511628211UL;
        h = (h ^ rollout) * 1099511628211UL;
        return h == 0 ? 1UL : h;
    }
}
