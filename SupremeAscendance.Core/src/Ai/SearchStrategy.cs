using System;
using System.Collections.Generic;
using System.Linq;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Ai;

/// <summary>A personality made of what it likes: the scoring argument decides which legal command it would pick, and the configured search decides how far it looks before picking.</summary>
public abstract class SearchStrategy : IStrategy
{
    public abstract string Name { get; }
    /// <summary>Scores one legal command on the board; higher is preferred.</summary>
    internal abstract double ScoreMove(Board board, Command command);

    /// <summary>Rebuilds the same personality around another configuration, for the search that calls it: a play that forecasts every candidate by playing from each must not spend the same again evaluating the children.</summary>
    internal abstract SearchStrategy WithConfig(AiConfig config);

    protected AiConfig Config { get; }

    protected SearchStrategy(AiConfig config) => Config = config;

    public Command Decide(PlayerView view) => Search.For(Config).Choose(view, this, Config);

    /// <summary>The candidates a search weighs, by phase.</summary>
    internal static IEnumerable<Command> Candidates(PlayerView view, Board board)
    {
        switch (view.Phase)
        {
            case Phase.Reinforce:
                // With nothing left to place, ending the phase is the only candidate, and
                // MonteCarloSearch returns it without rollouts.
                if (view.PendingReinforcements == 0)
                {
                    yield return new EndReinforce();
                    break;
                }

                // The whole pending count goes to one territory per candidate, so the choice is
                // where, never how to split. A player owning nothing yields no candidate.
                foreach (var t in board.Mine)
                    yield return new PlaceArmies(t.TerritoryId, view.PendingReinforcements);

                break;

            case Phase.Attack:
                // EndAttack comes first and scores 0 under every personality here. Because ties
                // keep the earlier candidate, an attack must score above 0 to be picked greedily.
                yield return new EndAttack();

                foreach (var t in board.Mine)
                {
                    // An attack needs at least 2 armies and commits all but one, so 5 armies
                    // attack with 4.
                    if (t.Armies < 2) continue;

                    foreach (var n in board.Neighbors(t.TerritoryId))
                        if (board.IsEnemy(n))
                            yield return new Attack(t.TerritoryId, n, t.Armies - 1);
                }

                break;

            default:
                // Fortify offers only EndTurn, so no personality moves armies after attacking.
                yield return new EndTurn();
                break;
        }
    }

    /// <summary>What the match is worth from one player's seat right now. A win or a loss outweighs everything, a draw rates well below winning, and an open board is the territory margin. Difference rather than ratio, because a leader's lead is safe only once it exceeds what its rivals could do, and a ratio reports a leader of one against four as more dangerous than a leader of ten against one.</summary>
    internal virtual double Evaluate(PlayerView view, int player)
    {
        var me = view.Players[player].Alliance.Value;

        if (view.Winner is { } winner)
            return winner == me ? 1000d : -1000d;

        // A match with no winner is not an even one: being drawn out rates below winning, so a search does not settle for it.
        if (view.Drawn)
            return -100d;

        var mine = 0;
        var elsewhere = 0;

        foreach (var t in view.Territories)
        {
            if (view.Players[t.Owner].Alliance.Value == me)
                mine++;
            else
                elsewhere++;
        }

        // For example, 12 held against 8 gives 4. The margin is bounded by the territory count, so
        // the ±1000 outcomes dominate only on maps under 1000 territories, and a margin below -100
        // rates worse than a draw.
        return mine - elsewhere;
    }
}

/// <summary>Places armies where enemies press hardest and attacks only clearly weaker targets.</summary>
public sealed class DefensiveStrategy : SearchStrategy
{
    public DefensiveStrategy(AiConfig? config = null) : base(config ?? AiConfig.Default) { }

    public override string Name => "Defensive";

    internal override double ScoreMove(Board b, Command cmd) => cmd switch
    {
        // An army placed where enemies stand will still be there when the next one fights it.
        PlaceArmies p => b.EnemyArmiesAround(p.Territory) - b.Armies(p.Territory),

        // Striking down onto a well-defended target is how a defensive player loses the lead.
        Attack a      => b.Armies(a.From) - 2 * b.Armies(a.To),

        _             => 0,
    };

    internal override SearchStrategy WithConfig(AiConfig config) => new DefensiveStrategy(config);
}

/// <summary>Places armies facing the most enemy armies and attacks wherever it outnumbers the defender.</summary>
public sealed class AggressiveStrategy : SearchStrategy
{
    public AggressiveStrategy(AiConfig? config = null) : base(config ?? AiConfig.Default) { }

    public override string Name => "Aggressive";

    internal override double ScoreMove(Board b, Command cmd) => cmd switch
    {
        PlaceArmies p => b.EnemyArmiesAround(p.Territory),
        Attack a      => b.Armies(a.From) - b.Armies(a.To),
        _             => 0,
    };

    internal override SearchStrategy WithConfig(AiConfig config) => new AggressiveStrategy(config);
}

/// <summary>Reinforces where it already outnumbers an enemy neighbor and attacks only where it outnumbers the defender and is favored by the dice.</summary>
public sealed class OpportunistStrategy : SearchStrategy
{
    public OpportunistStrategy(AiConfig? config = null) : base(config ?? AiConfig.Default) { }

    public override string Name => "Opportunist";

    internal override double ScoreMove(Board b, Command cmd) => cmd switch
    {
        PlaceArmies p => Opportunity(b, p.Territory),
        Attack a      => Favorable(b, a),
        _             => 0,
    };

    private static double Favorable(Board b, Attack a)
    {
        // For example, 6 against 3 at a 0.7 win probability scores 3.7. Anything else scores -1,
        // below EndAttack's 0.
        var surplus = b.Armies(a.From) - b.Armies(a.To);
        var win     = b.EngagementWinProbability(a.From, a.To);

        // Surplus alone would weigh an attritive stroke the same as a clean win, so the win probability is added, and anything without a surplus and better-than-even odds scores below zero.
        return surplus > 0 && win > 0.5d ? surplus + win : -1d;
    }

    /// <summary>The largest surplus this territory holds over an enemy neighbor, and nothing where it outnumbers none.</summary>
    private static double Opportunity(Board b, int territory)
    {
        // Starting at 0 keeps the score non-negative, so a territory that outnumbers no enemy ties
        // with one that has no enemy neighbor.
        var best = 0d;

        foreach (var n in b.Neighbors(territory))
        {
            if (!b.IsEnemy(n))
                continue;

            best = Math.Max(best, b.Armies(territory) - b.Armies(n));
        }

        return best;
    }

    internal override SearchStrategy WithConfig(AiConfig config) => new OpportunistStrategy(config);
}
